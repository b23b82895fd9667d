/*
 * Exposes a settable Deleted flag for entities that keep deletion as state.
 */
namespace Agile.Domain.Model
{
	public interface ISoftDeletable
	{
		bool Deleted { get; set; }
	}
}
