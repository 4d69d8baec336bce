// Stand-in for the Enterprise Library logging block, which no registry serves: messages go to
// System.Diagnostics.Trace.
namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
