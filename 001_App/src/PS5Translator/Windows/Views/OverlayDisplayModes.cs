/*
 * Two overlay enums: display size, Compact by default, and text style, Plain by default as value
 * 0.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PS5Translator.Core.LanServer;
using WpfApp = System.Windows.Application;

namespace PS5Translator.Windows.Views;

public enum OverlayDisplayMode
{
    Compact,
    Expanded,
}

public enum OverlayVisualStyle
{
    Plain,
    Outlined,
    Shadowed,
    Glass,
    Solid,
    Rounded,
}
