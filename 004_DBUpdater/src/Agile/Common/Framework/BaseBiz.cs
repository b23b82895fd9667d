using System.Data.SqlClient;

namespace Agile.Common.Framework
{
    /// <summary>
    /// Base of the business objects, which save and delete through their table classes.
    /// </summary>
    public abstract class BaseBiz
    {
        public abstract void Save();

        public abstract void Save(SqlTransaction transaction);

        public abstract void Delete();
    }
}
