/*
 * Sorts a captured screen into a scene category using the text and position of its OCR lines. Each
 * of the three entry methods walks the lines once. It turns each text into a key with
 * ScreenTextTranslator.NormalizeKey; HasBookMarkers and ClassifyScene also pass the key through
 * StripButtonSuffix. It then matches the key against LexiconCache word sets and fixed
 * HashHelper.LookupString strings, and counts hits alongside the line's position as a fraction of
 * image width and height. HasBookMarkers and HasMenuLayout each return one yes/no layout test.
 * ClassifyScene runs an ordered chain of rules over its counts and returns a ScreenPageStats. The
 * class keeps no state of its own, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using App;
using App.Media;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation
{
    /// <summary>根据 OCR 行的文字与位置给画面做一级场景分类。</summary>
    internal static class SceneClassifier
    {
        /// <summary>
        /// Each of these properties calls LexiconCache.GetWordSet with its own number on every
        /// access. The sets are matched against keys that are already normalized, so lookups are
        /// exact matches, not substring tests.
        /// </summary>
        private static HashSet<string> StrongGameMenuVocabulary => LexiconCache.GetWordSet(42);
        private static HashSet<string> BookExclusivePrompts => LexiconCache.GetWordSet(45);
        private static HashSet<string> GeneralInspectPrompts => LexiconCache.GetWordSet(46);
        private static HashSet<string> SupportingDocumentPrompts => LexiconCache.GetWordSet(47);
        private static HashSet<string> PhoneFooterCorePrompts => LexiconCache.GetWordSet(48);

        /// <summary>书页提示出现在下方或右侧，或两类翻页提示同时出现时，认为是书籍/资料页。</summary>
        internal static bool HasBookMarkers(IReadOnlyList<OcrLine> lines, int imageWidth, int imageHeight)
        {
            // An empty list or a non-positive size returns false before any division. Later steps
            // divide by imageWidth and imageHeight.
            if (lines.Count == 0 || imageWidth <= 0 || imageHeight <= 0)
            {
                return false;
            }

            int bookPrompts = 0;
            bool hasDocumentHint = false;
            bool hasInspectHint = false;
            for (int i = 0; i < lines.Count; i++)
            {
                OcrLine line = lines[i];
                // Normalizing first and then stripping a trailing button glyph lets a prompt still
                // match its set entry when OCR reads the button icon as one letter after a space.
                string text = StripButtonSuffix(ScreenTextTranslator.NormalizeKey(line.Text));
                if (text.Length == 0)
                {
                    continue;
                }

                // A key can count as a book prompt either by an exact set match or by containing
                // one of the fragments in ContainsBookPromptFragment.
                if (BookExclusivePrompts.Contains(text) || ContainsBookPromptFragment(text))
                {
                    // 书页提示只在画面下部或右侧时计数。
                    PixelRect bounds = line.Bounds;
                    // Worked example for a 1920x1080 image: a line at Y=700 gives 0.648, which
                    // counts; a line at X=1400, Y=100 gives 0.729 horizontally, which also counts.
                    // A prompt in the upper-left area is seen but ignored.
                    if ((double)bounds.Y / imageHeight >= 0.58 || (double)bounds.X / imageWidth >= 0.72)
                    {
                        bookPrompts++;
                    }

                    // A line that matched as a book prompt never goes on to set the document or
                    // inspect hints, even when it was not counted.
                    continue;
                }

                // The document hint and the inspect hint are two separate flags. Only their
                // combination matters, at the final return.
                if (text == HashHelper.LookupString(4087, 101416, 4, -1460325821) ||
                    text == HashHelper.LookupString(4069, 101243, 5, -2135033441) ||
                    text == HashHelper.LookupString(3953, 100601, 4, -497797015))
                {
                    hasDocumentHint = true;
                }

                if (text == HashHelper.LookupString(4088, 101420, 4, -867633881) ||
                    text == HashHelper.LookupString(4089, 101424, 9, -1231401681) ||
                    text == HashHelper.LookupString(4090, 101433, 9, -444696969) ||
                    text == HashHelper.LookupString(4091, 101442, 8, -616213451))
                {
                    hasInspectHint = true;
                }
            }

            // One positioned book prompt is enough on its own. Without one, the method needs both
            // hint kinds somewhere on the page.
            if (bookPrompts > 0)
            {
                return true;
            }

            return hasDocumentHint && hasInspectHint;
        }

        /// <summary>一级分类：统计提示词、菜单词和正文分布后选择场景类别。</summary>
        internal static ScreenPageStats ClassifyScene(
            IReadOnlyList<OcrLine> lines,
            int imageWidth,
            int imageHeight,
            bool allowExtendedCategories,
            bool hasMenuSignal)
        {
            // Fewer than two lines or a bad size falls back to Menu with all counts zero and no
            // two-column flag.
            if (lines.Count < 2 || imageWidth <= 0 || imageHeight <= 0)
            {
                return new ScreenPageStats(ScreenSceneCategory.Menu, 0, 0, 0, 0, false);
            }

            // These counters are filled in one pass. The ordered rules after the loop read them,
            // so a new counter must be updated inside the loop before those rules use it.
            int bookPromptHits = 0;
            int inspectPromptHits = 0;
            int supportingPromptHits = 0;
            bool forcedBook = false;
            bool hasDocumentHint = false;
            bool hasInspectHint = false;
            bool hasInspectAction = false;
            int menuVocabularyHits = 0;
            int strongMenuHits = 0;
            int footerPromptHits = 0;
            int menuLabelHits = 0;
            int upperLines = 0;
            int lowerLines = 0;
            int proseWords = 0;
            int proseLines = 0;
            int leftProseLines = 0;
            int rightProseLines = 0;
            int leftPanelLines = 0;
            int rightPanelLines = 0;
            // minLeft starts at 1 and maxRight at 0. If no prose line is seen, the span below
            // stays 0.
            double minLeft = 1d;
            double maxRight = 0d;
            for (int i = 0; i < lines.Count; i++)
            {
                OcrLine line = lines[i];
                // The length filter uses the raw trimmed text, not the key. A line of two
                // characters can still produce an empty key after normalization.
                string text = line.Text.Trim();
                if (text.Length < 2)
                {
                    continue;
                }

                PixelRect bounds = line.Bounds;
                double left = (double)bounds.X / imageWidth;
                double top = (double)bounds.Y / imageHeight;
                double right = (double)(bounds.X + bounds.Width) / imageWidth;
                double widthRatio = (double)bounds.Width / imageWidth;
                // The vertical split at 0.72 feeds only the first rule: a screen with almost
                // nothing above that line is treated as Menu.
                if (top < 0.72)
                {
                    upperLines++;
                }
                else
                {
                    lowerLines++;
                }

                string key = StripButtonSuffix(ScreenTextTranslator.NormalizeKey(text));
                // Because && binds tighter than ||, this means the lower-right corner (left ≥ 0.72
                // and top ≥ 0.6) or the bottom strip (top ≥ 0.85). Example: left 0.1, top 0.9 is
                // footer; left 0.8, top 0.5 is not.
                bool inFooter = left >= 0.72 && top >= 0.6 || top >= 0.85;
                // Prompt matching only looks at short footer texts of up to 32 characters. Long
                // footer lines can still count as prose below.
                if (inFooter && key.Length > 0 && text.Length <= 32)
                {
                    // The book, inspect and supporting checks form an else-if chain, so a key adds
                    // to at most one of those three counters.
                    if (BookExclusivePrompts.Contains(key) || ContainsBookPromptFragment(key))
                    {
                        bookPromptHits++;
                        // One of these two forcing fragments is also in
                        // ContainsBookPromptFragment. The other must be part of the exact-match
                        // set entry for this branch to be reached.
                        if (key.Contains(HashHelper.LookupString(3946, 100538, 9, -1770222427), StringComparison.Ordinal) ||
                            key.Contains(HashHelper.LookupString(4092, 101450, 10, -1140041851), StringComparison.Ordinal))
                        {
                            forcedBook = true;
                        }
                    }
                    else if (GeneralInspectPrompts.Contains(key))
                    {
                        inspectPromptHits++;
                        // Only three inspect strings set hasInspectHint here. HasBookMarkers
                        // accepts a fourth.
                        if (key == HashHelper.LookupString(4088, 101420, 4, -867633881) ||
                            key == HashHelper.LookupString(4089, 101424, 9, -1231401681) ||
                            key == HashHelper.LookupString(4090, 101433, 9, -444696969))
                        {
                            hasInspectHint = true;
                        }

                        if (key == HashHelper.LookupString(4093, 101460, 4, -1486039083) ||
                            key == HashHelper.LookupString(3952, 100594, 7, -1047496873) ||
                            key == HashHelper.LookupString(3951, 100586, 8, -1980809209))
                        {
                            hasInspectAction = true;
                        }
                    }
                    else if (SupportingDocumentPrompts.Contains(key))
                    {
                        supportingPromptHits++;
                        if (key == HashHelper.LookupString(4087, 101416, 4, -1460325821))
                        {
                            hasDocumentHint = true;
                        }
                    }

                    // The footer-prompt count is independent of the chain above. The same key can
                    // be both a footer prompt and a book, inspect or supporting prompt.
                    if (IsFooterPrompt(key))
                    {
                        footerPromptHits++;
                    }
                }

                // Menu vocabulary and menu labels are counted anywhere on the screen, not only in
                // the footer.
                if (key.Length > 0)
                {
                    if (StrongGameMenuVocabulary.Contains(key))
                    {
                        menuVocabularyHits++;
                        // A strong hit requires the key to be in the vocabulary set and also in
                        // the fixed list of IsStrongMenuWord. A list entry missing from the set
                        // never counts.
                        if (IsStrongMenuWord(key))
                        {
                            strongMenuHits++;
                        }
                    }

                    if (key == HashHelper.LookupString(3962, 100673, 8, -1111833973) ||
                        key == HashHelper.LookupString(1651, 49195, 8, -1598994109) ||
                        key == HashHelper.LookupString(3961, 100668, 5, -661734221) ||
                        key == HashHelper.LookupString(4094, 101464, 6, -2026663235) ||
                        key == HashHelper.LookupString(3960, 100657, 11, -2020504267) ||
                        key == HashHelper.LookupString(4095, 101470, 9, -1429016519) ||
                        key == HashHelper.LookupString(4096, 101479, 18, -1188867637))
                    {
                        menuLabelHits++;
                    }
                }

                // Prose means any line outside the footer, or a footer line longer than 28
                // characters.
                if (!inFooter || text.Length > 28)
                {
                    int words = CountWords(text);
                    if (words >= 4)
                    {
                        proseWords += words;
                        proseLines++;
                        if (left < minLeft)
                        {
                            minLeft = left;
                        }

                        if (right > maxRight)
                        {
                            maxRight = right;
                        }

                        // A prose line that crosses the middle, for example from 0.4 to 0.6,
                        // counts in neither column. Only lines wholly on one side build the
                        // two-column evidence.
                        if (right <= 0.52)
                        {
                            leftProseLines++;
                        }
                        else if (left >= 0.48)
                        {
                            rightProseLines++;
                        }
                    }

                    // Panel lines are short, boxed entries: 8% to 42% of the width, kept away from
                    // the top and bottom margins. The left and right windows overlap between 0.44
                    // and 0.56. The else-if gives a line in both windows to the left side.
                    if (words >= 2 && widthRatio >= 0.08 && widthRatio <= 0.42 && top >= 0.14 && top <= 0.86)
                    {
                        if (left >= 0.12 && right <= 0.56)
                        {
                            leftPanelLines++;
                        }
                        else if (left >= 0.44 && right <= 0.88)
                        {
                            rightPanelLines++;
                        }
                    }
                }
            }

            // Book evidence is either a footer book prompt or the document-plus-inspect pair, the
            // same idea HasBookMarkers uses but limited to footer lines.
            bool hasBookEvidence = bookPromptHits > 0 || hasDocumentHint && hasInspectHint;
            bool twoColumn = leftProseLines >= 3 && rightProseLines >= 3;
            // The rules below run in order and the first match wins. Changing their order changes
            // results for screens that match more than one rule.
            if (upperLines < 2 && lowerLines >= 1 && !hasBookEvidence)
            {
                return new ScreenPageStats(ScreenSceneCategory.Menu, proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, false);
            }

            // An inspect action with little prose (under 20 words) and no book evidence ends as
            // Menu before any book or prose rule can apply.
            if (hasInspectAction && !hasBookEvidence && proseWords < 20)
            {
                return new ScreenPageStats(ScreenSceneCategory.Menu, proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, false);
            }

            // forcedBook wins over every later rule. Without allowExtendedCategories it falls back
            // to Menu.
            if (forcedBook)
            {
                return new ScreenPageStats(
                    allowExtendedCategories ? ScreenSceneCategory.Cutscene : ScreenSceneCategory.Menu,
                    proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, twoColumn);
            }

            // Example: 3 left and 3 right prose lines, 50 prose words and 1 strong menu hit
            // qualify even with no book evidence. Only this branch passes true as the two-column
            // flag on its own.
            if (twoColumn && (hasBookEvidence || proseWords >= 45 && strongMenuHits <= 1))
            {
                return new ScreenPageStats(
                    allowExtendedCategories ? ScreenSceneCategory.Loading : ScreenSceneCategory.Menu,
                    proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, true);
            }

            // Book evidence with either 16 or more prose words, or 3 or more prose lines totalling
            // at least 12 words, gives the same category as forcedBook.
            if (hasBookEvidence && (proseWords >= 16 || proseLines >= 3 && proseWords >= 12))
            {
                return new ScreenPageStats(
                    allowExtendedCategories ? ScreenSceneCategory.Cutscene : ScreenSceneCategory.Menu,
                    proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, false);
            }

            // Example: prose from 0.35 to 0.60 gives a span of 0.25. That is within 0.26 and
            // inside 0.28 to 0.72, so the page is compact.
            double span = maxRight > minLeft ? maxRight - minLeft : 0d;
            bool isCompact = menuLabelHits > 0 || footerPromptHits > 0 ||
                span > 0d && span <= 0.26 && minLeft >= 0.28 && maxRight <= 0.72;
            // Long prose reaches Map only when nothing else points to a menu or a document. That
            // means no book evidence, no compact layout, no outside menu signal and at most two
            // strong menu words.
            if (proseWords >= 35 && proseLines >= 4 && strongMenuHits <= 2 && !hasBookEvidence && !isCompact && !hasMenuSignal)
            {
                return new ScreenPageStats(
                    allowExtendedCategories ? ScreenSceneCategory.Map : ScreenSceneCategory.Menu,
                    proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, twoColumn);
            }

            // Because && binds tighter, menu vocabulary alone needs 3 or more hits and no book
            // evidence. The outside signal or 2 strong hits are enough by themselves.
            if (hasMenuSignal || strongMenuHits >= 2 || menuVocabularyHits >= 3 && !hasBookEvidence)
            {
                // Gameplay is returned here even when allowExtendedCategories is false. Only the
                // Map upgrade is gated.
                if (allowExtendedCategories && proseWords >= 55 && proseLines >= 5 && strongMenuHits <= 1)
                {
                    return new ScreenPageStats(ScreenSceneCategory.Map, proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, twoColumn);
                }

                return new ScreenPageStats(ScreenSceneCategory.Gameplay, proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, twoColumn);
            }

            if (!hasBookEvidence && strongMenuHits == 0 && inspectPromptHits == 0 && supportingPromptHits <= 1)
            {
                // The panel pair needs at least two left panels, one right panel and a menu label.
                bool panelPair = leftPanelLines >= 2 && rightPanelLines >= 1 && menuLabelHits >= 1;
                if ((footerPromptHits >= 1 && (menuLabelHits >= 1 || leftPanelLines + rightPanelLines >= 2)) || panelPair)
                {
                    return new ScreenPageStats(ScreenSceneCategory.Dialogue, proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, false);
                }
            }

            // Anything no rule claims ends as Menu, keeping the two-column flag as measured.
            return new ScreenPageStats(ScreenSceneCategory.Menu, proseWords, bookPromptHits, menuVocabularyHits, footerPromptHits, twoColumn);
        }

        /// <summary>左侧列表加右侧说明的菜单排版；需要先看到菜单标签。</summary>
        internal static bool HasMenuLayout(IReadOnlyList<OcrLine> lines, int imageWidth, int imageHeight)
        {
            // Fewer than four lines cannot form a list plus panel, so the method returns false
            // early.
            if (lines.Count < 4 || imageWidth <= 0 || imageHeight <= 0)
            {
                return false;
            }

            int proseWords = 0;
            int wideProseLines = 0;
            int leftListLines = 0;
            int rightPanelLines = 0;
            bool hasMenuLabel = false;
            bool hasDetailMarker = false;
            for (int i = 0; i < lines.Count; i++)
            {
                OcrLine line = lines[i];
                string text = line.Text.Trim();
                if (text.Length < 2)
                {
                    continue;
                }

                // The key is not passed through StripButtonSuffix here, unlike in the other two
                // methods.
                string key = ScreenTextTranslator.NormalizeKey(text);
                if (key.Contains(HashHelper.LookupString(4099, 101506, 18, -2093761639), StringComparison.Ordinal) ||
                    key.Contains(HashHelper.LookupString(3970, 100750, 7, -1751421975), StringComparison.Ordinal) ||
                    key.StartsWith(HashHelper.LookupString(4097, 101497, 3, -440886739), StringComparison.Ordinal))
                {
                    hasDetailMarker = true;
                }

                // This label list overlaps the one in ClassifyScene but is not identical. One
                // string differs between the two lists.
                if (key == HashHelper.LookupString(3962, 100673, 8, -1111833973) ||
                    key == HashHelper.LookupString(1651, 49195, 8, -1598994109) ||
                    key == HashHelper.LookupString(4094, 101464, 6, -2026663235) ||
                    key == HashHelper.LookupString(4098, 101500, 6, -651684031) ||
                    key == HashHelper.LookupString(4095, 101470, 9, -1429016519) ||
                    key == HashHelper.LookupString(3961, 100668, 5, -661734221) ||
                    key == HashHelper.LookupString(4096, 101479, 18, -1188867637))
                {
                    hasMenuLabel = true;
                }

                PixelRect bounds = line.Bounds;
                double left = (double)bounds.X / imageWidth;
                double right = (double)(bounds.X + bounds.Width) / imageWidth;
                double widthRatio = (double)bounds.Width / imageWidth;
                // Words are counted for every line, including footer lines, unlike ClassifyScene.
                int words = CountWords(text);
                if (words >= 4)
                {
                    proseWords += words;
                    if (widthRatio >= 0.58)
                    {
                        wideProseLines++;
                    }
                }

                // A left-list line starts at 16% or less and ends by 78%. A right-panel line
                // starts at 24% or more and reaches 84%. A line can be at most 68% wide to count
                // as either.
                if (words >= 2 && widthRatio <= 0.68)
                {
                    if (left <= 0.16 && right <= 0.78)
                    {
                        leftListLines++;
                    }
                    else if (left >= 0.24 && right >= 0.84)
                    {
                        rightPanelLines++;
                    }
                }
            }

            // Without a label no layout counts, however the lines are arranged.
            if (!hasMenuLabel)
            {
                return false;
            }

            // With a detail marker, the amount of prose decides alone (30 words or more) and the
            // position counts are ignored.
            if (hasDetailMarker)
            {
                return proseWords >= 30;
            }

            // At 45 or more prose words in 5 or more wide lines, the screen reads as running text
            // and is rejected before the column test.
            if (proseWords >= 45 && wideProseLines >= 5)
            {
                return false;
            }

            return leftListLines >= 2 && rightPanelLines >= 1;
        }

        /// <summary>
        /// Substring tests, so a key matches when one of these fragments appears anywhere inside
        /// it. The comparison is ordinal, so case and culture are not folded.
        /// </summary>
        private static bool ContainsBookPromptFragment(string text)
        {
            return text.Contains(HashHelper.LookupString(3945, 100529, 9, -1106066771), StringComparison.Ordinal) ||
                text.Contains(HashHelper.LookupString(3950, 100578, 8, -819803199), StringComparison.Ordinal) ||
                text.Contains(HashHelper.LookupString(3947, 100547, 9, -1052051619), StringComparison.Ordinal) ||
                text.Contains(HashHelper.LookupString(3946, 100538, 9, -1770222427), StringComparison.Ordinal) ||
                text.Contains(HashHelper.LookupString(3943, 100511, 9, -1030525875), StringComparison.Ordinal) ||
                text.Contains(HashHelper.LookupString(3944, 100520, 9, -1186536683), StringComparison.Ordinal) ||
                text.Contains(HashHelper.LookupString(3949, 100565, 13, -1787607157), StringComparison.Ordinal) ||
                text.Contains(HashHelper.LookupString(3954, 100605, 10, -1726803535), StringComparison.Ordinal);
        }

        /// <summary>
        /// Both conditions must hold: membership in the word set and one of the six fixed strings.
        /// A string in only one of them is not a footer prompt.
        /// </summary>
        private static bool IsFooterPrompt(string text)
        {
            if (!PhoneFooterCorePrompts.Contains(text))
            {
                return false;
            }

            return text == HashHelper.LookupString(1658, 49251, 7, -567038273) ||
                text == HashHelper.LookupString(4100, 101524, 4, -1906176729) ||
                text == HashHelper.LookupString(3938, 100487, 4, -1553609565) ||
                text == HashHelper.LookupString(1651, 49195, 8, -1598994109) ||
                text == HashHelper.LookupString(3937, 100483, 4, -1126736139) ||
                text == HashHelper.LookupString(3941, 100499, 5, -25294405);
        }

        /// <summary>
        /// A fixed list of exact ordinal comparisons. ClassifyScene only consults it for keys
        /// already found in the menu vocabulary set.
        /// </summary>
        private static bool IsStrongMenuWord(string text)
        {
            return text == HashHelper.LookupString(4056, 101076, 14, -642587035) ||
                text == HashHelper.LookupString(4061, 101144, 13, -1574005015) ||
                text == HashHelper.LookupString(4050, 101027, 8, -2062669453) ||
                text == HashHelper.LookupString(4051, 101035, 8, -1514726155) ||
                text == HashHelper.LookupString(4053, 101051, 8, -2082156237) ||
                text == HashHelper.LookupString(4052, 101043, 8, -344652473) ||
                text == HashHelper.LookupString(4101, 101528, 8, -1969149961) ||
                text == HashHelper.LookupString(3942, 100504, 7, -2083580287) ||
                text == HashHelper.LookupString(4054, 101059, 7, -23175383) ||
                text == HashHelper.LookupString(4102, 101536, 7, -2041718667) ||
                text == HashHelper.LookupString(4055, 101066, 10, -1243206785) ||
                text == HashHelper.LookupString(4103, 101543, 10, -556947035) ||
                text == HashHelper.LookupString(4104, 101553, 10, -1836429063) ||
                text == HashHelper.LookupString(4105, 101563, 5, -2036432463) ||
                text == HashHelper.LookupString(3736, 96652, 5, -2108770671) ||
                text == HashHelper.LookupString(4106, 101568, 5, -1158801309) ||
                text == HashHelper.LookupString(4060, 101138, 6, -405866425) ||
                text == HashHelper.LookupString(4107, 101573, 6, -1521199969) ||
                text == HashHelper.LookupString(4068, 101237, 6, -756154255) ||
                text == HashHelper.LookupString(4108, 101579, 6, -555354141) ||
                text == HashHelper.LookupString(4109, 101585, 6, -1038686989) ||
                text == HashHelper.LookupString(4110, 101591, 9, -1354891085) ||
                text == HashHelper.LookupString(4111, 101600, 9, -1117956145) ||
                text == HashHelper.LookupString(4112, 101609, 9, -1874667757) ||
                text == HashHelper.LookupString(4113, 101618, 9, -1875644055) ||
                text == HashHelper.LookupString(4114, 101627, 9, -18201743) ||
                text == HashHelper.LookupString(4115, 101636, 9, -57631073) ||
                text == HashHelper.LookupString(4116, 101645, 9, -1947512597) ||
                text == HashHelper.LookupString(4117, 101654, 9, -1094878945) ||
                text == HashHelper.LookupString(4118, 101663, 11, -959559357) ||
                text == HashHelper.LookupString(4067, 101226, 11, -920334179) ||
                text == HashHelper.LookupString(4119, 101674, 3, -1600512441);
        }

        /// <summary>去掉 OCR 末尾误读成单个字符的手柄按键图标。</summary>
        private static string StripButtonSuffix(string text)
        {
            // A key needs at least five characters, so at least three are left after stripping. A
            // two-character tail like "a" after a space in a short key is kept.
            if (text.Length >= 5 && text[text.Length - 2] == ' ')
            {
                char last = text[text.Length - 1];
                switch (last)
                {
                    case '0':
                    case 'a':
                    case 'b':
                    case 'e':
                    case 'l':
                    case 'o':
                    case 'r':
                    case 'x':
                    case 'y':
                        // Example: "abcd x" becomes "abcd". Only lowercase letters and the digit 0
                        // in this list are stripped; "abcd X" stays as is.
                        return text.Substring(0, text.Length - 2).TrimEnd();
                }
            }

            return text;
        }

        /// <summary>按字母/数字连续段数词；撇号和连字符不打断也不开启一个词。</summary>
        private static int CountWords(string text)
        {
            int count = 0;
            bool inWord = false;
            // Example: "don't stop-now" counts 2. The apostrophe and hyphen keep the current word
            // open, and the space closes it.
            foreach (char ch in text)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    if (!inWord)
                    {
                        count++;
                        inWord = true;
                    }

                    continue;
                }

                // A joiner never opens a word. In "a - b", the hyphen between spaces leaves inWord
                // false, and the result is 2.
                bool joiner = ch == '’' || ch == '\'' || ch == '-';
                if (!joiner)
                {
                    inWord = false;
                }
            }

            return count;
        }
    }
}
