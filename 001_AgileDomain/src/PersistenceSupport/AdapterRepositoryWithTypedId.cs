/*
 * Exposes a repository of one entity type as a read-only repository of a wrapper type, converting
 * each item with the supplied Adapter delegate. Reads go through Query or enumeration, which both
 * pull the inner repository's full query and adapt items one by one, and Count is forwarded
 * unchanged. Most writes and the Id-based lookups throw NotSupportedException, while Clear empties
 * the inner repository.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Agile.Domain.Specifications;

namespace Agile.Domain.PersistenceSupport
{
    public class AdapterRepositoryWithTypedId<T, TWrapper, TId, TWrapperId> :
        ILinqRepositoryWithTypedId< TWrapper, TWrapperId>        
    {
        protected ILinqRepositoryWithTypedId<T, TId> InnerRepository {get; private set;}
        protected Func<T, TWrapper> Adapter { get; private set; }

        public AdapterRepositoryWithTypedId(ILinqRepositoryWithTypedId<T, TId> innerRepository, Func<T, TWrapper> adapter)
        {
            InnerRepository = innerRepository;
            Adapter = adapter;
        }

        #region IQueryable<TWrapper> Members

        public IQueryable<TWrapper> Query()
        {
            // Adapter is a Func rather than an Expression, so Select binds to the in-memory LINQ
            // operator: every inner row is fetched and converted, and further filters on the
            // returned IQueryable run in memory, not in the inner store.
            return InnerRepository.Query().Select(Adapter).AsQueryable();
        }

        #endregion

        #region IEnumerable<TWrapper> Members

        public IEnumerator<TWrapper> GetEnumerator()
        {
            // Same in-memory projection as Query; the adapter runs lazily, once per item as the
            // enumerator advances.
            return InnerRepository.Query().Select(Adapter).GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ICollection<T> Members

        public void Add(TWrapper item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            InnerRepository.Clear();
        }

        public bool Contains(TWrapper item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(TWrapper[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool Remove(TWrapper item)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            // Counts inner entities directly, without running the adapter.
            get { return InnerRepository.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }


        #endregion

        #region IRepository<TEntity,TId> Members

        public IDatabaseContext DatabaseContext
        {
            get { return null; }
        }

        public void Delete(TWrapperId value)
        {
            throw new NotSupportedException();
        }

        public void Delete(TWrapper value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Lookup by wrapper Id is not supported; callers have to filter Query instead.
        /// </summary>
        public TWrapper Get(TWrapperId id)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<TWrapper> GetAll()
        {
            throw new NotSupportedException();
        }

        public void Save(TWrapper value)
        {
            throw new NotSupportedException();
        }

        public void SaveOrUpdate(TWrapper value)
        {
            throw new NotSupportedException();
        }

        public void Update(TWrapper value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
