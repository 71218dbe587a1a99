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
    /// Custom <see cref="Regex"/>-derived type for the WhitespaceTerminatedRegex class.
    /// </summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.15.2217")]
    [SkipLocalsInit]
    internal sealed class WhitespaceTerminatedRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly WhitespaceTerminatedRegex WhitespaceTerminatedInstance = new WhitespaceTerminatedRegex();

        /// <summary>Initializes the instance.</summary>
        private WhitespaceTerminatedRegex()
        {
            this.pattern = HashHelper.LookupString(269, 5470, 6, -16122605);
            this.roptions = global::System.Text.RegularExpressions.RegexOptions.Compiled;
            global::System.Text.RegularExpressions.Regex.ValidateMatchTimeout(WordBoundaryHelpers.MatchTimeout);
            this.internalMatchTimeout = WordBoundaryHelpers.MatchTimeout;
            this.factory = new WhitespaceTerminatedRegexFactory();
            this.capsize = 1;
        }

        /// <summary>Provides a <see cref="RegexRunner"/> instance that can be used to scan for matches.</summary>
        private sealed class WhitespaceTerminatedRegexFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by this <see cref="Regex"/> to scan for matches.</summary>
            protected override RegexRunner CreateInstance() => new WhitespaceTerminatedRunner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class WhitespaceTerminatedRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pc = -1356646273;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, 1554542611, 6))
                        {
                            case 0:
                                if (FindFirstChar(inputSpan) && !Go(inputSpan))
                                {
                                    pc = 1379541581;
                                }
                                else
                                {
                                    pc = 1258670310;
                                }
                                continue;
                            case 1:
                                base.runtextpos++;
                                pc = -510781227;
                                continue;
                            case 2:
                                if (WordBoundaryHelpers.HasMatchTimeout)
                                {
                                    CheckTimeout();
                                    pc = 2070780039;
                                }
                                else
                                {
                                    pc = 2070780039;
                                }
                                continue;
                            case 3:
                                if (base.runtextpos == inputSpan.Length)
                                {
                                    pc = 1258670310;
                                }
                                else
                                {
                                    pc = -1877270712;
                                }
                                continue;
                            case 4:
                                return;
                            case 5:
                                break;
                            default:
                                throw null;
                        }
                        pc = 2070780039;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> for the next valid match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a match is found; false if no match is found.</returns>
                private bool FindFirstChar(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = 0;
                    global::System.ReadOnlySpan<char> slice = default;
                    int i = 0;
                    int whitespaceIndex = 0;
                    int pc = -1880732572;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, -1905326133, 12))
                        {
                            case 11:
                                return true;
                            case 0:
                                if (i >= slice.Length - 1)
                                {
                                    pc = -870604408;
                                }
                                else
                                {
                                    pc = 2053043;
                                }
                                continue;
                            case 1:
                                if (whitespaceIndex >= 0)
                                {
                                    i += whitespaceIndex;
                                    pc = 497350230;
                                }
                                else
                                {
                                    pc = -870604408;
                                }
                                continue;
                            case 2:
                                if ((uint)(i + 1) < (uint)slice.Length)
                                {
                                    pc = 1936299822;
                                }
                                else
                                {
                                    pc = -870604408;
                                }
                                continue;
                            case 3:
                                whitespaceIndex = WordBoundaryHelpers.FindFirstWhitespace(slice.Slice(i));
                                pc = 562452199;
                                continue;
                            case 4:
                                base.runtextpos = inputSpan.Length;
                                return false;
                            case 5:
                                if (char.IsWhiteSpace(slice[i + 1]))
                                {
                                    pc = -2098057895;
                                }
                                else
                                {
                                    pc = 490630543;
                                }
                                continue;
                            case 6:
                                slice = inputSpan.Slice(pos);
                                i = 0;
                                pc = 747688335;
                                continue;
                            case 7:
                                base.runtextpos = pos + i;
                                pc = 1663237184;
                                continue;
                            case 8:
                                pc = -394163180;
                                continue;
                            case 9:
                                i++;
                                pc = -394163180;
                                continue;
                            case 10:
                                break;
                            default:
                                throw null;
                        }
                        pos = base.runtextpos;
                        if (pos <= inputSpan.Length - 2)
                        {
                            pc = -1319406339;
                        }
                        else
                        {
                            pc = -870604408;
                        }
                    }
                }

                /// <summary>Executes the current regex pattern's interpreted code, starting at the instance's current position, looking for the first match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a match is found; false if no match is found.</returns>
                private bool Go(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Initialize local variables
                    int start = default;
                    int start_capturepos = default;
                    global::System.ReadOnlySpan<char> slice = default;
                    int offset = default;
                    int pc = 1109416711;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, -884063829, 9))
                        {
                            case 0:
                                offset++;
                                pc = -802402155;
                                continue;
                            case 1:
                                slice = inputSpan.Slice(start);
                                offset = 0;
                                pc = 1939480363;
                                continue;
                            case 2:
                                base.runtextpos = start;
                                Capture(0, start_capturepos, start);
                                pc = 756557789;
                                continue;
                            case 3:
                                if ((uint)offset < (uint)slice.Length && char.IsWhiteSpace(slice[offset]))
                                {
                                    pc = -2026048578;
                                }
                                else
                                {
                                    pc = 667451975;
                                }
                                continue;
                            case 4:
                                start = base.runtextpos;
                                start_capturepos = start;
                                pc = 1221466934;
                                continue;
                            case 5:
                                if (offset < 2)
                                {
                                    return false;
                                }
                                pc = -878528568;
                                continue;
                            case 6:
                                pc = -802402155;
                                continue;
                            case 7:
                                return true;
                            case 8:
                                break;
                            default:
                                throw null;
                        }
                        slice = slice.Slice(offset);
                        start += offset;
                        pc = -1188676929;
                    }
                }
            }
        }
    }
}
#pragma warning restore CS0162 // Unreachable code detected
