/*
 * Gives an entity a read-only identifier of any type TId; IdentityMap matches entities by
 * comparing this Id with Equals.
 */
namespace Agile.Domain.Model
{
	public interface IEntityWithTypedId<TId>
	{
		TId Id { get; }
	}
}
