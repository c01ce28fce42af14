/*
 * Empty entry point marked obsolete as an error, so any code that references Program or Main fails
 * to compile.
 */
using System;

namespace Belvador.Manifests.ForenSeqManifest
{
    [System.Obsolete("This is a library...", true)]
    public class Program
    {
        [System.Obsolete("This is a library...", true)]
        public static void Main(string[] args)
        {
        }

    }
}
