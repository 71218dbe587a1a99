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
    /// Custom <see cref="Regex"/>-derived type for the CharacterRunRegex class.
    /// </summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.15.2217")]
    [SkipLocalsInit]
    internal sealed class CharacterRunRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly CharacterRunRegex CharacterRunInstance = new CharacterRunRegex();

        /// <summary>Initializes the instance.</summary>
        private CharacterRunRegex()
        {
            this.pattern = HashHelper.LookupString(266, 5413, 21, -1554744295);
            this.roptions = global::System.Text.RegularExpressions.RegexOptions.Compiled;
            global::System.Text.RegularExpressions.Regex.ValidateMatchTimeout(WordBoundaryHelpers.MatchTimeout);
            this.internalMatchTimeout = WordBoundaryHelpers.MatchTimeout;
            this.factory = new CharacterRunRegexFactory();
            this.capsize = 1;
        }

        /// <summary>Provides a <see cref="RegexRunner"/> instance that can be used to scan for matches.</summary>
        private sealed class CharacterRunRegexFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by this <see cref="Regex"/> to scan for matches.</summary>
            protected override RegexRunner CreateInstance() => new CharacterRunScanner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class CharacterRunScanner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pc = -1783894874;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, 1464870851, 6))
                        {
                            case 0:
                                if (base.runtextpos == inputSpan.Length)
                                {
                                    pc = -180430488;
                                }
                                else
                                {
                                    pc = -1410893429;
                                }
                                continue;
                            case 1:
                                pc = -1380024915;
                                continue;
                            case 2:
                                return;
                            case 3:
                                if (WordBoundaryHelpers.HasMatchTimeout)
                                {
                                    CheckTimeout();
                                    pc = -1380024915;
                                }
                                else
                                {
                                    pc = -1380024915;
                                }
                                continue;
                            case 4:
                                base.runtextpos++;
                                pc = -1573938293;
                                continue;
                            case 5:
                                break;
                            default:
                                throw null;
                        }
                        if (FindFirstChar(inputSpan) && !Go(inputSpan))
                        {
                            pc = -1508874550;
                        }
                        else
                        {
                            pc = -180430488;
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
                    int pc = 2051718218;
                    while (true)
                    {
                        switch (HashHelper.ComputeHash(pc, -1740615045, 5))
                        {
                            case 0:
                                return true;
                            case 1:
                                pos = base.runtextpos;
                                if ((uint)pos < (uint)inputSpan.Length)
                                {
                                    pc = -1021250383;
                                }
                                else
                                {
                                    pc = -1095274616;
                                }
                                continue;
                            case 2:
                                base.runtextpos = inputSpan.Length;
                                return false;
                            case 3:
                                i = global::System.MemoryExtensions.IndexOfAny(inputSpan.Slice(pos), WordBoundaryHelpers.TrailingSearchChars);
                                pc = -12927454;
                                continue;
                            case 4:
                                break;
                            default:
                                throw null;
                        }
                        if (i >= 0)
                        {
                            base.runtextpos = pos + i;
                            pc = 525957981;
                        }
                        else
                        {
                            pc = -1095274616;
                        }
                    }
                }

                /// <summary>Executes the current regex pattern's interpreted code, starting at the instance's current position, looking for the first match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a match is found; false if no match is found.</returns>
                private bool Go(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Initialize local variables
                    int pos = base.runtextpos;
                    int start = pos;
                    char ch;
                    global::System.ReadOnlySpan<char> slice = inputSpan.Slice(pos);
                    int offset = 0;
                    while ((uint)offset < (uint)slice.Length && ((ch = slice[offset]) < 128 ? (HashHelper.LookupString(268, 5455, 15, -1471696853)[ch >> 4] & (1 << (ch & 15))) != 0 : global::System.Text.RegularExpressions.RegexRunner.CharInClass(ch, HashHelper.LookupString(267, 5434, 21, -1469560277))))
                    {
                        offset++;
                    }
                    if (offset == 0)
                    {
                        return false;
                    }
                    slice = slice.Slice(offset);
                    pos += offset;
                    base.runtextpos = pos;
                    Capture(0, start, pos);
                    return true;
                }
            }
        }
    }
}
#pragma warning restore CS0162 // Unreachable code detected
