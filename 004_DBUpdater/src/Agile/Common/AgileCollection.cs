using System.Collections;

namespace Agile.Common
{
    /// <summary>
    /// Base of the typed collections; items sort by their own IComparable.
    /// </summary>
    public abstract class AgileCollection : IEnumerable
    {
        private readonly ArrayList _innerList = new ArrayList();

        protected ArrayList InnerList
        {
            get { return _innerList; }
        }

        public void Sort()
        {
            _innerList.Sort();
        }

        public IEnumerator GetEnumerator()
        {
            return _innerList.GetEnumerator();
        }
    }
}
