using System.Reflection;

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// The .NET resolver signature; on .NET Framework under Mono only the handles that
    /// <see cref="NativeLibrary.Load"/> returned can be honoured.
    /// </summary>
    internal delegate nint DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    /// <summary>
    /// The members of .NET's NativeLibrary that Program calls. Mono has no resolver hook, so a
    /// resolved handle becomes a dll map entry that binds the DllImport name to the loaded file.
    /// </summary>
    internal static class NativeLibrary
    {
        private const int RtldNow = 2;
        private static readonly Dictionary<nint, string> LoadedPaths = new();

        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        private static extern nint DlOpen(string fileName, int flags);

        [DllImport("libdl.so.2", EntryPoint = "dlerror")]
        private static extern nint DlError();

        [DllImport("__Internal", EntryPoint = "mono_dllmap_insert")]
        private static extern void MonoDllMapInsert(nint assembly, string dll, string? function, string targetDll, string? targetFunction);

        /// <summary>Loads the file itself; the search path is not needed because the path is full.</summary>
        public static nint Load(string libraryPath, Assembly assembly, DllImportSearchPath? searchPath)
        {
            var handle = DlOpen(libraryPath, RtldNow);
            if (handle == 0) throw new DllNotFoundException(Marshal.PtrToStringAnsi(DlError()));
            LoadedPaths[handle] = libraryPath;
            return handle;
        }

        /// <summary>Asks the resolver once for every library name the assembly imports.</summary>
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver)
        {
            var names = assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(method => method.GetCustomAttributes(typeof(DllImportAttribute), false).OfType<DllImportAttribute>().FirstOrDefault()?.Value)
                .OfType<string>()
                .Distinct();
            foreach (var name in names)
                if (LoadedPaths.TryGetValue(resolver(name, assembly, null), out var path))
                    MonoDllMapInsert(0, name, null, path, null);
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>The value ApplicationConfiguration asks for, numbered as in .NET.</summary>
    internal enum HighDpiMode
    {
        SystemAware = 1
    }

    internal static class ApplicationHighDpiExtensions
    {
        extension(Application)
        {
            /// <summary>Mono's Windows Forms has no DPI-awareness switch, so nothing changes.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}
