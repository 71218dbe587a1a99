using Microsoft.Data.Sqlite;

namespace App;

/// <summary>
/// Opening dictionary databases, plain or keyed.
/// </summary>
public static class SqliteHelper
{
    private static ReadOnlySpan<byte> SqliteMagic => "SQLite format 3\0"u8;

    /// <summary>
    /// True when the file starts with the plain SQLite header. Missing, short or unreadable files
    /// give false; a keyed (SQLCipher) database gives false too, because its first page is
    /// encrypted.
    /// </summary>
    public static bool IsSqliteFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            Span<byte> header = stackalloc byte[16];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return stream.Read(header) == 16 && header.SequenceEqual(SqliteMagic);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a connection. An empty key opens a plain database. A key is applied as a raw
    /// SQLCipher key; when the SQLite library in use has no cipher support, the connection is
    /// closed and NotSupportedException is thrown rather than silently writing or reading an
    /// unencrypted file.
    /// </summary>
    public static SqliteConnection OpenConnection(string path, SqliteOpenMode mode, ReadOnlySpan<byte> key)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            if (!key.IsEmpty)
            {
                using (var cipherProbe = connection.CreateCommand())
                {
                    cipherProbe.CommandText = "PRAGMA cipher_version;";
                    if (cipherProbe.ExecuteScalar() is not string version || version.Length == 0)
                    {
                        throw new NotSupportedException("Keyed dictionary databases need an SQLite library with cipher support, which this build does not include.");
                    }
                }

                using var keyCommand = connection.CreateCommand();
                // PRAGMA takes no parameters; the value is hex digits only.
                keyCommand.CommandText = $"PRAGMA key = \"x'{Convert.ToHexString(key)}'\";";
                keyCommand.ExecuteNonQuery();
            }

            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
}
