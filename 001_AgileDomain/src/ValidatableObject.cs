/*
 * Checks the object's data annotation attributes on every property, since validateAllProperties is
 * true; IsValid reruns the full validation and is true only when no results come back.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Agile.Domain {
    public abstract class ValidatableObject : IValidatable {
        public virtual bool IsValid() {
            return Validate().Count == 0;
        }

        public virtual ICollection<ValidationResult> Validate() {
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(this, new ValidationContext(this, null, null), results, true);
            return results;
        }

    }
}
