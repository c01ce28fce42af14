/*
 * Asks the runtime, on each call, whether the process runs on Linux.
 */
using System.Runtime.InteropServices;

namespace Ralnedex.Common
{
    public static class CrossPlatform
    {
        public static bool IsThisLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
    }
}
