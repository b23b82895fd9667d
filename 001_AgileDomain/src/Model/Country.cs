/*
 * Country with ISO codes, a name, a culture and its provinces; ToString returns Name.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Agile.Domain.Model {
    public class Country : Entity {
        public Country() {
            // Starting with an empty list lets callers add provinces without a null check.
            Provinces = new List<Province>();
        }

        public virtual IList<Province> Provinces { get; set; }
        public virtual string IsoCode2 { get; set; }
        public virtual string IsoCode3 { get; set; }
        public virtual string IsoCodeNumeric { get; set; }
        public virtual string Name { get; set; }
        public override string ToString() { return Name; }
        public virtual CultureInfo Culture { get; set; }
    }
}
