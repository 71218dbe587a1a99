using System.IO;
using System.Text;

namespace App.Composition
{
    /// <summary>File helpers for the App's own settings files.</summary>
    public static class StorageHelpers
    {
        /// <summary>
        /// Writes the text (UTF-8, no byte order mark) to a temporary file beside the target and then
        /// moves it over the target, so a failed write leaves the old file whole. The folder is
        /// created when missing.
        /// </summary>
        public static void WriteFileAtomically(string path, string contents)
        {
            string fullPath = Path.GetFullPath(path);
            string? directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string tempPath = fullPath + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tempPath, contents, new UTF8Encoding(false));
                File.Move(tempPath, fullPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }
}
