/*
 * Models a row's key as named column values. Column pairs a name with a value, ColumnCollection
 * holds columns in the order added, and PrimaryKeyVarchar wraps a collection to tell whether the
 * row is new. Each type is created only through its static Build method.
 */
using System.Collections;
using Agile.Common;

namespace Agile.DataAccess
{
    /// <summary>
    /// A column's name and value.
    /// </summary>
    public class Column
    {
        private readonly string _name;
        private readonly object _value;

        private Column(string name, object value)
        {
            _name = name;
            _value = value;
        }

        public static Column Build(string name, object value)
        {
            return new Column(name, value);
        }

        public string Name
        {
            get { return _name; }
        }

        public object Value
        {
            get { return _value; }
        }
    }

    public class ColumnCollection : AgileCollection
    {
        private ColumnCollection()
        {
        }

        public static ColumnCollection Build()
        {
            return new ColumnCollection();
        }

        public void Add(Column column)
        {
            InnerList.Add(column);
        }
    }

    /// <summary>
    /// The key columns of a table row.
    /// </summary>
    public class PrimaryKeyVarchar
    {
        private readonly ColumnCollection _columns;

        private PrimaryKeyVarchar(ColumnCollection columns)
        {
            _columns = columns;
        }

        public static PrimaryKeyVarchar Build(ColumnCollection columns)
        {
            return new PrimaryKeyVarchar(columns);
        }

        public ColumnCollection Columns
        {
            get { return _columns; }
        }

        /// <summary>
        /// True while every key value is 0, as for a row not yet inserted.
        /// </summary>
        public bool IsNew
        {
            get
            {
                foreach (Column column in _columns)
                {
                    // SafeInt turns null and DBNull into 0, so an unset key counts as new; a value
                    // Convert.ToInt32 cannot convert throws instead.
                    if (CommonFunctions.SafeInt(column.Value) != 0)
                        return false;
                }
                // An empty collection also reads as new, since no value in it is non-zero.
                return true;
            }
        }
    }
}
