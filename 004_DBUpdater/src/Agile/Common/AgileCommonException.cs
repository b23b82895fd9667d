/*
 * Application exception built from a message; InvalidEnvironmentException derives from it.
 */
using System;

namespace Agile.Common
{
    public class AgileCommonException : ApplicationException
    {
        public AgileCommonException(string message) : base(message)
        {
        }
    }
}
