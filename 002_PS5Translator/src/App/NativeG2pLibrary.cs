/*
 * Wraps a native dictionary library behind a small managed API: the static constructor registers
 * an import resolver, so the first native call loads the library from a path found by
 * FindLibraryPath or by the runtime's default search. Load checks the file, closes any previous
 * dictionary, verifies the library's ABI version and opens the new dictionary from a
 * null-terminated UTF-8 path. One lock guards the handle, path and disposed flag across Load,
 * Unload, Dispose and IsLoaded. Each native call is routed at call time to either a desktop import
 * set or an iOS import set.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using PronounGuides;
using Support;

namespace App;

/// <summary>
/// Wraps the native grapheme-to-phoneme library: locates it per platform and
/// keeps a single pronunciation dictionary open.
/// </summary>
public sealed class NativeG2pLibrary : IDisposable
{
    /// <summary>
    /// Load rejects a library whose reported ABI version differs from this value, before any
    /// dictionary is opened.
    /// </summary>
    private const int SupportedAbiVersion = 1;

    /// <summary>
    /// Guards handle, loadedDictPath and disposed; Load, Unload, Dispose and IsLoaded all take it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Opaque dictionary pointer returned by Open; zero means no dictionary is open, and UnloadCore
    /// resets it to zero after closing.
    /// </summary>
    private nint handle;
    /// <summary>
    /// Set and cleared together with handle, so a non-null value names the dictionary behind a
    /// nonzero handle.
    /// </summary>
    private string? loadedDictPath;
    private bool disposed;

    /// <summary>
    /// Runs once per type, before any instance exists, so the resolver is in place before the first
    /// native call.
    /// </summary>
    static NativeG2pLibrary()
    {
        NativeLibraryResolver.RegisterResolver(ResolveImport);
    }

    /// <summary>Gets whether a dictionary is currently open.</summary>
    public bool IsLoaded
    {
        get
        {
            lock (sync)
            {
                return !disposed && handle != 0;
            }
        }
    }

    /// <summary>Gets the path of the currently opened dictionary.</summary>
    public string? LoadedDictPath => loadedDictPath;

    /// <summary>
    /// Handles only one library name, compared ordinally; returning zero lets the runtime continue
    /// its own probing. On iOS it always declines, because the imports used there bind to
    /// "__Internal".
    /// </summary>
    private static nint ResolveImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (OperatingSystem.IsIOS()
            || !string.Equals(libraryName, HashHelper.LookupString(1277, 38705, 10, -1033095693), StringComparison.Ordinal))
        {
            return IntPtr.Zero;
        }

        var libraryPath = FindLibraryPath();
        // If the located file is missing or fails to load, the code falls through to a default
        // load with the same name and search path.
        if (!string.IsNullOrEmpty(libraryPath) && NativeLibrary.TryLoad(libraryPath, out var explicitHandle))
        {
            return explicitHandle;
        }

        return NativeLibrary.TryLoad(libraryName, assembly, searchPath, out var defaultHandle)
            ? defaultHandle
            : IntPtr.Zero;
    }

    /// <summary>Finds the native library file for the current platform, or null when none is found.</summary>
    public static string? FindLibraryPath()
    {
        // iOS imports bind to "__Internal", so there is no separate file to locate.
        if (OperatingSystem.IsIOS())
        {
            return null;
        }

        // The file name depends only on the OS: one for macOS, one for Windows, and one for every
        // other platform.
        var fileName = OperatingSystem.IsMacOS()
            ? HashHelper.LookupString(1284, 38773, 19, -249623129)
            : OperatingSystem.IsWindows()
                ? HashHelper.LookupString(1283, 38759, 14, -1836593481)
                : HashHelper.LookupString(1282, 38743, 16, -1674892939);

        // The runtime-folder segment depends on architecture only on macOS, where Arm64 and other
        // architectures differ; Windows and other platforms each get a single value.
        var runtimeId = OperatingSystem.IsMacOS()
            ? RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? HashHelper.LookupString(379, 8016, 9, -306397833)
                : HashHelper.LookupString(1286, 38801, 7, -421370375)
            : OperatingSystem.IsWindows()
                ? HashHelper.LookupString(383, 8034, 7, -1292472545)
                : HashHelper.LookupString(1285, 38792, 9, -65939769);

        // The locator is tried first, and any non-empty result it gives wins over the fixed
        // directory list below.
        var located = NativeLibraryLocator.FindNativeLibrary(fileName, null);
        if (!string.IsNullOrEmpty(located))
        {
            return located;
        }

        var baseDirectory = AppContext.BaseDirectory;
        // Candidate folders, in search order: the base directory, a subfolder of it, a nested
        // runtime-specific folder, a path five segments up from the base directory, and the same
        // trailing segments under the current working directory.
        var directories = new[]
        {
            baseDirectory,
            Path.Combine(baseDirectory, HashHelper.LookupString(1278, 38715, 6, -568354399)),
            Path.Combine(
                baseDirectory,
                HashHelper.LookupString(1279, 38721, 8, -435624959),
                runtimeId,
                HashHelper.LookupString(1280, 38729, 6, -2068554351)),
            Path.GetFullPath(Path.Combine(new[]
            {
                baseDirectory,
                HashHelper.LookupString(877, 28537, 2, -1443097131),
                HashHelper.LookupString(877, 28537, 2, -1443097131),
                HashHelper.LookupString(877, 28537, 2, -1443097131),
                HashHelper.LookupString(877, 28537, 2, -1443097131),
                HashHelper.LookupString(877, 28537, 2, -1443097131),
                HashHelper.LookupString(1280, 38729, 6, -2068554351),
                HashHelper.LookupString(179, 4235, 7, -778799595),
                HashHelper.LookupString(1281, 38735, 8, -734217691),
                runtimeId,
            })),
            Path.GetFullPath(Path.Combine(new[]
            {
                Directory.GetCurrentDirectory(),
                HashHelper.LookupString(1280, 38729, 6, -2068554351),
                HashHelper.LookupString(179, 4235, 7, -778799595),
                HashHelper.LookupString(1281, 38735, 8, -734217691),
                runtimeId,
            })),
        };

        // The first folder that contains the file wins, so the order of the array sets the search
        // priority.
        foreach (var directory in directories)
        {
            var candidate = Path.Combine(directory, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Resolves a data file that ships next to the native library.</summary>
    public static string ResolveDataFile(string fileName, string directory)
    {
        // Unlike FindLibraryPath, this passes a directory hint and has no fallback folder list.
        return NativeLibraryLocator.FindNativeLibrary(fileName, directory);
    }

    /// <summary>Opens the given dictionary, replacing any dictionary opened before.</summary>
    public unsafe bool Load(string dictPath, out string? error)
    {
        error = null;
        // This check runs before the lock, so a missing or blank path fails without touching the
        // native library.
        if (string.IsNullOrWhiteSpace(dictPath) || !File.Exists(dictPath))
        {
            error = HashHelper.LookupString(1287, 38808, 21, -4645307);
            return false;
        }

        lock (sync)
        {
            // Once disposed, Load fails every time; nothing resets the flag.
            if (disposed)
            {
                error = HashHelper.LookupString(1288, 38829, 8, -935951891);
                return false;
            }

            // Reopening the same path is a no-op that returns true. The comparison is ordinal, so
            // a different case or a relative form of the same file counts as a new path.
            if (handle != 0 && string.Equals(loadedDictPath, dictPath, StringComparison.Ordinal))
            {
                return true;
            }

            // The old dictionary is closed before the ABI check, so any failed Load leaves no
            // dictionary open.
            UnloadCore();

            try
            {
                // This is the first native call in Load, so a library that cannot be loaded
                // surfaces here as an exception.
                var abiVersion = AbiVersion();
                if (abiVersion != SupportedAbiVersion)
                {
                    // The error is a message prefix followed by the reported version number.
                    error = $"{HashHelper.LookupString(1289, 38837, 32, -1215848177)}{abiVersion}";
                    return false;
                }

                var pathBytes = ToNullTerminatedUtf8(dictPath);
                nint opened;
                // The buffer is pinned only for the duration of the Open call.
                fixed (byte* pathPointer = pathBytes)
                {
                    opened = Open((nint)pathPointer);
                }

                if (opened == 0)
                {
                    // A fixed message is used when the library reports no error text.
                    error = LastError() ?? HashHelper.LookupString(1290, 38869, 26, -2092328515);
                    return false;
                }

                handle = opened;
                loadedDictPath = dictPath;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed library load, becomes a false result with its
                // message; handle stays zero because UnloadCore already ran.
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>Closes the currently opened dictionary, if any.</summary>
    public void Unload()
    {
        lock (sync)
        {
            UnloadCore();
        }
    }

    /// <summary>
    /// Closes the dictionary only when Dispose was never called.
    /// </summary>
    ~NativeG2pLibrary()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // The handle is already closed, so the finalizer is no longer needed.
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        lock (sync)
        {
            // Repeated Dispose calls return here without side effects.
            if (disposed)
            {
                return;
            }

            disposed = true;
            UnloadCore();
        }
    }

    private void UnloadCore()
    {
        if (handle != 0)
        {
            // Exceptions from Close are swallowed so the fields below are still reset and the same
            // handle is never passed to Close again.
            try
            {
                Close(handle);
            }
            catch
            {
            }

            handle = 0;
            loadedDictPath = null;
        }
    }

    /// <summary>
    /// Example: "héllo" encodes to 6 bytes, because é takes two, so the buffer holds 7 bytes and
    /// ends with a terminating zero.
    /// </summary>
    private static byte[] ToNullTerminatedUtf8(string value)
    {
        var length = Encoding.UTF8.GetByteCount(value);
        var buffer = new byte[length + 1];
        Encoding.UTF8.GetBytes(value, 0, value.Length, buffer, 0);
        buffer[length] = 0;
        return buffer;
    }

    private static string? LastError()
    {
        try
        {
            var message = NativeLastError();
            // A zero pointer means no message and yields null; otherwise the bytes are read as
            // UTF-8.
            return message != 0 ? Marshal.PtrToStringUTF8(message) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// These wrappers check the OS on every call, so a single instance works with either import
    /// set.
    /// </summary>
    private static int AbiVersion()
    {
        if (!OperatingSystem.IsIOS())
        {
            return DesktopNativeMethods.sea_g2p_abi_version();
        }

        return IosNativeMethods.sea_g2p_abi_version();
    }

    private static nint NativeLastError()
    {
        if (!OperatingSystem.IsIOS())
        {
            return DesktopNativeMethods.sea_g2p_last_error();
        }

        return IosNativeMethods.sea_g2p_last_error();
    }

    private static nint Open(nint dictPath)
    {
        if (!OperatingSystem.IsIOS())
        {
            return DesktopNativeMethods.sea_g2p_open(dictPath);
        }

        return IosNativeMethods.sea_g2p_open(dictPath);
    }

    private static void Close(nint dictionary)
    {
        if (OperatingSystem.IsIOS())
        {
            IosNativeMethods.sea_g2p_close(dictionary);
            return;
        }

        DesktopNativeMethods.sea_g2p_close(dictionary);
    }

    private static void StringFree(nint value)
    {
        if (OperatingSystem.IsIOS())
        {
            IosNativeMethods.sea_g2p_string_free(value);
            return;
        }

        DesktopNativeMethods.sea_g2p_string_free(value);
    }

    private static nint Phonemize(nint dictionary, nint text, int flags)
    {
        if (!OperatingSystem.IsIOS())
        {
            return DesktopNativeMethods.sea_g2p_phonemize(dictionary, text, flags);
        }

        return IosNativeMethods.sea_g2p_phonemize(dictionary, text, flags);
    }

    /// <summary>
    /// These imports name the library that ResolveImport handles, so they load through the
    /// registered resolver.
    /// </summary>
    private static class DesktopNativeMethods
    {
        [DllImport("sea_g2p_rs", EntryPoint = "sea_g2p_abi_version", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sea_g2p_abi_version();

        [DllImport("sea_g2p_rs", EntryPoint = "sea_g2p_last_error", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sea_g2p_last_error();

        [DllImport("sea_g2p_rs", EntryPoint = "sea_g2p_open", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sea_g2p_open(nint dictPath);

        [DllImport("sea_g2p_rs", EntryPoint = "sea_g2p_close", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void sea_g2p_close(nint dictionary);

        [DllImport("sea_g2p_rs", EntryPoint = "sea_g2p_string_free", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void sea_g2p_string_free(nint value);

        [DllImport("sea_g2p_rs", EntryPoint = "sea_g2p_phonemize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sea_g2p_phonemize(nint dictionary, nint text, int flags);
    }

    /// <summary>
    /// "__Internal" binds to symbols already present in the running process, so no library file is
    /// loaded.
    /// </summary>
    private static class IosNativeMethods
    {
        [DllImport("__Internal", EntryPoint = "sea_g2p_abi_version", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sea_g2p_abi_version();

        [DllImport("__Internal", EntryPoint = "sea_g2p_last_error", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sea_g2p_last_error();

        [DllImport("__Internal", EntryPoint = "sea_g2p_open", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sea_g2p_open(nint dictPath);

        [DllImport("__Internal", EntryPoint = "sea_g2p_close", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void sea_g2p_close(nint dictionary);

        [DllImport("__Internal", EntryPoint = "sea_g2p_string_free", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void sea_g2p_string_free(nint value);

        [DllImport("__Internal", EntryPoint = "sea_g2p_phonemize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sea_g2p_phonemize(nint dictionary, nint text, int flags);
    }
}
