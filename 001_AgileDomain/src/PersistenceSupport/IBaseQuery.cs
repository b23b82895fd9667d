/*
 * A query object that runs and returns a T; because T is covariant, a query for a derived type can
 * serve as a query for its base type.
 */
namespace Agile.Domain.PersistenceSupport
{
	public interface IBaseQuery<out T>
	{
		T Execute();
	}
}
