using System.Collections.Generic;
using System.Linq;

namespace Agile.Collections.Generic
{
	/// <summary>
	/// Maps each key to a list of values; a key never added reads as an empty list.
	/// </summary>
	public class ListMapping<TKey, TValue>
	{
		readonly IDictionary<TKey, List<TValue>> _lists = new Dictionary<TKey, List<TValue>>();

		public IEnumerable<TValue> this[TKey key]
		{
			get
			{
				List<TValue> list;
				return _lists.TryGetValue(key, out list) ? list : Enumerable.Empty<TValue>();
			}
		}

		public void Add(TKey key, TValue value)
		{
			List<TValue> list;
			if (!_lists.TryGetValue(key, out list))
				_lists[key] = list = new List<TValue>();
			list.Add(value);
		}

		/// <summary>
		/// Returns whether the value was held under the key.
		/// </summary>
		public bool Remove(TKey key, TValue value)
		{
			List<TValue> list;
			return _lists.TryGetValue(key, out list) && list.Remove(value);
		}
	}
}
