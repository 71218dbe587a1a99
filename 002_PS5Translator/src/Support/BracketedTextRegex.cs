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
    /// Custom <see cref="Regex"/>-derived type for the BracketedTextRegex class.
    /// </summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.15.2217")]
    [SkipLocalsInit]
    internal sealed class BracketedTextRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly BracketedTextRegex BracketedTextInstance = new BracketedTextRegex();

        /// <summary>Initializes the instance.</summary>
        private BracketedTextRegex()
        {
            this.pattern = HashHelper.LookupString(265, 5398, 15, -781381099);
            this.roptions = global::System.Text.RegularExpressions.RegexOptions.Compiled;
            global::System.Text.RegularExpressions.Regex.ValidateMatchTimeout(WordBoundaryHelpers.MatchTimeout);
            this.internalMatchTimeout = WordBoundaryHelpers.MatchTimeout;
            this.factory = new BracketedTextRegexFactory();
            this.capsize = 1;
        }

        /// <summary>Provides a <see cref="RegexRunner"/> instance that can be used to scan for matches.</summary>
        private sealed class BracketedTextRegexFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by this <see cref="Regex"/> to scan for matches.</summary>
            protected override RegexRunner CreateInstance() => new BracketedTextRunner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class BracketedTextRunner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pc = -1664121235;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, 290418775, 6))
                        {
                            case 0:
                                return;
                            case 1:
                                pc = 1155128287;
                                continue;
                            case 2:
                                if (base.runtextpos == inputSpan.Length)
                                {
                                    pc = 1156116686;
                                    continue;
                                }
                                pc = 1777273375;
                                continue;
                            case 3:
                                base.runtextpos++;
                                pc = 181575758;
                                continue;
                            case 4:
                                if (FindFirstChar(inputSpan) && !Go(inputSpan))
                                {
                                    pc = -380474827;
                                }
                                else
                                {
                                    pc = 1156116686;
                                }
                                continue;
                            case 5:
                                break;
                            default:
                                throw null;
                        }
                        if (WordBoundaryHelpers.HasMatchTimeout)
                        {
                            CheckTimeout();
                            pc = 1155128287;
                        }
                        else
                        {
                            pc = 1155128287;
                        }
                        continue;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> for the next valid match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a match is found; false if no match is found.</returns>
                private bool FindFirstChar(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = default;
                    int i = default;
                    int pc = -94539354;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, -1101965115, 5))
                        {
                            case 0:
                                if (i >= 0)
                                {
                                    base.runtextpos = pos + i;
                                    pc = -1460056739;
                                }
                                else
                                {
                                    pc = 1666214237;
                                }
                                continue;
                            case 1:
                                base.runtextpos = inputSpan.Length;
                                return false;
                            case 2:
                                return true;
                            case 3:
                                pos = base.runtextpos;
                                if (pos <= inputSpan.Length - 3)
                                {
                                    pc = -748457832;
                                }
                                else
                                {
                                    pc = 1666214237;
                                }
                                continue;
                            case 4:
                                break;
                            default:
                                throw null;
                        }
                        i = global::System.MemoryExtensions.IndexOf(inputSpan.Slice(pos), '[');
                        pc = 594490930;
                    }
                }

                /// <summary>Executes the current regex pattern's interpreted code, starting at the instance's current position, looking for the first match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a match is found; false if no match is found.</returns>
                private bool Go(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Initialize local variables
                    int start_pos = default;
                    int start_capturepos = default;
                    global::System.ReadOnlySpan<char> slice = default;
                    int offset = default;
                    int pc = -640420661;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, 1907760753, 16))
                        {
                            case 15:
                                return false;
                            case 0:
                                return false;
                            case 1:
                                start_pos++;
                                slice = inputSpan.Slice(start_pos);
                                pc = 1235282119;
                                continue;
                            case 2:
                                if (offset < 64 && (uint)offset < (uint)slice.Length)
                                {
                                    pc = -222808315;
                                }
                                else
                                {
                                    pc = -1466150305;
                                }
                                continue;
                            case 3:
                                offset = 0;
                                pc = -370691499;
                                continue;
                            case 4:
                                Capture(0, start_capturepos, start_pos);
                                pc = 2125437833;
                                continue;
                            case 5:
                                start_pos++;
                                base.runtextpos = start_pos;
                                pc = 1106630398;
                                continue;
                            case 6:
                                if (offset == 0)
                                {
                                    return false;
                                }
                                pc = -617749044;
                                continue;
                            case 7:
                                if (slice[offset] == ']')
                                {
                                    pc = -1466150305;
                                }
                                else
                                {
                                    pc = -398322258;
                                }
                                continue;
                            case 8:
                                return true;
                            case 9:
                                if (slice[0] != '[')
                                {
                                    pc = -361725072;
                                }
                                else
                                {
                                    pc = 976568765;
                                }
                                continue;
                            case 10:
                                if (!slice.IsEmpty && slice[0] == ']')
                                {
                                    pc = -1819200004;
                                }
                                else
                                {
                                    pc = -859864377;
                                }
                                continue;
                            case 11:
                                offset++;
                                pc = -370691499;
                                continue;
                            case 12:
                                slice = inputSpan.Slice(start_pos);
                                if (!slice.IsEmpty)
                                {
                                    pc = -1893434123;
                                }
                                else
                                {
                                    pc = -361725072;
                                }
                                continue;
                            case 13:
                                start_pos = base.runtextpos;
                                start_capturepos = start_pos;
                                pc = 678818387;
                                continue;
                            case 14:
                                break;
                            default:
                                throw null;
                        }
                        slice = slice.Slice(offset);
                        start_pos += offset;
                        pc = -331411935;
                    }
                }
            }
        }
    }
}
#pragma warning restore CS0162 // Unreachable code detected
