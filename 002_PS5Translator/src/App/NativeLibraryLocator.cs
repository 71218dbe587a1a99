using System.IO;
using System.Runtime.InteropServices;

namespace App;

/// <summary>
/// Finds native library files (and data files that ship beside them) in the places a .NET app
/// deploys them.
/// </summary>
public static class NativeLibraryLocator
{
    /// <summary>
    /// With a directory, only that directory is searched. Without one, the app's base directory,
    /// its runtimes/&lt;rid&gt;/native folder and the host's NATIVE_DLL_SEARCH_DIRECTORIES are
    /// searched in that order. Returns the full path of the first existing file, or null.
    /// </summary>
    public static string? FindNativeLibrary(string fileName, string? directory)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(directory))
        {
            var candidate = Path.Combine(directory, fileName);
            return File.Exists(candidate) ? Path.GetFullPath(candidate) : null;
        }

        var baseDirectory = AppContext.BaseDirectory;
        var directories = new List<string>
        {
            baseDirectory,
            Path.Combine(baseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native"),
        };
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string searchDirectories)
        {
            directories.AddRange(searchDirectories.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        foreach (var searchDirectory in directories)
        {
            var candidate = Path.Combine(searchDirectory, fileName);
            if (File.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }
}
