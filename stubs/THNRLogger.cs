// Stands in for the host program's debug logger, which no registry serves.
using System.Diagnostics;

namespace Kies.Common.Util
{
    public static class THNRLogger
    {
        public static void OutputDebugString(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
