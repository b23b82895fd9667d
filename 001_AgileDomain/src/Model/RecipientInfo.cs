/*
 * Recipient name, tax number and address recorded on an invoice, plus the recipient object; the
 * constructor makes an empty string address so its fields can be set directly.
 */
namespace Agile.Domain.Model {
    public class RecipientInfo<TRecipient> {
        public RecipientInfo() {
            Address = new Address<string, string, string>();
        }
        public virtual string TaxNumber { get; set; }
        public virtual string Name { get; set; }
        public virtual Address<string, string, string> Address { get; set; }
        public virtual TRecipient Recipient { get; set; }
    }
}
