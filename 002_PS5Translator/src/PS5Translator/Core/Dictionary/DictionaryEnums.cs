/*
 * Dictionary enums for file kind, lookup outcome and pack availability; each one defaults to its
 * zero member.
 */
namespace PS5Translator.Core.Dictionary;

public enum DictionaryFileKind
{
    Unknown = 0,
    Primary = 1,
    Secondary = 2,
}

public enum DictionaryLookupStatus
{
    NotFound = 0,
    Found = 1,
    Ambiguous = 2,
}

public enum DictionaryPackAvailabilityStatus
{
    Unavailable = 0,
    Available = 1,
    Downloading = 2,
}
