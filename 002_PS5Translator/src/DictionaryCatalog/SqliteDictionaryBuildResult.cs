namespace DictionaryCatalog;

/// <summary>
/// What one SqliteDictionaryWriter build produced: the output path, the accepted entries (with
/// duplicates), the distinct keys, and the keys that have more than one distinct translation.
/// </summary>
public readonly record struct SqliteDictionaryBuildResult(
    string OutputPath,
    int EntryCount,
    int UniqueKeyCount,
    int DuplicateKeyCount);
