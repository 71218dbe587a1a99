/*
 * Keeps a string-to-string map in a single JSON file, encrypting each value with Windows DPAPI for
 * the current user and storing it as Base64. Every operation takes the same semaphore, reloads the
 * whole file, works on the dictionary in memory and, for writes, rewrites the whole file, so there
 * is no cache that could go stale. The translation-client interface members pass straight through
 * to the set, get and remove methods.
 */
namespace App.Composition {
public sealed class JsonFileStore : global::DictionaryCatalog.ITranslationClient {
    private readonly string filePath;
    /// <summary>
    /// One permit serialises each load-modify-save cycle on this instance, so two concurrent
    /// SetAsync calls cannot overwrite each other's change.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim gate=new System.Threading.SemaphoreSlim(1, 1);
    /// <summary>
    /// A null, empty or whitespace path selects the default location under the user's local
    /// application data folder.
    /// </summary>
    public JsonFileStore(string path=null) {
        if (!string.IsNullOrWhiteSpace(path)) {
            filePath=path;
        }
        else {
            // The folder and file names come from EmbeddedResourceStore.Lookup; the folder is
            // created up front so the first save has somewhere to write.
            string directory=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743));
            System.IO.Directory.CreateDirectory(directory);
            filePath=System.IO.Path.Combine(directory, EmbeddedResourceStore.Lookup(896, 28141, 18, -874480511));
        }
    }
    public async System.Threading.Tasks.Task SetAsync(string key, string value, System.Threading.CancellationToken cancellationToken=default) {
        // The wait sits before the try, so a cancelled wait never reaches the finally and never
        // releases a permit it did not take.
        await gate.WaitAsync(cancellationToken);
        try {
            System.Collections.Generic.Dictionary<string, string> entries=await LoadAllAsync(cancellationToken);
            // With CurrentUser scope and no extra entropy, only the same Windows user can decrypt
            // the stored value.
            byte[] protectedBytes=System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            entries[key]=System.Convert.ToBase64String(protectedBytes);
            await SaveAllAsync(entries, cancellationToken);
        }
        finally {
            gate.Release();
        }
    }
    public async System.Threading.Tasks.Task<string> GetAsync(string key, System.Threading.CancellationToken cancellationToken=default) {
        await gate.WaitAsync(cancellationToken);
        try {
            System.Collections.Generic.Dictionary<string, string> entries=await LoadAllAsync(cancellationToken);
            if (!entries.TryGetValue(key, out string stored)) {
                return null;
            }
            // For example, a file copied from another user's profile fails to decrypt here.
            byte[] plainBytes=System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(stored), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(plainBytes);
        }
        catch (System.Security.Cryptography.CryptographicException) {
            // A value that cannot be decrypted is reported the same way as a missing key, by
            // returning null.
            return null;
        }
        finally {
            gate.Release();
        }
    }
    public async System.Threading.Tasks.Task RemoveAsync(string key, System.Threading.CancellationToken cancellationToken=default) {
        await gate.WaitAsync(cancellationToken);
        try {
            System.Collections.Generic.Dictionary<string, string> entries=await LoadAllAsync(cancellationToken);
            // The file is rewritten only when the key existed, so removing an absent key never
            // creates or touches the file.
            if (entries.Remove(key)) {
                await SaveAllAsync(entries, cancellationToken);
            }
        }
        finally {
            gate.Release();
        }
    }
    /// <summary>
    /// Convert stores, Translate reads and Prepare deletes, each under the same lock as the public
    /// methods.
    /// </summary>
    System.Threading.Tasks.Task global::DictionaryCatalog.ITranslationClient.Convert(string source, string target, System.Threading.CancellationToken cancellationToken) => SetAsync(source, target, cancellationToken);
    System.Threading.Tasks.Task<string> global::DictionaryCatalog.ITranslationClient.Translate(string text, System.Threading.CancellationToken cancellationToken) => GetAsync(text, cancellationToken);
    System.Threading.Tasks.Task global::DictionaryCatalog.ITranslationClient.Prepare(string text, System.Threading.CancellationToken cancellationToken) => RemoveAsync(text, cancellationToken);
    private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> LoadAllAsync(System.Threading.CancellationToken cancellationToken) {
        // A missing file is treated as an empty store rather than an error.
        if (!System.IO.File.Exists(filePath)) {
            return new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        }
        string json=await System.IO.File.ReadAllTextAsync(filePath, cancellationToken);
        // A file that contains the JSON literal null also yields an empty dictionary.
        return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(json, (System.Text.Json.JsonSerializerOptions)null) ?? new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
    }
    private async System.Threading.Tasks.Task SaveAllAsync(System.Collections.Generic.Dictionary<string, string> entries, System.Threading.CancellationToken cancellationToken) {
        string directory=System.IO.Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, and then the file is written relative to the
        // working directory.
        if (!string.IsNullOrEmpty(directory)) {
            System.IO.Directory.CreateDirectory(directory);
        }
        string json=System.Text.Json.JsonSerializer.Serialize<System.Collections.Generic.Dictionary<string, string>>(entries, new System.Text.Json.JsonSerializerOptions {
WriteIndented=true}
);
        // The entire map is rewritten on each save, indented for readability.
        await System.IO.File.WriteAllTextAsync(filePath, json, cancellationToken);
    }
}
}
