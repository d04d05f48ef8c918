/*
 * Loads a command pack from a directory into the current AppDomain and later retires it. A load
 * reads and validates the pack's manifest and version files, byte-loads every pack DLL, and calls
 * a pack-defined bootstrapper by reflection to get the pack's service provider. Each load becomes
 * a generation, a set of assemblies that the AppDomain.AssemblyResolve handler uses to answer
 * dependency requests from that generation's own assemblies. Two loads of the same pack therefore
 * resolve to their own copies. A few host support assemblies are loaded once from the host
 * directory when the loader is built, and every generation shares them instead of loading them
 * from the pack. Retire calls the pack's BeforeUnload hook and disposes its services, but leaves
 * the assemblies loaded and the generation registered.
 */
namespace Galvoto.Revit.Host.CommandPack
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Galvoto.Revit.Host.Abstractions;
    using Galvoto.Revit.Host.Manifest;

    /// <summary>
    /// 非 AssemblyLoadContext.Default 加载器，采用 byte-array 加载 + AssemblyResolve
    /// + runtime reflection 适配命令类型。
    /// </summary>
    public sealed class CommandPackLoader
    {
        /// <summary>
        /// Names looked up by reflection in the pack's command assembly; the Build and BeforeUnload
        /// methods must be public and static with the parameter lists checked below.
        /// </summary>
        private const string PackBootstrapperTypeName = "Galvoto.Revit.PackBootstrapper";
        private const string PackBootstrapMethodName = "Build";
        private const string PackBeforeUnloadMethodName = "BeforeUnload";

        /// <summary>
        /// File names, with extension, that every pack directory must contain besides the
        /// manifest's command assembly; only their existence is checked before loading starts.
        /// </summary>
        private static readonly string[] RequiredPackAssemblies = new[]
        {
            "Galvoto.Revit.dll",
            "Galvoto.Client.dll",
            "Galvoto.Compute.dll",
        };

        /// <summary>
        /// Simple names, without extension, of assemblies owned by the host. They are loaded once
        /// from the host directory, skipped when scanning the pack, and handed to pack code by the
        /// resolver, so host and pack share one copy.
        /// </summary>
        private static readonly string[] Net48HostSupportAssemblies = new[]
        {
            "Galvoto.Revit.Host.Abstractions",
            "Galvoto.LookupEngine.UI",
            "Galvoto.LookupEngine.UI.Abstractions",
        };

        private readonly CommandPackManifestReader _manifestReader;
        private readonly CommandPackManifestValidator _manifestValidator;
        /// <summary>
        /// Registers an AssemblyResolve handler when created and holds every generation added by a
        /// load, including retired ones.
        /// </summary>
        private Net48PackAssemblyResolver _net48Resolver;
        /// <summary>
        /// Counts successful retirements over this loader's lifetime; updated with Interlocked and
        /// used only in the log.
        /// </summary>
        private int _retiredNet48GenerationCount;

        public CommandPackLoader(
            CommandPackManifestReader manifestReader,
            CommandPackManifestValidator manifestValidator)
        {
            _manifestReader = manifestReader;
            _manifestValidator = manifestValidator;
            // Runs at construction, so a missing host support DLL makes the constructor throw
            // CommandPackLoadException, and the AssemblyResolve handler is registered before any
            // pack is loaded.
            InitializeNet48Resolver();
        }

        public LoadedCommandPack Load(string packDirectory, IGalvotoHostServices hostServices)
        {
            return LoadNet48(packDirectory, hostServices);
        }

        public void Retire(LoadedCommandPack pack)
        {
            RetireNet48(pack);
        }

        private static void ValidateRequiredAssemblyFiles(string packDirectory, string commandAssemblyName)
        {
            // Example: with command assembly "Galvoto.Revit.dll" the list keeps three entries,
            // because Distinct ignores case and drops the duplicate.
            IEnumerable<string> requiredAssemblies = RequiredPackAssemblies
                .Concat(new[] { commandAssemblyName })
                .Distinct(StringComparer.OrdinalIgnoreCase);

            DiagnosticLogger.Log(
                "CommandPackLoader.ValidateRequiredAssemblyFiles: " +
                "required=" + string.Join(", ", requiredAssemblies) + ".");

            foreach (string assemblyFileName in requiredAssemblies)
            {
                // Only existence is checked here; whether the file loads, and which assembly name
                // it carries, is found later in LoadPackAssemblies.
                string fullPath = Path.Combine(packDirectory, assemblyFileName);
                if (!File.Exists(fullPath))
                {
                    throw new CommandPackLoadException(
                        "Required pack assembly '" + assemblyFileName +
                        "' not found in pack directory '" + packDirectory + "'.",
                        new FileNotFoundException(
                            "Required pack assembly DLL is missing.",
                            fullPath));
                }
            }
        }

        /// <summary>
        /// 加载后立即验证：manifest 中所有 commandClassName 都在已加载 assembly 中存在。
        /// 避免类型刚开始调用才发现缺失。
        /// </summary>
        private static void ValidateManifestCommandTypes(
            Assembly commandAssembly,
            CommandPackManifest manifest)
        {
            try
            {
                int checkedCount = 0;
                // Only leaf buttons that run a command are checked: separators are skipped and
                // stacks are replaced by their members. Because ignoreCase is false, the manifest
                // name must match the type's full name exactly.
                foreach (ManifestButton button in EnumerateRunnableButtons(manifest))
                {
                    checkedCount++;
                    string cmdClass = button.CommandClassName;

                    Type type = commandAssembly.GetType(cmdClass, throwOnError: false, ignoreCase: false);
                    if (type == null)
                    {
                        throw new CommandPackLoadException(
                            "Manifest button '" + button.Id +
                            "' references command type '" + cmdClass +
                            "', but that type was not found in '" +
                            manifest.CommandAssemblyName + "'.");
                    }
                }

                DiagnosticLogger.Log(string.Format(
                    "CommandPackLoader.ValidateManifestCommandTypes: validated commandButtons={0} on loaded assembly '{1}'.",
                    checkedCount,
                    commandAssembly.GetName().Name));
            }
            catch (CommandPackLoadException)
            {
                // Load errors already carry a specific message and pass through unchanged; any
                // other exception raised while walking the manifest or looking up a type is
                // wrapped with the assembly name.
                throw;
            }
            catch (Exception ex)
            {
                throw new CommandPackLoadException(
                    "Failed to validate manifest command types in '" +
                    manifest.CommandAssemblyName + "'.", ex);
            }
        }

        private static IEnumerable<ManifestButton> EnumerateRunnableButtons(CommandPackManifest manifest)
        {
            foreach (ManifestPanel panel in manifest.Panels)
            {
                foreach (ManifestButton button in panel.Buttons)
                {
                    foreach (ManifestButton runnableButton in EnumerateRunnableButtons(button))
                    {
                        yield return runnableButton;
                    }
                }
            }
        }

        /// <summary>
        /// Recursive. A separator yields nothing, a button with a non-empty stack yields only the
        /// runnable members of that stack and never itself, and any other button yields itself.
        /// Example: a stack of two buttons followed by a separator gives two results. Nested stacks
        /// are flattened to any depth.
        /// </summary>
        private static IEnumerable<ManifestButton> EnumerateRunnableButtons(ManifestButton button)
        {
            if (button.IsSeparator)
            {
                yield break;
            }

            if (button.StackedButtons != null && button.StackedButtons.Count > 0)
            {
                foreach (ManifestButton stackedButton in button.StackedButtons)
                {
                    foreach (ManifestButton runnableButton in EnumerateRunnableButtons(stackedButton))
                    {
                        yield return runnableButton;
                    }
                }
            }
            else
            {
                yield return button;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static System.IServiceProvider InvokePackBootstrapper(
            Assembly commandAssembly,
            IGalvotoHostServices hostServices,
            string packVersion)
        {
            // GetType with a name only returns null when the type is absent; that case is reported
            // here with the expected full name.
            Type bootstrapperType = commandAssembly.GetType(PackBootstrapperTypeName);
            if (bootstrapperType == null)
            {
                throw new CommandPackLoadException(
                    "PackBootstrapper type '" + PackBootstrapperTypeName +
                    "' not found in assembly '" + commandAssembly.FullName +
                    "'. Ensure the command DLL contains a class named '" +
                    PackBootstrapperTypeName + "'.");
            }

            // The two-argument Build(IGalvotoHostServices, string) is preferred; the one-argument
            // form is tried only if the two-argument form is absent.
            MethodInfo bootstrapMethod = bootstrapperType.GetMethod(
                PackBootstrapMethodName,
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(IGalvotoHostServices), typeof(string) },
                null)
                ?? bootstrapperType.GetMethod(
                    PackBootstrapMethodName,
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(IGalvotoHostServices) },
                    null);
            if (bootstrapMethod == null)
            {
                throw new CommandPackLoadException(
                    "No compatible '" + PackBootstrapMethodName +
                    "' method found on type '" + PackBootstrapperTypeName +
                    "'. Ensure PackBootstrapper has a public static Build method accepting IGalvotoHostServices.");
            }

            object result;
            try
            {
                // The argument array follows whichever overload was found: two parameters receive
                // the host services and the pack version, one receives only the services.
                object[] parameters = bootstrapMethod.GetParameters().Length == 2
                    ? new object[] { hostServices, packVersion }
                    : new object[] { hostServices };
                result = bootstrapMethod.Invoke(null, parameters);
            }
            catch (TargetInvocationException tie)
            {
                // Unwraps the reflection wrapper so the log and the new exception show the
                // bootstrapper's own exception; other reflection failures propagate to LoadNet48,
                // which wraps them.
                Exception inner = tie.InnerException ?? tie;
                DiagnosticLogger.Log(string.Format(
                    "CommandPackLoader.InvokePackBootstrapper: Build threw {0}: {1}\n{2}",
                    inner.GetType().Name, inner.Message, inner));
                throw new CommandPackLoadException(
                    "PackBootstrapper.Build failed: " + inner.GetType().Name + ": " + inner.Message, inner);
            }

            // A null result and a result of another type are both rejected; the message names
            // which of the two was returned.
            System.IServiceProvider serviceProvider = result as System.IServiceProvider;
            if (serviceProvider == null)
            {
                throw new CommandPackLoadException(
                    "PackBootstrapper.Build returned null or a non-IServiceProvider value. " +
                    "Returned type: " + (result == null ? "null" : result.GetType().FullName) + ".");
            }

            return serviceProvider;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InvokePackBeforeUnload(LoadedCommandPack pack)
        {
            // Looked up again on the pack's own command assembly at retirement, so the hook comes
            // from the same copy whose Build produced the pack's services.
            Type bootstrapperType = pack.CommandAssembly.GetType(PackBootstrapperTypeName);
            if (bootstrapperType == null)
            {
                throw new CommandPackLoadException(
                    "PackBootstrapper type '" + PackBootstrapperTypeName +
                    "' not found in assembly '" + pack.CommandAssembly.FullName +
                    "' during unload.");
            }

            // Unlike Build there is no fallback: the hook must be public, static and take exactly
            // one IServiceProvider parameter, and if it is absent the retirement fails.
            MethodInfo beforeUnloadMethod = bootstrapperType.GetMethod(
                PackBeforeUnloadMethodName,
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(System.IServiceProvider) },
                null);
            if (beforeUnloadMethod == null)
            {
                throw new CommandPackLoadException(
                    "Required pack hook '" + PackBootstrapperTypeName + "." +
                    PackBeforeUnloadMethodName + "(IServiceProvider)' was not found.");
            }

            try
            {
                DiagnosticLogger.Log(string.Format(
                    "CommandPackLoader.Retire: invoking {0}.{1} for generation={2}, version={3}.",
                    PackBootstrapperTypeName,
                    PackBeforeUnloadMethodName,
                    pack.Generation,
                    pack.Version));
                beforeUnloadMethod.Invoke(null, new object[] { pack.Services });
                DiagnosticLogger.Log(string.Format(
                    "CommandPackLoader.Retire: {0}.{1} succeeded for generation={2}, version={3}.",
                    PackBootstrapperTypeName,
                    PackBeforeUnloadMethodName,
                    pack.Generation,
                    pack.Version));
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                throw new CommandPackLoadException(
                    "Required pack hook '" + PackBootstrapperTypeName +
                    "." + PackBeforeUnloadMethodName + "' failed during unload.",
                    tie.InnerException);
            }
        }

        /// <summary>
        /// Host support assemblies must already be in the AppDomain before the resolver exists,
        /// because the resolver hands pack code the loaded copy and throws if none is found.
        /// </summary>
        private void InitializeNet48Resolver()
        {
            LoadNet48HostSupportAssemblies();
            _net48Resolver = new Net48PackAssemblyResolver(Net48HostSupportAssemblies);
        }

        private LoadedCommandPack LoadNet48(string packDirectory, IGalvotoHostServices hostServices)
        {
            if (hostServices == null)
            {
                throw new ArgumentNullException(nameof(hostServices));
            }

            if (string.IsNullOrWhiteSpace(packDirectory))
            {
                throw new ArgumentException("Pack directory path must not be null or empty.", nameof(packDirectory));
            }

            DiagnosticLogger.Log("CommandPackLoader.Load(net48): start packDirectory=" + packDirectory + ".");

            // Both files are read from fixed names in the pack directory. Reading and validation
            // happen before the try block, so their errors reach the caller without binding
            // diagnostics or wrapping.
            string manifestPath = Path.Combine(packDirectory, "commands-manifest.json");
            string versionPath = Path.Combine(packDirectory, "version.json");

            CommandPackManifest manifest = _manifestReader.Read(manifestPath);
            CommandPackVersion version = _manifestReader.ReadVersion(versionPath);

            ManifestValidationResult validation = _manifestValidator.Validate(
                manifest,
                version,
                packDirectory);
            if (!validation.IsValid)
            {
                throw new CommandPackValidationException(validation.Errors);
            }

            // A file-existence check runs before any assembly is loaded, because assemblies loaded
            // into a .NET Framework AppDomain stay there even when the load later fails.
            ValidateRequiredAssemblyFiles(packDirectory, manifest.CommandAssemblyName);

            // Declared outside the try block so the catch block can tell how far the load got and
            // undo only the steps that were taken.
            Dictionary<string, Assembly> packAssemblies = null;
            Net48PackGeneration generation = null;
            System.IServiceProvider bootstrapServices = null;

            try
            {
                packAssemblies = LoadPackAssemblies(packDirectory);
                // The manifest's file name is matched against the assemblies' own simple names;
                // command types are validated before any pack code runs.
                Assembly commandAssembly = RequirePackAssembly(packAssemblies, manifest.CommandAssemblyName);

                ValidateManifestCommandTypes(commandAssembly, manifest);

                generation = new Net48PackGeneration(version.Version, packAssemblies);
                // Registered before Build runs, so dependency requests raised by pack code during
                // Build are answered from this generation's assemblies.
                _net48Resolver.Add(generation);
                bootstrapServices = InvokePackBootstrapper(commandAssembly, hostServices, version.Version);

                var loadedPack = new LoadedCommandPack(
                    bootstrapServices,
                    commandAssembly,
                    manifest,
                    version.Version,
                    packDirectory);

                DiagnosticLogger.Log(
                    "CommandPackLoader.Load(net48): succeeded version=" + version.Version +
                    ", commandAssembly=" + commandAssembly.FullName + ".");

                return loadedPack;
            }
            catch (Exception exception)
            {
                DiagnosticLogger.Log(
                    "CommandPackLoader.Load(net48): failed version=" +
                    version.Version + ", exception=" + exception);
                // bootstrapServices is set only after Build returns, so disposal happens only for
                // failures after that point; a disposal error is logged and does not replace the
                // original exception.
                if (bootstrapServices is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch (Exception disposalException)
                    {
                        DiagnosticLogger.Log(
                            "CommandPackLoader.Load(net48): partial service disposal failed: " +
                            disposalException.Message);
                    }
                }

                if (packAssemblies != null)
                {
                    // Binding diagnostics are written only once pack assemblies were loaded; the
                    // dump swallows its own errors.
                    LogNet48BindingState(packAssemblies, exception);
                }

                if (generation != null)
                {
                    // After unregistering, requests coming from this failed generation's
                    // assemblies get null from the resolver; the assemblies themselves remain
                    // loaded.
                    _net48Resolver.Remove(generation);
                }

                if (exception is CommandPackLoadException)
                {
                    // A CommandPackLoadException is rethrown with its own message and stack;
                    // anything else is wrapped with the pack directory.
                    throw;
                }

                throw new CommandPackLoadException(
                    "Failed to load net48 command pack from '" + packDirectory + "'.",
                    exception);
            }
        }

        private void RetireNet48(LoadedCommandPack pack)
        {
            if (pack == null)
            {
                throw new ArgumentNullException(nameof(pack));
            }

            try
            {
                // The hook runs before disposal so it sees the services still live. If the hook
                // throws, Dispose is skipped, because both calls share one try block.
                InvokePackBeforeUnload(pack);

                if (pack.Services is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch (Exception exception)
            {
                DiagnosticLogger.Log(
                    "CommandPackLoader.Retire(net48): cleanup failed generation=" + pack.Generation.ToString() +
                    ", version=" + pack.Version +
                    ", error=" + exception.GetType().Name + ": " + exception.Message);
                // Any cleanup failure is logged and rethrown wrapped, and the retirement counter
                // is not advanced.
                throw new CommandPackLoadException(
                    "Pack cleanup failed during net48 retirement.",
                    exception);
            }

            // The generation stays registered in the resolver and its assemblies stay loaded, so
            // this log records the running count and process memory figures. GetTotalMemory(false)
            // reads the managed heap size without forcing a collection.
            int retiredGenerationCount = Interlocked.Increment(ref _retiredNet48GenerationCount);
            Process process = Process.GetCurrentProcess();
            DiagnosticLogger.Log(
                "CommandPackLoader.Retire(net48): generation-retained " +
                "generation=" + pack.Generation.ToString() +
                ", version=" + pack.Version +
                ", retiredGenerationCount=" + retiredGenerationCount.ToString() +
                ", privateBytes=" + process.PrivateMemorySize64.ToString() +
                ", workingSet=" + process.WorkingSet64.ToString() +
                ", managedBytes=" + GC.GetTotalMemory(false).ToString() + ".");
        }

        /// <summary>
        /// Diagnostic dump for a failed load. For each loaded pack assembly name starting with
        /// "Galvoto.", it logs every copy in the AppDomain, then the AssemblyResolve handler chain.
        /// Exceptions are swallowed so the caller still rethrows the original failure.
        /// </summary>
        private void LogNet48BindingState(
            IReadOnlyDictionary<string, Assembly> packAssemblies,
            Exception failure)
        {
            try
            {
                // Null when the failure chain holds no TypeLoadException; the per-copy type check
                // is then left out of the log.
                string missingTypeName = FindMissingTypeName(failure);
                IEnumerable<string> packNames = packAssemblies.Keys
                    .Where(name => name.StartsWith("Galvoto.", StringComparison.OrdinalIgnoreCase));
                _net48Resolver.LogLoadedCopies(packNames, missingTypeName);
                LogAssemblyResolveHandlers();
            }
            catch (Exception diagnosticException)
            {
                DiagnosticLogger.Log(
                    "CommandPackLoader.Load(net48): binding-state dump failed: " +
                    diagnosticException.GetType().Name + ": " + diagnosticException.Message);
            }
        }

        private static string FindMissingTypeName(Exception failure)
        {
            // Walks only the InnerException chain and returns the first TypeLoadException's type
            // name. Example: a load exception wrapping a TypeLoadException for "Galvoto.A.B"
            // yields "Galvoto.A.B".
            for (Exception current = failure; current != null; current = current.InnerException)
            {
                if (current is TypeLoadException typeLoadException)
                {
                    return typeLoadException.TypeName;
                }
            }

            return null;
        }

        private static void LogAssemblyResolveHandlers()
        {
            // Reads the AppDomain's non-public backing field for the AssemblyResolve event by
            // reflection. If the field is absent or no handler is attached, the method logs that
            // handlers are unavailable instead.
            FieldInfo resolveField = typeof(AppDomain).GetField(
                "_AssemblyResolve",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Delegate backingDelegate = resolveField?.GetValue(AppDomain.CurrentDomain) as Delegate;
            Delegate[] handlers = backingDelegate?.GetInvocationList();
            if (handlers == null)
            {
                DiagnosticLogger.Log("CommandPackLoader.Load(net48): AssemblyResolve handlers unavailable.");
                return;
            }

            // Invocation-list order is the order in which handlers are called, so this line shows
            // whether another handler runs before this loader's resolver.
            DiagnosticLogger.Log(
                "CommandPackLoader.Load(net48): AssemblyResolve handlers in call order: " +
                string.Join("; ", handlers.Select(handler =>
                    handler.Method.DeclaringType?.FullName + "." + handler.Method.Name +
                    " [" + handler.Method.DeclaringType?.Assembly.GetName().Name + "]")) + ".");
        }

        private static string DescribeAssembly(Assembly assembly)
        {
            // Null becomes "unknown" because a resolve request can arrive without a requesting
            // assembly.
            if (assembly == null)
            {
                return "unknown";
            }

            // Dynamic assemblies are described by name only, without module id or location.
            if (assembly.IsDynamic)
            {
                return assembly.FullName + " (dynamic)";
            }

            // The module version id tells two builds apart. Byte-loaded assemblies have an empty
            // Location, which is shown as "<bytes>".
            return assembly.FullName + " mvid=" +
                assembly.ManifestModule.ModuleVersionId.ToString() +
                " location=" + (string.IsNullOrEmpty(assembly.Location) ? "<bytes>" : assembly.Location);
        }

        /// <summary>
        /// byte-array 加载 Pack 程序集（不使用 AssemblyLoadContext.Default.LoadFromStream）。
        /// </summary>
        private static Assembly LoadAssemblyBytes(string packDirectory, string assemblyFileName)
        {
            string fullPath = Path.Combine(packDirectory, assemblyFileName);
            try
            {
                // Loading from bytes gives the assembly no file location. Each call creates a new
                // Assembly object even for identical bytes, which lets each generation own
                // distinct copies.
                byte[] bytes = File.ReadAllBytes(fullPath);
                Assembly assembly = Assembly.Load(bytes);
                DiagnosticLogger.Log(
                    "CommandPackLoader.LoadAssemblyBytes(net48): loaded assembly=" +
                    assembly.GetName().Name +
                    ", mvid=" + assembly.ManifestModule.ModuleVersionId.ToString() +
                    ", path=" + fullPath + ".");
                return assembly;
            }
            catch (Exception ex)
            {
                // Any read or load failure, including a file that is not a valid assembly, is
                // reported with the file name and the original exception.
                throw new CommandPackLoadException(
                    "Failed to byte-load required pack assembly '" + assemblyFileName +
                    "' from '" + packDirectory + "'.", ex);
            }
        }

        private static Dictionary<string, Assembly> LoadPackAssemblies(string packDirectory)
        {
            // Keyed by each assembly's own simple name, ignoring case, because that is the name
            // the resolver receives in dependency requests.
            var assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

            // Only the top level of the pack directory is scanned, and every DLL there other than
            // host support assemblies is loaded, not only those the manifest names.
            foreach (string dllPath in Directory.GetFiles(packDirectory, "*.dll"))
            {
                string simpleName = Path.GetFileNameWithoutExtension(dllPath);
                // Skipped so pack code binds through the resolver to the host's single copy rather
                // than to a copy shipped in the pack.
                if (Array.IndexOf(Net48HostSupportAssemblies, simpleName) >= 0)
                {
                    continue;
                }

                Assembly assembly = LoadAssemblyBytes(packDirectory, Path.GetFileName(dllPath));
                string name = assembly.GetName().Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new CommandPackLoadException("Pack assembly has no simple name: '" + dllPath + "'.");
                }

                // Two files whose assemblies carry the same name, ignoring case, abort the load,
                // since the resolver would have no way to choose between them.
                if (assemblies.ContainsKey(name))
                {
                    throw new CommandPackLoadException(
                        "Pack contains duplicate assembly name '" + name + "'.");
                }

                assemblies.Add(name, assembly);
            }

            DiagnosticLogger.Log(
                "CommandPackLoader.LoadPackAssemblies(net48): loaded=" +
                string.Join(", ", assemblies.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)) + ".");

            return assemblies;
        }

        private static Assembly RequirePackAssembly(
            IReadOnlyDictionary<string, Assembly> assemblies,
            string assemblyFileName)
        {
            // The command assembly is named by file, but the dictionary is keyed by each
            // assembly's own simple name. For example "Galvoto.Commands.dll" is found only if
            // that file's assembly is named "Galvoto.Commands".
            string simpleName = Path.GetFileNameWithoutExtension(assemblyFileName);
            if (!assemblies.TryGetValue(simpleName, out Assembly assembly))
            {
                throw new CommandPackLoadException(
                    "Required Pack assembly '" + assemblyFileName +
                    "' was not loaded from the Pack directory.");
            }

            return assembly;
        }

        private static void LoadNet48HostSupportAssemblies()
        {
            // The host directory is taken from the file location of the assembly containing this
            // loader.
            string hostDirectory = Path.GetDirectoryName(typeof(CommandPackLoader).Assembly.Location);
            if (string.IsNullOrWhiteSpace(hostDirectory))
            {
                throw new CommandPackLoadException("Cannot resolve the Host directory for net48 support dependencies.");
            }

            foreach (string simpleName in Net48HostSupportAssemblies)
            {
                // Skipped when an assembly with that simple name is already in the AppDomain,
                // whichever path it was loaded from.
                if (FindLoadedAssembly(simpleName) != null)
                {
                    continue;
                }

                string assemblyPath = Path.Combine(hostDirectory, simpleName + ".dll");
                if (!File.Exists(assemblyPath))
                {
                    throw new CommandPackLoadException(
                        "Required net48 Host support dependency '" + simpleName +
                        ".dll' was not found beside the Host at '" + assemblyPath + "'.");
                }

                // The returned assembly is not kept; later lookups find it by name among the
                // AppDomain's assemblies.
                Assembly.LoadFrom(assemblyPath);
            }
        }

        /// <summary>
        /// Returns the first AppDomain assembly whose simple name matches, ignoring case, or null
        /// if none matches.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(
                    assembly.GetName().Name,
                    simpleName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// One load's set of pack assemblies. Ownership is by object reference, so two loads of the
        /// same pack version form separate generations with separate copies.
        /// </summary>
        private sealed class Net48PackGeneration
        {
            /// <summary>
            /// Shared by all generations in the process and advanced with Interlocked, so labels
            /// stay distinct across loaders and threads.
            /// </summary>
            private static int _nextSequence;
            private readonly Dictionary<string, Assembly> _assemblies;

            public Net48PackGeneration(
                string version,
                IReadOnlyDictionary<string, Assembly> assemblies)
            {
                Version = version;
                // Example: if the first two generations in the process are both version 1.2.0,
                // they get the labels "1.2.0#1" and "1.2.0#2".
                Label = version + "#" + Interlocked.Increment(ref _nextSequence).ToString();
                // Copied into a private dictionary, so later changes to the caller's dictionary do
                // not change what the generation owns.
                _assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, Assembly> entry in assemblies)
                {
                    _assemblies.Add(entry.Key, entry.Value);
                }
            }

            public string Version { get; }

            public string Label { get; }

            /// <summary>
            /// Linear reference comparison over the owned assemblies; a same-named copy from
            /// another load does not count as owned.
            /// </summary>
            public bool Owns(Assembly assembly)
            {
                foreach (Assembly ownedAssembly in _assemblies.Values)
                {
                    if (ReferenceEquals(ownedAssembly, assembly))
                    {
                        return true;
                    }
                }

                return false;
            }

            public Assembly Find(string simpleName)
            {
                // Lookup ignores case and returns null for names this generation does not hold.
                return _assemblies.TryGetValue(simpleName, out Assembly assembly)
                    ? assembly
                    : null;
            }
        }

        /// <summary>
        /// AssemblyResolve handler that routes each dependency request according to the generation
        /// owning the requesting assembly. _gate guards the generation list for Add, Remove,
        /// diagnostics and Resolve.
        /// </summary>
        private sealed class Net48PackAssemblyResolver
        {
            private readonly HashSet<string> _hostSupportAssemblyNames;
            private readonly object _gate = new object();
            private readonly List<Net48PackGeneration> _generations = new List<Net48PackGeneration>();

            public Net48PackAssemblyResolver(IEnumerable<string> hostSupportAssemblyNames)
            {
                _hostSupportAssemblyNames = new HashSet<string>(
                    hostSupportAssemblyNames,
                    StringComparer.OrdinalIgnoreCase);
                // Subscribed once per resolver, which means once per CommandPackLoader instance.
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            }

            public void Add(Net48PackGeneration generation)
            {
                lock (_gate)
                {
                    _generations.Add(generation);
                }
            }

            public void Remove(Net48PackGeneration generation)
            {
                // Removes that exact instance; a generation that is not in the list is ignored.
                lock (_gate)
                {
                    _generations.Remove(generation);
                }
            }

            public void LogLoadedCopies(
                IEnumerable<string> simpleNames,
                string missingTypeName)
            {
                // Names are compared ignoring case. Each matching AppDomain assembly is logged
                // with its owning generation's label or "none", and, when a missing type name is
                // given, with whether that copy defines the type.
                var names = new HashSet<string>(simpleNames, StringComparer.OrdinalIgnoreCase);
                lock (_gate)
                {
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (!names.Contains(assembly.GetName().Name))
                        {
                            continue;
                        }

                        Net48PackGeneration owner = FindGeneration(assembly);
                        string message =
                            "CommandPackLoader.Load(net48): loaded-copy " +
                            DescribeAssembly(assembly) +
                            ", owner=" + (owner == null ? "none" : owner.Label);
                        if (missingTypeName != null)
                        {
                            message += ", has " + missingTypeName + "=" +
                                (assembly.GetType(missingTypeName, throwOnError: false) != null);
                        }

                        DiagnosticLogger.Log(message + ".");
                    }
                }
            }

            private Assembly Resolve(object sender, ResolveEventArgs args)
            {
                // Only the simple name is used; version, culture and public key in the requested
                // name are ignored. For example, "Galvoto.Client, Culture=neutral" becomes
                // "Galvoto.Client".
                string requestedName = new AssemblyName(args.Name).Name;
                if (string.IsNullOrWhiteSpace(requestedName))
                {
                    return null;
                }

                lock (_gate)
                {
                    // Requests are routed only when the requesting assembly belongs to a
                    // registered generation; every other request is left to other handlers and
                    // normal binding.
                    Net48PackGeneration requestingGeneration = FindGeneration(args.RequestingAssembly);
                    if (requestingGeneration != null)
                    {
                        // A dependency of a pack assembly is looked up first in the same
                        // generation, so each load sees only its own copies.
                        Assembly packAssembly = requestingGeneration.Find(requestedName);
                        if (packAssembly != null)
                        {
                            DiagnosticLogger.Log(
                                "CommandPackLoader.Resolve(net48): generation=" +
                                requestingGeneration.Label +
                                ", requested=" + args.Name +
                                ", requester=" + args.RequestingAssembly.GetName().Name +
                                ", returned=" + DescribeAssembly(packAssembly) + ".");
                            return packAssembly;
                        }

                        // Host support assemblies resolve to the single copy already in the
                        // AppDomain, so pack and host share types such as IGalvotoHostServices. A
                        // second copy would make those types distinct and break the Build
                        // signature match.
                        if (_hostSupportAssemblyNames.Contains(requestedName))
                        {
                            Assembly hostAssembly = FindLoadedAssembly(requestedName);
                            if (hostAssembly == null)
                            {
                                // Throwing fails this request with an exception, instead of
                                // returning null and letting handlers or probing supply a
                                // different copy.
                                throw new FileLoadException(
                                    "Required Host support dependency '" + requestedName +
                                    "' was not loaded for Pack generation " +
                                    requestingGeneration.Version + ".");
                            }

                            return hostAssembly;
                        }

                        // Any other name requested from pack code fails the same way: pack code
                        // may depend only on its own DLLs and on the host support assemblies.
                        throw new FileLoadException(
                            "Pack generation " + requestingGeneration.Version +
                            " requested unsupported dependency '" + requestedName +
                            "' from '" + DescribeAssembly(args.RequestingAssembly) + "'.");
                    }

                    // For requesters outside every generation, a log line is written only when
                    // some generation holds the requested name, which marks a pack assembly asked
                    // for by code with no owning generation; null is returned either way.
                    if (_generations.Any(generation =>
                        generation.Find(requestedName) != null))
                    {
                        DiagnosticLogger.Log(
                            "CommandPackLoader.Resolve(net48): no owning generation, returning null; requested=" +
                            args.Name + ", requester=" + DescribeAssembly(args.RequestingAssembly) + ".");
                    }

                    return null;
                }
            }

            /// <summary>
            /// Called under _gate. Returns the first generation that owns the requester, or null
            /// for a null requester or an unowned one.
            /// </summary>
            private Net48PackGeneration FindGeneration(Assembly requester)
            {
                if (requester == null)
                {
                    return null;
                }

                foreach (Net48PackGeneration generation in _generations)
                {
                    if (generation.Owns(requester))
                    {
                        return generation;
                    }
                }

                return null;
            }

            private static Assembly FindLoadedAssembly(string simpleName)
            {
                // Returns the first AppDomain assembly whose simple name matches, ignoring case,
                // or null; Resolve calls this while holding _gate.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(
                        assembly.GetName().Name,
                        simpleName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return assembly;
                    }
                }

                return null;
            }
        }
    }
}
