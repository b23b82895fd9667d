/*
 * Audit fields: the creation time is never null, while the update time is nullable, so an entity
 * that was never updated can leave it empty.
 */
using System;

namespace Agile.Domain.Model
{
	public interface IHaveAuditInfo
	{
		DateTime CreatedAt { get; set; }
		DateTime? UpdatedAt { get; set; }

		string CreatedBy { get; set; }
		string UpdatedBy { get; set; }
	}
}
