/*
 * Postal address whose city, state and country types are chosen by the user; IssuerInfo and
 * RecipientInfo use strings for all three.
 */
namespace Agile.Domain.Model {
    public class Address<TCity, TState, TCountry> {
        public virtual string Street { get; set; }
        public virtual TCity City { get; set; }
        public virtual TState State { get; set; }
        public virtual TCountry Country { get; set; }
        public virtual string ZipCode { get; set; }
    }
}
