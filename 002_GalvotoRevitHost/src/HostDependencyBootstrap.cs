/*
 * Loads a fixed list of assemblies from the folder holding this assembly, in the listed order,
 * once per process and only for Revit version strings starting with 2021. A lock plus the
 * _initialized flag turn later calls into no-ops after the first pass finishes. Missing files are
 * skipped, and load failures are logged without stopping the loop. Other versions return before
 * taking the lock and never set the flag.
 */
using System;
using System.IO;
using System.Reflection;

namespace Galvoto.Revit.Host
{
    // On Revit 2021, preload the bundled host-local dependency set from the add-in folder before it is needed.
    internal static class HostDependencyBootstrap
    {
        private static readonly object Gate = new object();
        private static readonly string[] PrefetchOrder =
        {
            "System.Runtime.CompilerServices.Unsafe.dll",
            "System.Numerics.Vectors.dll",
            "System.Buffers.dll",
            "System.Memory.dll",
            "System.Threading.Tasks.Extensions.dll",
            "System.ValueTuple.dll",
            "Microsoft.Bcl.AsyncInterfaces.dll",
            "System.Text.Encodings.Web.dll",
            "System.Collections.Immutable.dll",
        };

        private static bool _initialized;

        public static void EnsureInitialized(string revitVersionNumber)
        {
            if (!IsRevit2021(revitVersionNumber))
                return;

            lock (Gate)
            {
                if (_initialized)
                    return;

                var addInDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrWhiteSpace(addInDirectory))
                {
                    // With no folder to load from there is nothing to do, so the pass is marked
                    // done and later calls skip it.
                    _initialized = true;
                    return;
                }

                foreach (var assemblyName in PrefetchOrder)
                {
                    var path = Path.Combine(addInDirectory, assemblyName);
                    if (!File.Exists(path))
                        continue;

                    try
                    {
                        // An assembly loaded by LoadFrom stays loaded for the life of the process.
                        // Retrying a failed file would need a new process, since the flag is set
                        // after this loop.
                        Assembly.LoadFrom(path);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("HostDependencyBootstrap: failed to prefetch '" + assemblyName + "': " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                _initialized = true;
                DiagnosticLogger.Log("HostDependencyBootstrap: initialized for Revit " + revitVersionNumber + " from '" + addInDirectory + "'.");
            }
        }

        private static bool IsRevit2021(string revitVersionNumber)
        {
            // A null version is treated as empty and does not match. The test is an ordinal prefix
            // check, so "2021.1" matches.
            return (revitVersionNumber ?? string.Empty).StartsWith("2021", StringComparison.Ordinal);
        }
    }
}
