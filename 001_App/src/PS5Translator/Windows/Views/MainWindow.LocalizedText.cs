using System.Globalization;

namespace PS5Translator.Windows.Views;

public partial class MainWindow
{
    /// <summary>
    /// Picks the Vietnamese or the English text of a message by the UI culture: Vietnamese when
    /// the UI language is Vietnamese, English otherwise.
    /// </summary>
    private static string LocalizedText(string vietnamese, string english)
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "vi" ? vietnamese : english;
}
