/*
 * Declares dictionary lookup by query string, with entry and unique-key counts.
 */
using PS5Translator.Core.Dictionary;

namespace DictionaryCatalog;

public interface IDictionaryIndex
{
    int EntryCount { get; }

    int UniqueKeyCount { get; }

    DictionaryLookupResult Lookup(string query);
}
