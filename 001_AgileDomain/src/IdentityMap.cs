using System;
using System.Collections.Generic;
using System.Linq;
using Agile.Collections.Generic;
using Agile.Domain.Model;

namespace Agile.Domain
{
	/// <summary>
	/// Entities are kept in lists keyed by their runtime type, and Fetchers holds a loader per type
	/// for ids not held here.
	/// </summary>
	public class IdentityMap<TId> : ListMapping<Type, IEntityWithTypedId<TId>>
	{
		#region Upper methods (consulting)
		public IDictionary<Type, Func<TId, object>> Fetchers = new Dictionary<Type, Func<TId, object>>();

		/// <summary>
		/// Permet d'eliminer un element du repertoire d'objet que l'on connait.
		/// </summary>
		/// <typeparam name="T">Le type duquel on recherche l'element</typeparam>
		/// <param name="id">l'id dont l'element que l'on recherche</param>
		/// <returns>Indique que element a ete trouve</returns>
		public bool Remove<T>(TId id) where T : IEntityWithTypedId<TId>
		{
			return Remove(Find<T>(id));
		}

		/// <summary>
		/// Permet d'eliminer un element du repertoire d'objet que l'on connait. (avec la valeur)
		/// </summary>
		/// <param name="o">L'objet a eliminer</param>
		/// <returns>Indique que element a ete trouve</returns>
		public bool Remove(IEntityWithTypedId<TId> o)
		{
			return o != null && Remove(o.GetType(), o);
		}

		/// <summary>
		/// Trouver un element que l'on connait par son id
		/// </summary>
		/// <typeparam name="T">Le type d'element que l'on chercher</typeparam>
		/// <param name="id">l'id de l'element que l'on recherche</param>
		/// <returns>l'element trouve</returns>
		public T Find<T>(TId id) where T : IEntityWithTypedId<TId>
		{
			// Searches only the list for exactly typeof(T). More than one match throws, and no
			// match falls back to Fetch, whose result is not stored.
			return (T) (this[typeof(T)].SingleOrDefault(x => x.Id.Equals(id)) ?? Fetch<T>(id));
		}

		public T Fetch<T>(TId id) where T : IEntityWithTypedId<TId>
		{
			// With no fetcher for T this gives default(T); a fetcher returning another type makes
			// the cast throw.
			return Fetchers.ContainsKey(typeof(T))
                ? (T)Fetchers[typeof(T)](id)
                : default(T);
		}
		#endregion

		#region Methods (changing objects)
		/// <summary>
		/// ajouter un objet dans la repertoire des elements que l'on connait
		/// </summary>
		/// <param name="item">L'objet a ajouter</param>
		public void Add(IEntityWithTypedId<TId> item)
		{
			Add(item.GetType(), item);
		}

		/// <summary>
		/// ajouter une list d'objet dans repertoire des elements que l'on connait
		/// </summary>
		/// <param name="item">La List d'element a ajouter</param>
		public void AddRange(IEnumerable<IEntityWithTypedId<TId>> item)
		{
			item.ForEach(Add);
		}
		#endregion
	}

	public class IdentityMap : IdentityMap<int>
	{
	}
}
