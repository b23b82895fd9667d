/*
 * Caches values by key: reading a missing key calls the value source once and stores the result,
 * so later reads return the stored value without calling the source again. This lasts until Remove
 * or Clear drops the key. SetValue stores without calling the source, and Keys and Contains see
 * only what is already stored.
 */
using System;
using System.Collections.Generic;

namespace Agile.Domain.PersistenceSupport
{
	/// <summary>
	/// A dictionary whose indexer loads a missing key from the value source and keeps it.
	/// </summary>
	public class CacheDictionary<TKey, TValue>
	{
		readonly IDictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
		readonly Func<TKey, TValue> _valueSource;

		public CacheDictionary(Func<TKey, TValue> valueSource)
		{
			_valueSource = valueSource;
		}

		public TValue this[TKey key]
		{
			get
			{
				TValue value;
				// A null or default value from the source is stored like any other, so the source
				// is not asked again for that key.
				if (!_values.TryGetValue(key, out value))
					_values[key] = value = _valueSource(key);
				return value;
			}
		}

		public IEnumerable<TKey> Keys
		{
			get { return _values.Keys; }
		}

		public void SetValue(TKey key, TValue value)
		{
			_values[key] = value;
		}

		public bool Contains(TKey key)
		{
			return _values.ContainsKey(key);
		}

		public bool Remove(TKey key)
		{
			return _values.Remove(key);
		}

		public void Clear()
		{
			_values.Clear();
		}
	}
}
