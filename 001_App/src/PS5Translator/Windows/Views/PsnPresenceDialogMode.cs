/*
 * Three dialog modes, Create, Edit and View, with Create as 0 and therefore the value any unset
 * field of this type holds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;
using WpfPoint = System.Windows.Point;

namespace PS5Translator.Windows.Views;

public enum PsnPresenceDialogMode
{
    Create,
    Edit,
    View,
}
