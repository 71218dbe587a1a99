#pragma warning disable CS0162 // Unreachable code detected
namespace Support
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Custom <see cref="Regex"/>-derived type for the ConditionalExpressionRegex class.
    /// </summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.15.2217")]
    [SkipLocalsInit]
    internal sealed class ConditionalExpressionRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly ConditionalExpressionRegex ConditionalExpressionInstance = new ConditionalExpressionRegex();

        /// <summary>Initializes the instance.</summary>
        private ConditionalExpressionRegex()
        {
            this.pattern = HashHelper.LookupString(257, 5235, 125, -909729473);
            this.roptions = global::System.Text.RegularExpressions.RegexOptions.IgnoreCase | global::System.Text.RegularExpressions.RegexOptions.CultureInvariant;
            global::System.Text.RegularExpressions.Regex.ValidateMatchTimeout(WordBoundaryHelpers.MatchTimeout);
            this.internalMatchTimeout = WordBoundaryHelpers.MatchTimeout;
            this.factory = new ConditionalExpressionRegexFactory();
            this.capsize = 3;
        }

        /// <summary>Provides a <see cref="RegexRunner"/> instance that can be used to scan for matches.</summary>
        private sealed class ConditionalExpressionRegexFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by this <see cref="Regex"/> to scan for matches.</summary>
            protected override RegexRunner CreateInstance() => new ConditionalExpressionRunner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class ConditionalExpressionRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pc = 596939910;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, 1907962169, 6))
                        {
                            case 0:
                                pc = -1367969369;
                                continue;
                            case 1:
                                if (WordBoundaryHelpers.HasMatchTimeout)
                                {
                                    CheckTimeout();
                                    pc = -1367969369;
                                }
                                else
                                {
                                    pc = -1367969369;
                                }
                                continue;
                            case 2:
                                base.runtextpos++;
                                pc = 921483058;
                                continue;
                            case 3:
                                return;
                            case 4:
                                if (base.runtextpos == inputSpan.Length)
                                {
                                    pc = 1824551998;
                                    continue;
                                }
                                pc = -208710372;
                                continue;
                            case 5:
                                break;
                            default:
                                throw null;
                        }
                        if (FindFirstChar(inputSpan) && !Go(inputSpan))
                        {
                            pc = 1590926235;
                        }
                        else
                        {
                            pc = 1824551998;
                        }
                        continue;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> for the next valid match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a match is found; false if no match is found.</returns>
                private bool FindFirstChar(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = base.runtextpos;
                    if (pos <= inputSpan.Length - 7)
                    {
                        char ch;
                        global::System.ReadOnlySpan<char> span = inputSpan.Slice(pos);
                        for (int i = 0; i < span.Length - 6; i++)
                        {
                            int indexOfPos = global::System.MemoryExtensions.IndexOfAny(span.Slice(i), 'I', 'i');
                            if (indexOfPos < 0)
                            {
                                break;
                            }
                            i += indexOfPos;
                            if ((uint)(i + 1) >= (uint)span.Length)
                            {
                                break;
                            }

                            if (((ch = span[i + 1]) < 128 ? (HashHelper.LookupString(240, 5151, 11, -1569977443)[ch >> 4] & (1 << (ch & 15))) != 0 : global::System.Text.RegularExpressions.RegexRunner.CharInClass(ch, HashHelper.LookupString(239, 5145, 6, -1381157685))))
                            {
                                base.runtextpos = pos + i;
                                return true;
                            }
                        }
                    }

                    base.runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Executes the current regex pattern's interpreted code, starting at the instance's current position, looking for the first match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a match is found; false if no match is found.</returns>
                private bool Go(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Initialize local backtracking variables and other variables
                    int pos = base.runtextpos;
                    int start = pos;
                    char ch;
                    int alternationBranch = 0;
                    int keywordBranch = 0;
                    int alternationCrawlPos = 0;
                    int keywordCrawlPos = 0;
                    int alternationStartPos = 0;
                    int keywordStartPos = 0;
                    int capture1StartPos = 0;
                    int capture2StartPos = 0;
                    int charloopCrawlPos = 0;
                    int charloopStartPos = 0;
                    int charloopEndPos = 0;
                    int loopIteration = 0;
                    int innerStartPos = 0;
                    int innerCrawlPos = 0;
                    int stackpos = 0;
                    int iteration = 0;
                    int iteration1 = 0;
                    int iteration2 = 0;
                    global::System.ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // Word boundary before the expression.
                    if (!WordBoundaryHelpers.IsWordBoundary(inputSpan, pos))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    capture1StartPos = pos;
                    if (slice.IsEmpty || (slice[0] | 0x20) != 'i')
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    alternationStartPos = pos;
                    alternationCrawlPos = Crawlpos();
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice.Slice(1), HashHelper.LookupString(241, 5162, 2, -443146585), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        alternationBranch = 0;
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto AlternationMatched;
                    }

                AlternationBranch1:
                    pos = alternationStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(alternationCrawlPos);
                    pos++;
                    slice = inputSpan.Slice(pos);
                    iteration = 0;
                    while ((uint)iteration < (uint)slice.Length && char.IsWhiteSpace(slice[iteration]))
                    {
                        iteration++;
                    }
                    if (iteration == 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    slice = slice.Slice(iteration);
                    pos += iteration;
                    if ((uint)slice.Length < 2 || !global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(242, 5164, 2, -1167442763), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    alternationBranch = 1;
                    pos += 2;
                    slice = inputSpan.Slice(pos);
                    goto AlternationMatched;

                AlternationBacktrack:
                    if (WordBoundaryHelpers.HasMatchTimeout)
                    {
                        CheckTimeout();
                    }
                    if (alternationBranch == 0)
                    {
                        goto AlternationBranch1;
                    }
                    if (alternationBranch == 1)
                    {
                        UncaptureUntil(0);
                        return false;
                    }

                AlternationMatched:
                    Capture(1, capture1StartPos, pos);
                    charloopStartPos = pos;
                    iteration1 = 0;
                    while ((uint)iteration1 < (uint)slice.Length && char.IsWhiteSpace(slice[iteration1]))
                    {
                        iteration1++;
                    }
                    if (iteration1 == 0)
                    {
                        goto AlternationBacktrack;
                    }
                    slice = slice.Slice(iteration1);
                    pos += iteration1;
                    charloopEndPos = pos;
                    charloopStartPos++;
                    goto CharLoopBody;

                CharLoopBacktrack:
                    UncaptureUntil(charloopCrawlPos);
                    if (WordBoundaryHelpers.HasMatchTimeout)
                    {
                        CheckTimeout();
                    }
                    if (charloopStartPos >= charloopEndPos)
                    {
                        goto AlternationBacktrack;
                    }
                    pos = --charloopEndPos;
                    slice = inputSpan.Slice(pos);

                CharLoopBody:
                    charloopCrawlPos = Crawlpos();
                    loopIteration = 0;

                LoopBody:
                    WordBoundaryHelpers.PushPair(ref runstack, ref stackpos, Crawlpos(), pos);
                    loopIteration++;
                    innerStartPos = pos;
                    innerCrawlPos = Crawlpos();
                    if (!slice.IsEmpty && (slice[0] | 0x20) == 'a')
                    {
                        WordBoundaryHelpers.PushTriple(ref runstack, ref stackpos, 0, innerStartPos, innerCrawlPos);
                        pos++;
                        slice = inputSpan.Slice(pos);
                        goto LoopIterationMatched;
                    }

                InnerBranch1:
                    pos = innerStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(innerCrawlPos);
                    if ((uint)slice.Length >= 2 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(17, 901, 2, -962759337), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        WordBoundaryHelpers.PushTriple(ref runstack, ref stackpos, 1, innerStartPos, innerCrawlPos);
                        pos += 2;
                        slice = inputSpan.Slice(pos);
                        goto LoopIterationMatched;
                    }

                InnerBranch2:
                    pos = innerStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(innerCrawlPos);
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(243, 5166, 3, -1960311485), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        WordBoundaryHelpers.PushTriple(ref runstack, ref stackpos, 2, innerStartPos, innerCrawlPos);
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto LoopIterationMatched;
                    }

                InnerBranch3:
                    pos = innerStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(innerCrawlPos);
                    if ((uint)slice.Length >= 4 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(244, 5169, 4, -389267829), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        WordBoundaryHelpers.PushTriple(ref runstack, ref stackpos, 3, innerStartPos, innerCrawlPos);
                        pos += 4;
                        slice = inputSpan.Slice(pos);
                        goto LoopIterationMatched;
                    }

                InnerBranch4:
                    pos = innerStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(innerCrawlPos);
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(245, 5173, 3, -1603982579), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        WordBoundaryHelpers.PushTriple(ref runstack, ref stackpos, 4, innerStartPos, innerCrawlPos);
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto LoopIterationMatched;
                    }

                InnerBranch5:
                    pos = innerStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(innerCrawlPos);
                    if ((uint)slice.Length < 3 || !global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(246, 5176, 3, -2063992251), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        goto LoopBacktrack;
                    }
                    WordBoundaryHelpers.PushTriple(ref runstack, ref stackpos, 5, innerStartPos, innerCrawlPos);
                    pos += 3;
                    slice = inputSpan.Slice(pos);
                    goto LoopIterationMatched;

                InnerAlternationBacktrack:
                    if (WordBoundaryHelpers.HasMatchTimeout)
                    {
                        CheckTimeout();
                    }
                    WordBoundaryHelpers.PopPair(runstack, ref stackpos, out innerCrawlPos, out innerStartPos);
                    switch (runstack[--stackpos])
                    {
                        case 0:
                            goto InnerBranch1;
                        case 1:
                            goto InnerBranch2;
                        case 2:
                            goto InnerBranch3;
                        case 3:
                            goto InnerBranch4;
                        case 4:
                            goto InnerBranch5;
                        case 5:
                            goto LoopBacktrack;
                    }

                LoopIterationMatched:
                    if (loopIteration != 0)
                    {
                        goto LoopEnd;
                    }
                    goto LoopBody;

                LoopBacktrack:
                    if (--loopIteration < 0)
                    {
                        goto CharLoopBacktrack;
                    }
                    pos = runstack[--stackpos];
                    UncaptureUntil(runstack[--stackpos]);
                    slice = inputSpan.Slice(pos);
                    goto LoopEnd;

                LoopIterationBacktrack:
                    if (WordBoundaryHelpers.HasMatchTimeout)
                    {
                        CheckTimeout();
                    }
                    if (loopIteration != 0)
                    {
                        goto InnerAlternationBacktrack;
                    }
                    goto CharLoopBacktrack;

                LoopEnd:
                    iteration2 = 0;
                    while ((uint)iteration2 < (uint)slice.Length && char.IsWhiteSpace(slice[iteration2]))
                    {
                        iteration2++;
                    }
                    slice = slice.Slice(iteration2);
                    pos += iteration2;
                    capture2StartPos = pos;
                    keywordStartPos = pos;
                    keywordCrawlPos = Crawlpos();
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(258, 5360, 3, -2130811321), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 0;
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch1:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(228, 4949, 3, -838070511), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 1;
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch2:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(259, 5363, 3, -1299124131), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 2;
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch3:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 6 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(235, 4976, 6, -677333593), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 3;
                        pos += 6;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch4:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(233, 4969, 3, -1191057207), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 4;
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch5:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 7 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(260, 5366, 7, -1866888719), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 5;
                        pos += 7;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch6:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 7 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(261, 5373, 7, -871362803), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 6;
                        pos += 7;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch7:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 4 && ((((ch = slice[0]) | 0x20) == 'k') || ch == '\u212A') && global::System.MemoryExtensions.StartsWith(slice.Slice(1), HashHelper.LookupString(85, 2417, 3, -532938109), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 7;
                        pos += 4;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch8:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 6 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(236, 4982, 6, -1071620557), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 8;
                        pos += 6;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch9:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 6 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(262, 5380, 6, -486218659), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 9;
                        pos += 6;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch10:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 3 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(227, 4946, 3, -1659508825), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 10;
                        pos += 3;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch11:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length >= 5 && global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(263, 5386, 5, -1419590969), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        keywordBranch = 11;
                        pos += 5;
                        slice = inputSpan.Slice(pos);
                        goto KeywordMatched;
                    }

                KeywordBranch12:
                    pos = keywordStartPos;
                    slice = inputSpan.Slice(pos);
                    UncaptureUntil(keywordCrawlPos);
                    if ((uint)slice.Length < 7 || !global::System.MemoryExtensions.StartsWith(slice, HashHelper.LookupString(264, 5391, 7, -811167171), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        goto LoopIterationBacktrack;
                    }
                    keywordBranch = 12;
                    pos += 7;
                    slice = inputSpan.Slice(pos);
                    goto KeywordMatched;

                KeywordBacktrack:
                    if (WordBoundaryHelpers.HasMatchTimeout)
                    {
                        CheckTimeout();
                    }
                    switch (keywordBranch)
                    {
                        case 0:
                            goto KeywordBranch1;
                        case 1:
                            goto KeywordBranch2;
                        case 2:
                            goto KeywordBranch3;
                        case 3:
                            goto KeywordBranch4;
                        case 4:
                            goto KeywordBranch5;
                        case 5:
                            goto KeywordBranch6;
                        case 6:
                            goto KeywordBranch7;
                        case 7:
                            goto KeywordBranch8;
                        case 8:
                            goto KeywordBranch9;
                        case 9:
                            goto KeywordBranch10;
                        case 10:
                            goto KeywordBranch11;
                        case 11:
                            goto KeywordBranch12;
                        case 12:
                            goto LoopIterationBacktrack;
                    }

                KeywordMatched:
                    Capture(2, capture2StartPos, pos);
                    if (!WordBoundaryHelpers.IsWordBoundary(inputSpan, pos))
                    {
                        goto KeywordBacktrack;
                    }

                    // The input matches the expression.
                    base.runtextpos = pos;
                    Capture(0, start, pos);
                    return true;
                }

                /// <summary>Undo captures until it reaches the specified capture position.</summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (base.Crawlpos() > capturePosition)
                    {
                        base.Uncapture();
                    }
                }
            }
        }
    }
}
#pragma warning restore CS0162 // Unreachable code detected
