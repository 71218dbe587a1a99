/*
 * Three scroll modes; Static, value 0, is the default.
 */
namespace PS5Translator.Windows.Views;

public enum SubtitleScrollMode
{
    Static,
    Smooth,
    Paged,
}
