/*
 * Lets an object say whether it is valid and list its DataAnnotations validation results.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Agile.Domain
{
	public interface IValidatable
	{
		bool IsValid();
		ICollection<ValidationResult> Validate();
	}
}
