/*
 * One invoice line for any concept type, holding quantity, tax base and tax amounts, and printing
 * as its Concept text.
 */
namespace Agile.Domain.Model
{
	public class InvoiceLine<TConcept>
	{
		public virtual TConcept Item { get; set; }
		public virtual string Concept { get; set; }
		public virtual string Comments { get; set; }
		public virtual decimal Quantity { get; set; }
		public virtual decimal TaxBase { get; set; }
		public virtual decimal Tax { get; set; }
		/// <summary>
		/// Computed on each read: a TaxBase of 100 plus a Tax of 21 gives 121, and Quantity plays
		/// no part.
		/// </summary>
		public decimal Total { get { return Tax + TaxBase; } }

		public override string ToString()
		{
			return Concept;
		}
	}
}
