/*
 * Empty entry point, marked obsolete because the assembly is used as a library.
 */
using System;

namespace Belvador.Manifests.AmpliconManifest
{
    [Obsolete("This is a library...")]
    public class Program
    {
        [Obsolete("This is a library...")]
        public static void Main(string[] args)
        {
        }
    }
}
