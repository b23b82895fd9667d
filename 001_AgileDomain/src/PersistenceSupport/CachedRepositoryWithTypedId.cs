/*
 * Wraps another repository with a CacheDictionary keyed by entity Id, filled with every entity
 * from the inner repository at construction. Get, GetAll, Query, Count, Contains and enumeration
 * are answered from the cache. Writes and deletes go to the inner repository first and then set or
 * drop the cache entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Agile.Domain.Specifications;
using Agile.Domain.PersistenceSupport;
using Agile.Domain.Model;

namespace Agile.Domain.PersistenceSupport {
    public class CachedRepositoryWithTypedId<T, TId> : ILinqRepositoryWithTypedId<T, TId> where T : IEntityWithTypedId<TId> {
        private readonly CacheDictionary<TId, T> _cache;

        public ILinqRepositoryWithTypedId<T, TId> InnerRepository { get; protected set; }

        public CachedRepositoryWithTypedId(ILinqRepositoryWithTypedId<T, TId> innerRepository) {
            InnerRepository = innerRepository;
            // Passes the inner Get to the cache, then fills the cache eagerly from GetAll, so
            // construction costs one full read of the inner store.
            _cache = new CacheDictionary<TId, T>(innerRepository.Get);
            foreach (var item in InnerRepository.GetAll())
                _cache.SetValue(item.Id, item);
        }


        public IQueryable<T> Query() {
            return GetAll().AsQueryable();
        }

        public IEnumerator<T> GetEnumerator() {
            return GetAll().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetAll().GetEnumerator();
        }

        void ICollection<T>.Add(T item) {
            // Saved through the inner repository first, which also refreshes the cache entry.
            SaveOrUpdate(item);
            if (!_cache.Contains(item.Id))
                _cache.SetValue(item.Id, item);
        }

        public void Clear() {
            InnerRepository.Clear();
            _cache.Clear();
        }

        public bool Contains(T item) {
            return GetAll().Contains(item);
        }


        public void CopyTo(T[] array, int arrayIndex) {
            // Copies from the inner repository, not from the cache.
            InnerRepository.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item) {
            // Inner removal happens first; the cache entry is dropped whether or not the inner
            // Remove returned true.
            var result = InnerRepository.Remove(item);
            if (_cache.Contains(item.Id))
                _cache.Remove(item.Id);
            return result;
        }

        public int Count {
            // Enumerates all cached entries on every call.
            get { return GetAll().Count(); }
        }

        public bool IsReadOnly {
            get { return InnerRepository.IsReadOnly; }
        }

        public IDatabaseContext DatabaseContext {
            get { return InnerRepository.DatabaseContext; }
        }

        public void Delete(TId value) {
            InnerRepository.Delete(value);
            _cache.Remove(value);
        }

        public void Delete(T value) {
            InnerRepository.Delete(value);
            _cache.Remove(value.Id);
        }

        public T Get(TId id) {
            return _cache[id];
        }

        public IEnumerable<T> GetAll() {
            // Lazy: each enumeration re-reads the current keys and looks each one up through the
            // indexer.
            return _cache.Keys.Select(key => _cache[key]);
        }

        /// <summary>
        /// Save, SaveOrUpdate and Update write through, then cache the value under its Id.
        /// </summary>
        public void Save(T value) {
            InnerRepository.Save(value);
            // The key is read after the inner Save, so an Id set during that save is the one
            // cached; if the inner Save throws, the cache is left unchanged.
            _cache.SetValue(value.Id, value);
        }

        public void SaveOrUpdate(T value) {
            InnerRepository.SaveOrUpdate(value);
            _cache.SetValue(value.Id, value);
        }

        public void Update(T value) {
            InnerRepository.Update(value);
            _cache.SetValue(value.Id, value);
        }
    }
}
