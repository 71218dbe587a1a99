/*
 * Keeps the app's theme state in static fields and applies it to the running WPF application. The
 * public setters record a mode and a normalized visual theme id, then call ApplyCore. ApplyCore
 * loads a theme pack for any non-default id, or else picks a built-in XAML dictionary. It then
 * replaces the first merged dictionary of the application resources, pushes a dark flag to every
 * open window through DWM, and raises ThemeChanged. BuildResourceDictionary copies a base
 * dictionary and overlays resources parsed from the pack's JSON manifest. GetBadgeColors reads the
 * active pack's summary when a pack is loaded, and fixed per-mode colors otherwise.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using App.LiveSession;
using PS5Translator.Core.Themes;
using PS5Translator.Windows.Services;

namespace App.Composition
{
    public static class ThemeManager
    {
        /// <summary>
        /// One shared catalog, built over this assembly, serves every pack load in ApplyCore and is
        /// exposed through Catalog.
        /// </summary>
        private static readonly ThemePackCatalog _catalog = new(typeof(ThemeManager).Assembly, null);
        private static AppThemeMode _currentTheme = AppThemeMode.Light;
        /// <summary>
        /// Starts at the default id, so the app begins with IsCustomTheme false and no pack loaded.
        /// </summary>
        private static string _currentVisualThemeId = DefaultThemeId;
        private static LoadedThemePack? _activePack;
        /// <summary>
        /// Raised only at the end of ApplyCore, after the dictionary swap and the window updates,
        /// so handlers already see the new resources; it is not raised when Application.Current is
        /// null.
        /// </summary>
        public static event Action? ThemeChanged;
        /// <summary>
        /// Looked up on every access; every default-id comparison and fallback in this class goes
        /// through this property.
        /// </summary>
        private static string DefaultThemeId => EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
        public static ThemePackCatalog Catalog => _catalog;
        public static AppThemeMode CurrentTheme
        {
            get => _currentTheme;
            private set => _currentTheme = value;
        }
        public static string CurrentVisualThemeId
        {
            get => _currentVisualThemeId;
            private set => _currentVisualThemeId = value;
        }
        public static LoadedThemePack? ActivePack
        {
            get => _activePack;
            private set => _activePack = value;
        }
        public static ThemePackSummary? ActiveSummary => ActivePack?.Summary;
        /// <summary>
        /// False whenever a custom theme is active; otherwise it is true exactly when CurrentTheme
        /// equals AppThemeMode.Dark. GetBadgeColors and UsesLightSurface both read it.
        /// </summary>
        public static bool IsLight => !IsCustomTheme && CurrentTheme == AppThemeMode.Dark;
        /// <summary>
        /// Also true when the loaded pack's summary declares a light surface; ApplyCore passes the
        /// negation of this value to every window.
        /// </summary>
        public static bool UsesLightSurface => IsLight || (ActiveSummary?.IsLightSurface ?? false);
        /// <summary>
        /// The comparison ignores case, so an id that differs from the default only in letter case
        /// counts as the default theme and loads no pack.
        /// </summary>
        public static bool IsCustomTheme => !string.Equals(CurrentVisualThemeId, DefaultThemeId, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Falls back to a looked-up name when no pack is loaded, which covers both the default
        /// theme and a failed pack load.
        /// </summary>
        public static string ActiveVisualThemeDisplayName => ActiveSummary?.ShortName ?? EmbeddedResourceStore.Lookup(1100, 33402, 13, -1642199113);
        /// <summary>
        /// Changes only the mode. While a custom theme is active the pack decides the surface, so
        /// nothing is reapplied here, and the stored mode takes effect at the next ApplyCore.
        /// </summary>
        public static void SetTheme(AppThemeMode mode)
        {
            CurrentTheme = mode;
            if (!IsCustomTheme)
            {
                ApplyCore();
            }
        }

        /// <summary>
        /// A null, empty or otherwise normalizing-to-empty id resets to the default theme. This
        /// always reapplies, even when the id is unchanged.
        /// </summary>
        public static void SetVisualTheme(string? visualThemeId)
        {
            CurrentVisualThemeId = ThemePackCatalog.NormalizePackId(visualThemeId);
            if (string.IsNullOrEmpty(CurrentVisualThemeId))
            {
                CurrentVisualThemeId = DefaultThemeId;
            }

            ApplyCore();
        }

        /// <summary>
        /// Stores both values before a single ApplyCore, so the dictionary is swapped and
        /// ThemeChanged fires once rather than twice.
        /// </summary>
        public static void SetThemeAndVisualTheme(AppThemeMode mode, string? visualThemeId)
        {
            CurrentTheme = mode;
            CurrentVisualThemeId = ThemePackCatalog.NormalizePackId(visualThemeId);
            if (string.IsNullOrEmpty(CurrentVisualThemeId))
            {
                CurrentVisualThemeId = DefaultThemeId;
            }

            ApplyCore();
        }

        /// <summary>
        /// 归一化 visualThemeId；结果为空时返回默认主题 id。
        /// </summary>
        public static string NormalizeThemeId(string? raw)
        {
            string normalized = ThemePackCatalog.NormalizePackId(raw);
            return string.IsNullOrEmpty(normalized) ? DefaultThemeId : normalized;
        }

        /// <summary>
        /// 返回某主题 id 对应的 badge 文本、背景色与前景色。
        /// 有主题包时取主题包里的 badge 配色，否则按当前明暗模式取内置颜色。
        /// </summary>
        public static (string Label, string BgHex, string FgHex) GetBadgeColors(string normalizedThemeId)
        {
            string systemThemeId = EmbeddedResourceStore.Lookup(1110, 33503, 6, -166378321);
            string aiThemeId = EmbeddedResourceStore.Lookup(1113, 33523, 5, -954393303);
            string tmMarker = EmbeddedResourceStore.Lookup(1118, 33553, 6, -2127764467);
            string systemLabel = EmbeddedResourceStore.Lookup(1101, 33415, 12, -1632649115);
            string aiLabel = EmbeddedResourceStore.Lookup(1115, 33530, 9, -2007673431);
            string tmLabel = EmbeddedResourceStore.Lookup(1104, 33441, 12, -669970709);
            string dictLabel = EmbeddedResourceStore.Lookup(1119, 33559, 12, -1674692203);
            string baseLabel = EmbeddedResourceStore.Lookup(1107, 33467, 22, -283680403);

            // With a pack loaded, the checks run in a fixed order: an exact system id, then an
            // exact AI id, then a "TM" or marker substring, then "DICT". For example, an id
            // containing both "tm" and "dict" gets the TM label.
            ThemePackSummary? summary = ActiveSummary;
            if (summary != null)
            {
                if (normalizedThemeId.Equals(systemThemeId, StringComparison.OrdinalIgnoreCase))
                {
                    return new ValueTuple<string, string, string>(systemLabel, summary.SystemBadge.BgHex, summary.SystemBadge.FgHex);
                }
                if (normalizedThemeId.Equals(aiThemeId, StringComparison.OrdinalIgnoreCase))
                {
                    return new ValueTuple<string, string, string>(aiLabel, summary.AiBadge.BgHex, summary.AiBadge.FgHex);
                }
                if (normalizedThemeId.Contains("TM", StringComparison.OrdinalIgnoreCase) ||
                    normalizedThemeId.Contains(tmMarker, StringComparison.OrdinalIgnoreCase))
                {
                    return new ValueTuple<string, string, string>(tmLabel, summary.TmBadge.BgHex, summary.TmBadge.FgHex);
                }
                if (normalizedThemeId.Contains("DICT", StringComparison.OrdinalIgnoreCase))
                {
                    return new ValueTuple<string, string, string>(dictLabel, summary.DictBadge.BgHex, summary.DictBadge.FgHex);
                }

                // Any id that matches none of the checks takes the base label but reuses the
                // pack's TM badge colors.
                return new ValueTuple<string, string, string>(baseLabel, summary.TmBadge.BgHex, summary.TmBadge.FgHex);
            }

            // Without a pack, the same order of checks applies, and each branch returns one color
            // pair when isLight is false and another when it is true.
            bool isLight = IsLight;
            if (normalizedThemeId.Equals(systemThemeId, StringComparison.OrdinalIgnoreCase))
            {
                if (!isLight) {
                 return new ValueTuple<string, string, string>(systemLabel, EmbeddedResourceStore.Lookup(1102, 33427, 7, -1183239973), EmbeddedResourceStore.Lookup(1103, 33434, 7, -1474637667));
             }

                return new ValueTuple<string, string, string>(systemLabel, EmbeddedResourceStore.Lookup(1111, 33509, 7, -123469965), EmbeddedResourceStore.Lookup(1112, 33516, 7, -830806881));
            }
            if (normalizedThemeId.Equals(aiThemeId, StringComparison.OrdinalIgnoreCase))
            {
                if (!isLight) {
                 return new ValueTuple<string, string, string>(aiLabel, "#0F766E", "#14B8A6");
             }

                return new ValueTuple<string, string, string>(aiLabel, "#CCFBF1", "#2DD4BF");
            }
            if (normalizedThemeId.Contains("TM", StringComparison.OrdinalIgnoreCase) ||
                normalizedThemeId.Contains(tmMarker, StringComparison.OrdinalIgnoreCase))
            {
                if (!isLight) {
                 return new ValueTuple<string, string, string>(tmLabel, "#B45309", "#FBBF24");
             }

                return new ValueTuple<string, string, string>(tmLabel, "#FEF3C7", "#F59E0B");
            }
            if (normalizedThemeId.Contains("DICT", StringComparison.OrdinalIgnoreCase))
            {
                if (!isLight) {
                 return new ValueTuple<string, string, string>(dictLabel, "#15803D", "#22C55E");
             }

                return new ValueTuple<string, string, string>(dictLabel, "#DCFCE7", "#16A34A");
            }
            if (!isLight) {
                 return new ValueTuple<string, string, string>(baseLabel, "#1E293B", "#64748B");
             }

            return new ValueTuple<string, string, string>(baseLabel, "#E2E8F0", "#94A3B8");
        }

        /// <summary>
        /// Returns null for null input, for input of 16 bytes or fewer, and for any decode
        /// exception. maxWidth is capped at 2560, so 4000 decodes at 2560, while null, zero or a
        /// negative value decodes at full size.
        /// </summary>
        public static BitmapImage? LoadBitmapFromBytes(byte[]? data, int? maxWidth = null)
        {
            if (data == null || data.Length <= 16)
            {
                return null;
            }

            try
            {
                using MemoryStream stream = new MemoryStream(data, writable: false);
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit; without it the bitmap would read
                // from the stream after the using block has disposed it.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                if (maxWidth.HasValue && maxWidth.Value > 0)
                {
                    // Only the width is set, so WPF scales the decoded height to keep the aspect
                    // ratio.
                    bitmap.DecodePixelWidth = Math.Min(maxWidth.Value, 2560);
                }

                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only, so it can be shared by the frozen brushes
                // built from it.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works out the effective theme, installs its resources and notifies windows and
        /// listeners. Both setters and the mode changer end here.
        /// </summary>
        private static void ApplyCore()
        {
            LoadedThemePack? loaded = null;
            if (IsCustomTheme)
            {
                try
                {
                    // An exception from LoadPack is handled the same way as a null result.
                    loaded = Catalog.LoadPack(CurrentVisualThemeId);
                }
                catch
                {
                    loaded = null;
                }

                if (loaded == null)
                {
                    // A failed custom load reverts the id to the default. IsCustomTheme becomes
                    // false, so the fallback dictionary and UsesLightSurface both follow
                    // CurrentTheme.
                    CurrentVisualThemeId = DefaultThemeId;
                }
            }
            else
            {
                Catalog.LoadPack(DefaultThemeId);
            }

            // ActivePack is null for the default theme and after a failed load, which sends
            // GetBadgeColors and ActiveVisualThemeDisplayName to their built-in branches.
            ActivePack = loaded;

            // Without an Application, the state above is still updated, but no resources are
            // applied and ThemeChanged is not raised.
            Application? app = Application.Current;
            if (app == null)
            {
                return;
            }

            // With no pack, the path is picked by CurrentTheme: AppThemeMode.Dark selects the
            // ThemeLight.xaml path, and any other mode selects ThemeDark.xaml.
            ResourceDictionary target = loaded == null
                ? new ResourceDictionary { Source = new Uri(CurrentTheme == AppThemeMode.Dark
                    ? "pack://application:,,,/Styles/ThemeLight.xaml"
                    : "pack://application:,,,/Styles/ThemeDark.xaml", UriKind.Absolute) }
                : BuildResourceDictionary(loaded);

            // Slot 0 of the merged dictionaries is treated as the theme slot and replaced in
            // place, so dictionaries at later indices survive. An empty collection simply gets the
            // theme added.
            Collection<ResourceDictionary> dictionaries = app.Resources.MergedDictionaries;
            if (dictionaries.Count > 0)
            {
                dictionaries[0] = target;
            }
            else
            {
                dictionaries.Add(target);
            }

            // Computed after ActivePack and the id are updated, so the summary checked belongs to
            // the pack just applied.
            bool dark = !UsesLightSurface;
            foreach (Window window in app.Windows)
            {
                SetWindowDarkMode(window, dark);
            }

            ThemeChanged?.Invoke();
        }

        /// <summary>
        /// The base dictionary is chosen by the pack summary's IsLightSurface, not by CurrentTheme.
        /// Base entries are copied into a fresh dictionary, so manifest overrides never touch the
        /// loaded base, and a manifest key equal to a base key replaces the base value.
        /// JsonDocument.Parse throws on malformed JSON, and neither this method nor ApplyCore
        /// catches it.
        /// </summary>
        public static ResourceDictionary BuildResourceDictionary(LoadedThemePack pack)
        {
            bool isLight = pack.Summary.IsLightSurface;
            string baseModeDict = isLight
                ? "pack://application:,,,/Styles/ThemeLight.xaml"
                : "pack://application:,,,/Styles/ThemeDark.xaml";

            ResourceDictionary baseDict = new ResourceDictionary
            {
                Source = new Uri(baseModeDict, UriKind.Absolute)
            };

            ResourceDictionary renderDict = new ResourceDictionary();
            foreach (object? key in baseDict.Keys)
            {
                renderDict[key] = baseDict[key];
            }

            using JsonDocument document = JsonDocument.Parse(pack.RawManifestJson);
            JsonElement root = document.RootElement;
            // Only an object-valued property under the looked-up name is read. Entries that
            // ParseResource rejects are skipped, so those keys keep their base values.
            if (root.TryGetProperty(EmbeddedResourceStore.Lookup(1131, 33645, 12, -1171180265), out JsonElement resources) && resources.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in resources.EnumerateObject())
                {
                    object? resource = ParseResource(property.Name, property.Value, pack);
                    if (resource != null)
                    {
                        renderDict[property.Name] = resource;
                    }
                }
            }

            return renderDict;
        }

        /// <summary>
        /// A string value becomes a Color when the key ends with "Color" (ordinal, case-sensitive)
        /// and a frozen SolidColorBrush otherwise. For example, "AccentColor": "#FF0000" yields a
        /// Color, while "AccentBrush": "#FF0000" yields a brush. An object value is dispatched on
        /// its "type" field, and every other kind yields null.
        /// </summary>
        private static object? ParseResource(string key, JsonElement value, LoadedThemePack pack)
        {
            if (value.ValueKind == JsonValueKind.String)
            {
                if (TryParseColor(value.GetString() ?? string.Empty, out Color c))
                {
                    if (key.EndsWith("Color", StringComparison.Ordinal))
                    {
                        return c;
                    }

                    SolidColorBrush colorBrush = new SolidColorBrush(c);
                    colorBrush.Freeze();
                    return colorBrush;
                }
                return null;
            }

            if (value.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A missing or non-string "type" becomes empty, matches no branch, and falls through
            // to the final null.
            string type = value.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? string.Empty : string.Empty;

            // The "color" type returns a bare Color whatever the key's suffix is.
            if (type == "color")
            {
                string colorText = value.TryGetProperty("value", out JsonElement colorVal) && colorVal.ValueKind == JsonValueKind.String ? colorVal.GetString() ?? string.Empty : string.Empty;
                if (TryParseColor(colorText, out Color color))
                {
                    return color;
                }
                return null;
            }

            if (type == EmbeddedResourceStore.Lookup(1135, 33671, 14, -1771653371))
            {
                // Points are read as "x,y" strings. The defaults run the gradient diagonally from
                // (0,0) to (1,1), in the brush's default coordinates relative to the bounding box.
                Point start = ReadPointValue(value, "start", new Point(0, 0));
                Point end = ReadPointValue(value, "end", new Point(1, 1));
                LinearGradientBrush gradient = new LinearGradientBrush
                {
                    StartPoint = start,
                    EndPoint = end
                };
                if (value.TryGetProperty("stops", out JsonElement stops) && stops.ValueKind == JsonValueKind.Array)
                {
                    JsonElement.ArrayEnumerator enumerator = stops.EnumerateArray();
                    using (enumerator)
                    {
                        while (enumerator.MoveNext())
                        {
                            JsonElement stop = enumerator.Current;
                            // Each stop must be an array like ["#FF0000", 0.5]. Non-arrays, arrays
                            // with fewer than two items and unparseable colors are skipped, and a
                            // non-numeric offset becomes 0.
                            if (stop.ValueKind != JsonValueKind.Array)
                            {
                                continue;
                            }
                            if (stop.GetArrayLength() < 2)
                            {
                                continue;
                            }

                            JsonElement hexElement = stop[0];
                            string hex = hexElement.ValueKind == JsonValueKind.String ? hexElement.GetString() ?? string.Empty : string.Empty;
                            JsonElement offsetElement = stop[1];
                            double offset = offsetElement.TryGetDouble(out double parsedOffset) ? parsedOffset : 0;
                            if (TryParseColor(hex, out Color stopColor))
                            {
                                gradient.GradientStops.Add(new GradientStop(stopColor, offset));
                            }
                        }
                    }
                }
                // The gradient is returned even when no valid stops were added.
                gradient.Freeze();
                return gradient;
            }

            if (type == EmbeddedResourceStore.Lookup(1136, 33685, 9, -2011449351))
            {
                string defaultBgHex = EmbeddedResourceStore.Lookup(1145, 33742, 7, -1659274305);
                string bgHex = value.TryGetProperty(EmbeddedResourceStore.Lookup(1144, 33740, 2, -1604593843), out JsonElement bg) && bg.ValueKind == JsonValueKind.String ? bg.GetString() ?? defaultBgHex : defaultBgHex;
                string fgHex = value.TryGetProperty(EmbeddedResourceStore.Lookup(1146, 33749, 4, -1916933965), out JsonElement fg) && fg.ValueKind == JsonValueKind.String ? fg.GetString() ?? "#FF0F172A" : "#FF0F172A";
                // The stroke thickness defaults to 0.7. The tile size defaults to 28 and is
                // clamped to 8 through 128, so 200 becomes 128 and 4 becomes 8.
                double strokeThickness = value.TryGetProperty(EmbeddedResourceStore.Lookup(1148, 33762, 9, -1637280377), out JsonElement st) && st.TryGetDouble(out double stv) ? stv : 0.7;
                double tileSize = value.TryGetProperty(EmbeddedResourceStore.Lookup(1149, 33771, 4, -410956587), out JsonElement ts) && ts.TryGetDouble(out double tsv) ? Math.Clamp(tsv, 8, 128) : 28;

                // The results are ignored: a hex that fails to parse leaves the Transparent color
                // that TryParseColor assigns first.
                TryParseColor(bgHex, out Color patternBg);
                TryParseColor(fgHex, out Color patternFg);

                SolidColorBrush patternBgBrush = new SolidColorBrush(patternBg);
                patternBgBrush.Freeze();
                SolidColorBrush patternStrokeBrush = new SolidColorBrush(patternFg);
                patternStrokeBrush.Freeze();
                Pen patternPen = new Pen(patternStrokeBrush, strokeThickness);
                patternPen.Freeze();

                RectangleGeometry patternBgGeo = new RectangleGeometry(new Rect(0, 0, tileSize, tileSize));
                patternBgGeo.Freeze();
                GeometryDrawing patternBgDrawing = new GeometryDrawing(patternBgBrush, null, patternBgGeo);
                patternBgDrawing.Freeze();

                GeometryGroup patternDetailGeo = new GeometryGroup();
                // Two lines, along the tile's top edge and its left edge. Tiled, they draw a
                // square grid with a pitch of tileSize.
                patternDetailGeo.Children.Add(new LineGeometry(new Point(0, 0), new Point(tileSize, 0)));
                patternDetailGeo.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, tileSize)));
                patternDetailGeo.Freeze();

                GeometryDrawing patternDetailDrawing = new GeometryDrawing(null, patternPen, patternDetailGeo);
                patternDetailDrawing.Freeze();

                DrawingGroup patternGroup = new DrawingGroup();
                patternGroup.Children.Add(patternBgDrawing);
                patternGroup.Children.Add(patternDetailDrawing);
                patternGroup.Freeze();

                // The absolute viewport keeps each tile at tileSize device-independent units,
                // whatever the size of the area being filled.
                DrawingBrush patternBrush = new DrawingBrush(patternGroup)
                {
                    TileMode = TileMode.Tile,
                    Viewport = new Rect(0, 0, tileSize, tileSize),
                    ViewportUnits = BrushMappingMode.Absolute
                };
                patternBrush.Freeze();
                return patternBrush;
            }

            if (type == EmbeddedResourceStore.Lookup(1137, 33694, 10, -434556319))
            {
                string assetName = value.TryGetProperty("asset", out JsonElement asset) ? asset.GetString() ?? string.Empty : string.Empty;
                // Asset bytes come from the pack. Missing, too short or undecodable bytes give
                // null, so the key keeps its base value.
                BitmapImage? bitmap = LoadBitmapFromBytes(pack.TryGetAssetBytes(assetName));
                if (bitmap == null)
                {
                    return null;
                }

                string defaultAlignX = EmbeddedResourceStore.Lookup(1154, 33806, 5, -939888887);
                string stretch = value.TryGetProperty("stretch", out JsonElement phStretch) ? phStretch.GetString() ?? "UniformToFill" : "UniformToFill";
                string alignX = value.TryGetProperty(EmbeddedResourceStore.Lookup(1153, 33800, 6, -1290501535), out JsonElement phAlignX) ? phAlignX.GetString() ?? defaultAlignX : defaultAlignX;
                string alignY = value.TryGetProperty(EmbeddedResourceStore.Lookup(1155, 33811, 6, -1730664741), out JsonElement phAlignY) ? phAlignY.GetString() ?? "Center" : "Center";
                // Opacity is clamped to 0 through 1 and defaults to fully opaque.
                double imgOpacity = value.TryGetProperty("opacity", out JsonElement imgOp) && imgOp.TryGetDouble(out double imgOpv)
                    ? Math.Clamp(imgOpv, 0, 1) : 1.0;

                // A failed parse leaves the enum's zero value rather than the fallback text.
                Enum.TryParse(stretch, true, out Stretch ePh);
                Enum.TryParse(alignX, true, out AlignmentX eAx);
                Enum.TryParse(alignY, true, out AlignmentY eAy);

                ImageBrush imgBrush = new ImageBrush(bitmap)
                {
                    Stretch = ePh,
                    AlignmentX = eAx,
                    AlignmentY = eAy,
                    Opacity = imgOpacity
                };
                imgBrush.Freeze();
                return imgBrush;
            }

            if (type == "cornerRadius")
            {
                // The value may hold one number or four, separated by commas or spaces;
                // ParseCornerRadius handles the split.
                string defaultCorner = EmbeddedResourceStore.Lookup(1158, 33830, 1, -352063025);
                string crString = value.TryGetProperty("value", out JsonElement crVal) ? crVal.GetString() ?? defaultCorner : defaultCorner;
                return ParseCornerRadius(crString);
            }

            if (type == "shadow")
            {
                string defaultShadowColor = EmbeddedResourceStore.Lookup(1159, 33831, 7, -1248815923);
                string shColor = value.TryGetProperty("color", out JsonElement shCol) && shCol.ValueKind == JsonValueKind.String ? shCol.GetString() ?? defaultShadowColor : defaultShadowColor;
                // Blur is clamped to 0 through 64 (default 12), depth to 0 through 32 (default 0)
                // and opacity to 0 through 1 (default 0.35).
                double shBlur = value.TryGetProperty("blur", out JsonElement shBlr) && shBlr.TryGetDouble(out double shBlrv) ? Math.Clamp(shBlrv, 0, 64) : 12;
                double shDepth = value.TryGetProperty("depth", out JsonElement shDpt) && shDpt.TryGetDouble(out double shDptv) ? Math.Clamp(shDptv, 0, 32) : 0;
                double shOpacity = value.TryGetProperty("opacity", out JsonElement shOp) && shOp.TryGetDouble(out double shOpv) ? Math.Clamp(shOpv, 0, 1) : 0.35;

                // An unparseable shadow color falls back to black rather than to the Transparent
                // that TryParseColor leaves.
                if (!TryParseColor(shColor, out Color shadowColor))
                {
                    shadowColor = Colors.Black;
                }

                DropShadowEffect shadowEffect = new DropShadowEffect
                {
                    Color = shadowColor,
                    BlurRadius = shBlur,
                    ShadowDepth = shDepth,
                    Opacity = shOpacity
                };
                shadowEffect.Freeze();
                return shadowEffect;
            }

            return null;
        }

        /// <summary>
        /// ColorConverter accepts hex forms and named colors; for example, "#80FF0000" gives red at
        /// roughly half alpha. Blank input and converter exceptions both return false, leaving
        /// color as Transparent.
        /// </summary>
        public static bool TryParseColor(string hex, out Color color)
        {
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(hex))
            {
                return false;
            }

            try
            {
                object? converted = ColorConverter.ConvertFromString(hex.Trim());
                if (converted is Color resultColor)
                {
                    color = resultColor;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Parses "x,y" with the invariant culture, so " 0.5 , 1 " gives (0.5, 1). A string like
        /// "0,5,1" splits into three parts and returns the fallback, as does a missing or
        /// non-string property.
        /// </summary>
        private static Point ReadPointValue(JsonElement element, string propertyName, Point fallback)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement pElement) || pElement.ValueKind != JsonValueKind.String)
            {
                return fallback;
            }

            string[] parts = (pElement.GetString() ?? string.Empty).Split(',');
            if (parts.Length == 2 &&
                double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                return new Point(x, y);
            }

            return fallback;
        }

        /// <summary>
        /// One value gives a uniform radius. Four values map, in order, to top-left, top-right,
        /// bottom-right and bottom-left, so "4 4 0 0" rounds only the top corners. Any other count,
        /// or an unparseable number, gives 6.
        /// </summary>
        private static CornerRadius ParseCornerRadius(string str)
        {
            string[] parts = str.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double single))
            {
                return new CornerRadius(single);
            }
            if (parts.Length == 4 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double c) &&
                double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return new CornerRadius(a, b, c, d);
            }
            return new CornerRadius(6);
        }

        /// <summary>
        /// Does nothing while the window has no native handle yet, so windows created after
        /// ApplyCore are not updated here. The DWM return code and any exception are both ignored.
        /// </summary>
        public static void SetWindowDarkMode(Window window, bool dark)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    // Passes the flag to DWM as a 4-byte int, 1 or 0; the last argument is its
                    // size.
                    int value = dark ? 1 : 0;
                    DwmSetWindowAttribute(hwnd, 20, ref value, 4);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Native DWM entry point. The int is passed by reference, as the API takes a pointer to
        /// the attribute value.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    }
}
