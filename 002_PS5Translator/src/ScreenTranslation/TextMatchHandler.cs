/*
 * Delegate that returns whether the input matched and outputs a translation, the matched key and
 * the English match.
 */
namespace ScreenTranslation;

internal delegate bool TextMatchHandler(string input, out string translation, out string matchedKey, out string matchedEn);
