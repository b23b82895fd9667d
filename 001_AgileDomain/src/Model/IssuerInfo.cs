/*
 * Issuer name, tax number and address recorded on an invoice, plus the issuer object; the
 * constructor makes an empty string address so its fields can be set directly.
 */
namespace Agile.Domain.Model {
    public class IssuerInfo<TIssuer> {
        public IssuerInfo() {
            Address = new Address<string, string, string>();
        }
        public virtual string TaxNumber { get; set; }
        public virtual string Name { get; set; }
        public virtual Address<string, string, string> Address { get; set; }
        public virtual TIssuer Issuer { get; set; }
    }
}
