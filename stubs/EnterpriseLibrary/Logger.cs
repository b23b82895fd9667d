// Stand-in for Microsoft.Practices.EnterpriseLibrary.Logging.Logger (Enterprise Library, which no
// package registry serves): writes the message to System.Diagnostics.Trace.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message)
        {
            Trace.WriteLine(message);
        }

        public static void Write(object message, string category)
        {
            Trace.WriteLine(message, category);
        }
    }
}
