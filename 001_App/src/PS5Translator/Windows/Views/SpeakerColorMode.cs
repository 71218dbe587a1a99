/*
 * Speaker colouring choice; Monochrome is 0, the default.
 */
using WpfApp = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;

namespace PS5Translator.Windows.Views;

public enum SpeakerColorMode
{
    Monochrome,
    ByRole,
    ByLanguage,
}
