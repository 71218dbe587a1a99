using System.Reflection;
using System.Runtime.InteropServices;

namespace App;

/// <summary>
/// One DllImport resolver for this assembly that several wrappers can join. The runtime accepts a
/// single resolver per assembly, so the first registration installs a dispatcher and every
/// registered resolver is asked in order until one returns a handle.
/// </summary>
public static class NativeLibraryResolver
{
    private static readonly object Sync = new();
    private static readonly List<DllImportResolver> Resolvers = new();
    private static bool installed;

    public static void RegisterResolver(DllImportResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        lock (Sync)
        {
            if (!Resolvers.Contains(resolver))
            {
                Resolvers.Add(resolver);
            }
            if (!installed)
            {
                NativeLibrary.SetDllImportResolver(typeof(NativeLibraryResolver).Assembly, Dispatch);
                installed = true;
            }
        }
    }

    private static nint Dispatch(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        DllImportResolver[] snapshot;
        lock (Sync)
        {
            snapshot = Resolvers.ToArray();
        }
        foreach (var resolver in snapshot)
        {
            var handle = resolver(libraryName, assembly, searchPath);
            if (handle != IntPtr.Zero)
            {
                return handle;
            }
        }
        // Zero lets the runtime fall back to its default probing.
        return IntPtr.Zero;
    }
}
