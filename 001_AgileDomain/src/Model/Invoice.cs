/*
 * Holds an invoice's issuer and recipient details, dates, number and lines. TaxBase, Tax and Total
 * are not stored but summed over Lines on every read, so an invoice with no lines yields 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agile.Domain.Model {
    public class Invoice<TRecipient, TIssuer, TConcept> {
        public Invoice() {
            // Lines starts empty and its setter is protected, so callers add to this list instead
            // of replacing it.
            Lines = new List<InvoiceLine<TConcept>>();
        }
        public virtual IssuerInfo<TIssuer> IssuerInfo { get; set; }
        public virtual RecipientInfo<TRecipient> RecipientInfo { get; set; }
        public virtual DateTime? DueDate { get; set; }
        public virtual DateTime IssueDate { get; set; }
        public virtual string InvoiceNumber { get; set; }
        public virtual IList<InvoiceLine<TConcept>> Lines { get; protected set; }
        public virtual string Comments { get; set; }
		public virtual decimal TaxBase { get { return Lines.Sum(x => x.TaxBase); } }
		public virtual decimal Tax { get { return Lines.Sum(x => x.Tax); } }
		public decimal Total { get { return Lines.Sum(x => x.Total); } }

        public override string ToString() {
            return InvoiceNumber;
        }

        
        
    }
}
