/*
 * Two immutable records carry results: a remote pack's comparison with local state, and a deletion
 * outcome.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace PS5Translator.Core.Dictionary;

/// <summary>
/// LocalEntry and InstalledRecord are nullable, so a comparison may have neither.
/// </summary>
public sealed record RemoteDictionaryPackComparison(
    RemoteDictionaryPack Remote,
    DictionaryPackAvailabilityStatus Status,
    DictionaryCatalogEntry? LocalEntry,
    InstalledDictionaryPackRecord? InstalledRecord);

public sealed record DictionaryDeleteResult(
    bool Success,
    string Message,
    long FreedBytes);
