using System;

namespace Agile.Common
{
    public static class CommonFunctions
    {
        /// <summary>
        /// Null and DBNull give 0.
        /// </summary>
        public static int SafeInt(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Null and DBNull give an empty string.
        /// </summary>
        public static string SafeString(object value)
        {
            if (value == null || value == DBNull.Value)
                return string.Empty;
            return value.ToString();
        }
    }
}
