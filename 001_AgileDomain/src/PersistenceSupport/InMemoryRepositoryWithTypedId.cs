/*
 * Keeps entities in a Dictionary keyed by Id with no backing store, so DatabaseContext is null.
 * Save uses Dictionary.Add and rejects a duplicate Id, while SaveOrUpdate and Update overwrite or
 * insert. Query and enumeration are live views over the dictionary's values, whereas GetAll
 * returns a copied array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agile.Domain;
using Agile.Domain.Specifications;
using Agile.Domain.PersistenceSupport;
using Agile.Domain.Model;
using System.Linq.Expressions;

namespace Agile.Domain.PersistenceSupport {
    public class InMemoryRepositoryWithTypedId<T, TId> : ILinqRepositoryWithTypedId<T, TId> where T : IEntityWithTypedId<TId> {

        readonly IDictionary<TId, T> _dictionary = new Dictionary<TId, T>();

        public InMemoryRepositoryWithTypedId() { }

        public InMemoryRepositoryWithTypedId(IEnumerable<T> initial) {
            _dictionary = new Dictionary<TId, T>();
            // Each initial item goes through Save, so two items sharing an Id make the constructor
            // throw ArgumentException.
            initial.ForEach(Save);
        }

        public IQueryable<T> Query() {
            return _dictionary.Values.AsQueryable();
        }

        #region ICollection<TEntity> Members
        public IEnumerator<T> GetEnumerator() {
            // Live view: changing the repository while enumerating makes the next MoveNext throw
            // InvalidOperationException.
            return _dictionary.Values.GetEnumerator();
        }

        #region IEnumerable<T> Members
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return _dictionary.Values.GetEnumerator();
        }

        #endregion 

        void ICollection<T>.Add(T item) {
            _dictionary.Add(item.Id, item);
        }

        public void Clear() {
            _dictionary.Clear();
        }

        public bool Contains(T item) {
            return _dictionary.Values.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex) {
            _dictionary.Values.CopyTo(array, arrayIndex);
        }

        bool ICollection<T>.Remove(T item) {
            // Removes whatever is stored under item.Id, even if it is a different instance.
            return _dictionary.Remove(item.Id);
        }

        public int Count {
            get { return _dictionary.Values.Count; }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        #endregion

        #region ILinqRepositoryWithTypedId<T,TId> Members
        public IDatabaseContext DatabaseContext {
            get { return null; }
        }

        public void Delete(TId value) {
            _dictionary.Remove(value);
        }

        public void Delete(T value) {
            _dictionary.Remove(value.Id);
        }

        public T Get(TId id) {
            // Throws KeyNotFoundException for an unknown id; Delete, by contrast, ignores unknown
            // ids.
            return _dictionary[id];
        }

        public IEnumerable<T> GetAll() {
            // Snapshot array, so callers may save or delete while iterating over it.
            return _dictionary.Values.ToArray();
        }

        public void Save(T value) {
            _dictionary.Add(value.Id, value);
        }

        public void SaveOrUpdate(T value) {
            _dictionary[value.Id] = value;
        }

        public void Update(T value) {
            // Same as SaveOrUpdate: an unknown Id is inserted rather than rejected.
            _dictionary[value.Id] = value;
        }

        #endregion

       
    }
}
