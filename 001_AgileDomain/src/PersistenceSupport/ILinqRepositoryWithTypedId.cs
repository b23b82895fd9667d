/*
 * Repository over entities of T keyed by TId that is also a plain ICollection<T>; it exposes LINQ
 * queries and its database context for transaction control.
 */
using System.Collections.Generic;
using System.Linq;

namespace Agile.Domain.PersistenceSupport
{
	public interface ILinqRepositoryWithTypedId<T, TId> : ICollection<T>
	{
		IQueryable<T> Query();
		IDatabaseContext DatabaseContext { get; }
		void Delete(TId value);
		void Delete(T value);
		T Get(TId id);
		IEnumerable<T> GetAll();
		void Save(T value);
		void SaveOrUpdate(T value);
		void Update(T value);
	}
}
