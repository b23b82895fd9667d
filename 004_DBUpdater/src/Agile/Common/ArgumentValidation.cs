/*
 * Throws ArgumentNullException, named after the given variable, when a value is null.
 */
using System;

namespace Agile.Common
{
    public static class ArgumentValidation
    {
        public static void CheckForNullReference(object value, string variableName)
        {
            if (value == null)
                throw new ArgumentNullException(variableName);
        }
    }
}
