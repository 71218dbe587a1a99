/*
 * Parses device capability text into a platform version and SDK tool path, and sorts command
 * output into categories by case-insensitive keyword matching. It also builds readable summaries
 * of certificate bundles, capabilities and errors, and creates a logger that writes to a file.
 * User-facing literals and keywords come from HashHelper.LookupString. ParseCapabilities produces
 * the TizenDeviceCapabilities value that NeedsDeviceProfile, DescribeCapabilities and
 * BuildErrorMessage read. The only shared state is LogLock, which serializes file writes for every
 * logger this class creates.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PS5Translator.Core.TvPackaging;
using Support;

namespace App;

public static partial class PackagingHelpers
{
    /// <summary>
    /// Captures the run of digits and dots after "platform_version", allowing whitespace around the
    /// colon, in any case; for example "Platform_Version : 5.5" captures "5.5".
    /// </summary>
    [GeneratedRegex(@"platform_version\s*:\s*([\d.]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlatformVersionRegex();

    /// <summary>
    /// Captures the rest of the line after "sdk_toolpath:", up to CR or LF, so trailing spaces are
    /// included and must be trimmed by the caller.
    /// </summary>
    [GeneratedRegex(@"sdk_toolpath\s*:\s*([^\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SdkToolPathRegex();

    /// <summary>
    /// Anchored at both ends, so the whole value must be 10 to 80 characters of ASCII letters,
    /// digits, '#', '_' or '-'.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9#_-]{10,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex ProfileIdRegex();

    /// <summary>
    /// The value is trimmed before matching, so surrounding whitespace is tolerated but inner
    /// spaces are not: "  abc_DEF-123 " passes with 11 characters, while "short" and "ab cd efgh
    /// ij" fail.
    /// </summary>
    public static bool IsValidToken(string? value) =>
        !string.IsNullOrWhiteSpace(value) && ProfileIdRegex().IsMatch(value.Trim());

    public static TizenDeviceCapabilities ParseCapabilities(string? output)
    {
        // A null input becomes empty text, so both regexes fail and the defaults below apply.
        string raw = output ?? string.Empty;
        Match versionMatch = PlatformVersionRegex().Match(raw);
        // Only the first occurrence counts; when there is no match the version text is empty
        // rather than null.
        string platformVersion = versionMatch.Success ? versionMatch.Groups[1].Value.Trim() : string.Empty;
        Version? parsedVersion;
        Version? parsed;
        // Version.TryParse needs at least major.minor, so "6" or a capture such as "5." leaves
        // ParsedVersion null while PlatformVersion keeps the raw text.
        if (Version.TryParse(platformVersion, out parsed)) parsedVersion = parsed;
        else parsedVersion = null;

        Match toolPathMatch = SdkToolPathRegex().Match(raw);
        string toolPath;
        // Trim comes before TrimEnd, so a value like "/a/b/ " becomes "/a/b".
        if (toolPathMatch.Success) toolPath = toolPathMatch.Groups[1].Value.Trim().TrimEnd('/');
        else toolPath = string.Empty;

        // A missing path, or one that does not start with '/', is replaced by a looked-up default;
        // a lone "/" trims to empty and also gets the default.
        if (string.IsNullOrWhiteSpace(toolPath) || !toolPath.StartsWith('/'))
        {
            toolPath = HashHelper.LookupString(811, 25469, 17, -947499337);
        }

        // The full raw text is kept so DescribeCapabilities can summarize it later.
        return new TizenDeviceCapabilities(platformVersion, parsedVersion, toolPath, raw);
    }

    /// <summary>
    /// Gating rule: null or major below 4 is rejected, the only accepted 4.x release is 4.0, and
    /// any major of 5 or above is accepted; 3.9 gives false, 4.0 true, 4.1 false, 6.5 true.
    /// </summary>
    public static bool IsVersionSupported(Version? version)
    {
        if (version is null || version.Major < 4)
        {
            return false;
        }
        if (version.Major == 4)
        {
            return version.Minor == 0;
        }
        return true;
    }

    /// <summary>
    /// Only majors below 3 count as legacy, and null does not, so a 3.x version is neither legacy
    /// nor supported by IsVersionSupported.
    /// </summary>
    public static bool IsLegacyVersion(Version? version)
    {
        return version is not null && version.Major < 3;
    }

    /// <summary>
    /// True only when a bundle exists, the parsed version passes IsVersionSupported, and the bundle
    /// has no profile XML yet; a null bundle gives false.
    /// </summary>
    public static bool NeedsDeviceProfile(TizenCertificateBundle? bundle, TizenDeviceCapabilities capabilities)
    {
        return bundle is not null && IsVersionSupported(capabilities.ParsedVersion) && string.IsNullOrWhiteSpace(bundle.DeviceProfileXml);
    }

    public static string DescribeCertificateBundle(TizenCertificateBundle bundle)
    {
        // Each chain certificate is rendered as its subject simple name, a one-character
        // separator, its signature algorithm and a closing character, and the entries are joined
        // with a two-character separator; an empty chain gets a placeholder text instead.
        string authorChain = ((bundle.AuthorChain.Count != 0)
            ? string.Join(HashHelper.LookupString(812, 25486, 2, -458036807),
                from c in bundle.AuthorChain
                select c.GetNameInfo(X509NameType.SimpleName, false) + HashHelper.LookupString(879, 28549, 1, -1408700591) + (c.SignatureAlgorithm.FriendlyName ?? c.SignatureAlgorithm.Value) +
                    HashHelper.LookupString(700, 21359, 1, -1195987909))
            : HashHelper.LookupString(813, 25488, 4, -411657731));
        // Built exactly like the author chain, with the same separators and placeholder.
        string distributorChain = ((bundle.DistributorChain.Count != 0)
            ? string.Join(HashHelper.LookupString(812, 25486, 2, -458036807),
                from c in bundle.DistributorChain
                select c.GetNameInfo(X509NameType.SimpleName, false) + HashHelper.LookupString(879, 28549, 1, -1408700591) + (c.SignatureAlgorithm.FriendlyName ?? c.SignatureAlgorithm.Value) +
                    HashHelper.LookupString(700, 21359, 1, -1195987909))
            : HashHelper.LookupString(813, 25488, 4, -411657731));
        string profile;
        // Only the length of the profile XML in characters is reported, not its content.
        if (!string.IsNullOrWhiteSpace(bundle.DeviceProfileXml))
        {
            // The constructor arguments are only sizing hints for literal length and the number of
            // holes; they do not limit the output.
            DefaultInterpolatedStringHandler profileText = new DefaultInterpolatedStringHandler(11, 1);
            profileText.AppendLiteral(HashHelper.LookupString(814, 25492, 4, -2121803979));
            profileText.AppendFormatted<int>(bundle.DeviceProfileXml.Length);
            profileText.AppendLiteral(HashHelper.LookupString(815, 25496, 7, -949904109));
            profile = profileText.ToStringAndClear();
        }
        else
        {
            profile = HashHelper.LookupString(816, 25503, 7, -834829691);
        }
        // Sections appear in a fixed order: author certificate, author chain, distributor
        // certificate, distributor chain, then the profile note. The chain label literal is reused
        // for both chains.
        DefaultInterpolatedStringHandler summary = new DefaultInterpolatedStringHandler(70, 5);
        summary.AppendLiteral(HashHelper.LookupString(817, 25510, 21, -1196591737));
        summary.AppendFormatted(DescribeCertificate(bundle.AuthorCert));
        summary.AppendLiteral(HashHelper.LookupString(818, 25531, 8, -221748221));
        summary.AppendFormatted(authorChain);
        summary.AppendLiteral(HashHelper.LookupString(819, 25539, 10, -1500370387));
        summary.AppendFormatted(DescribeCertificate(bundle.DistributorCert));
        summary.AppendLiteral(HashHelper.LookupString(818, 25531, 8, -221748221));
        summary.AppendFormatted(distributorChain);
        summary.AppendLiteral(HashHelper.LookupString(820, 25549, 23, -1852235741));
        summary.AppendFormatted(profile);
        return summary.ToStringAndClear();
    }

    public static string DescribeCapabilities(TizenDeviceCapabilities capabilities)
    {
        // The raw capability text is condensed to at most 420 characters plus a possible
        // truncation suffix.
        string summary = SummarizeOutput(capabilities.RawCapabilities, 420);
        if (!string.IsNullOrWhiteSpace(summary))
        {
            return HashHelper.LookupString(821, 25572, 17, -2099232587) + summary;
        }
        // When the raw text is blank, SummarizeOutput returns empty and the message reports the
        // resolved tool path instead.
        return HashHelper.LookupString(822, 25589, 51, -1752404461) + capabilities.SdkToolPath;
    }

    /// <summary>
    /// Returns a closure that redacts each message, appends it to the file under a shared lock, and
    /// then forwards it to the UI callback. Each returned logger has its own warnedWrite flag.
    /// </summary>
    public static Action<string> CreateFileLogger(string path, Action<string> uiLog)
    {
        var captured = path;
        var outer = uiLog;
        // Set after the first write failure so the UI sees at most one write warning per logger.
        bool warnedWrite = false;
        var info = new Action<string>(raw =>
        {
            // Redaction runs before both the file write and the UI call, so neither receives the
            // raw text; null input is logged as an empty line.
            string line = SecretRedactor.RedactSecrets(raw ?? string.Empty);
            string? warning = null;
            try
            {
                // GetDirectoryName gives an empty result for a bare file name, in which case no
                // directory is created.
                string? directory = Path.GetDirectoryName(captured);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // LogLock is static, so writes from every logger are serialized, even when they
                // target different files.
                object obj = LogLock;
                lock (obj)
                {
                    if (File.Exists(captured) && new FileInfo(captured).Length > 262144L)
                    {
                        string[] all = File.ReadAllLines(captured, Encoding.UTF8);
                        int num = Math.Min(all.Length, 400);
                        // The trimmed file is written without a BOM, matching the appends below.
                        File.WriteAllLines(captured, all[^num..], new UTF8Encoding(false));
                    }
                    DefaultInterpolatedStringHandler b = new DefaultInterpolatedStringHandler(3, 3);
                    b.AppendLiteral(HashHelper.LookupString(882, 28571, 1, -1068094623));
                    // DateTimeOffset.Now is local time, formatted with a looked-up format string.
                    b.AppendFormatted<DateTimeOffset>(DateTimeOffset.Now, HashHelper.LookupString(880, 28550, 19, -55647423));
                    b.AppendLiteral(HashHelper.LookupString(881, 28569, 2, -384952269));
                    b.AppendFormatted(line);
                    b.AppendFormatted(Environment.NewLine);
                    // AppendAllText creates the file if it does not exist.
                    File.AppendAllText(captured, b.ToStringAndClear(), new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is reported; later failures are swallowed and the line
                // still reaches the UI. The exception message is redacted as well.
                if (!warnedWrite)
                {
                    warnedWrite = true;
                    warning = HashHelper.LookupString(883, 28572, 62, -20970755) + SecretRedactor.RedactSecrets(ex.Message);
                }
            }
            // The warning is delivered before the line that triggered it; with a null uiLog
            // nothing is forwarded, and the file write still happens.
            if (warning != null)
            {
                outer?.Invoke(warning);
            }
            outer?.Invoke(line);
        });
        return info;
    }

    /// <summary>
    /// A non-legacy version, including null, uses the SDK path with trailing slashes removed, or
    /// the same default as ParseCapabilities when that path is blank; a legacy version (major below
    /// 3) always gets a separate fixed path. For example, 2.4 gives the legacy path, 5.5 with "/x/"
    /// gives "/x", and null with "" gives the default.
    /// </summary>
    public static string ResolveToolPath(Version? platformVersion, string sdkToolPath)
    {
        if (!IsLegacyVersion(platformVersion))
        {
            if (!string.IsNullOrWhiteSpace(sdkToolPath))
            {
                return sdkToolPath.TrimEnd('/');
            }
            return HashHelper.LookupString(811, 25469, 17, -947499337);
        }
        return HashHelper.LookupString(574, 13838, 15, -53162517);
    }

    public static bool IsSupportedTarget(string? output)
    {
        // Blank output is rejected first; any output that IsTizenTarget accepts is also rejected
        // before the four positive keywords are checked.
        if (string.IsNullOrWhiteSpace(output) || IsTizenTarget(output))
        {
            return false;
        }
        return ContainsText(output, HashHelper.LookupString(825, 25657, 17, -1604936517)) ||
               ContainsText(output, HashHelper.LookupString(826, 25674, 15, -63310643)) ||
               ContainsText(output, HashHelper.LookupString(823, 25640, 7, -1612289241)) ||
               ContainsText(output, HashHelper.LookupString(824, 25647, 10, -1904563673));
    }

    /// <summary>
    /// Blank output counts as a match here, unlike in the other classifiers.
    /// </summary>
    public static bool IsTizenTarget(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return true;
        }
        string text = output.Trim();
        // The trimmed text matching one looked-up word exactly, ignoring case, is enough; the same
        // word routes BuildErrorMessage and ParseLaunchOutcome.
        if (text.Equals(HashHelper.LookupString(827, 25689, 6, -265072979), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Otherwise any one of six keywords anywhere in the text qualifies.
        return ContainsText(text, HashHelper.LookupString(832, 25774, 9, -1630358401)) ||
               ContainsText(text, HashHelper.LookupString(833, 25783, 15, -1419755723)) ||
               ContainsText(text, HashHelper.LookupString(830, 25739, 15, -1163446499)) ||
               ContainsText(text, HashHelper.LookupString(831, 25754, 20, -1778820869)) ||
               ContainsText(text, HashHelper.LookupString(828, 25695, 20, -661077487)) ||
               ContainsText(text, HashHelper.LookupString(829, 25715, 24, -240784697));
    }

    public static bool IsCompatibleTarget(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }
        // The exclusion check runs first, so output flagged by IsUnsupportedTarget is never
        // compatible, whatever keywords it holds.
        if (IsUnsupportedTarget(output))
        {
            return false;
        }
        // Any one of ten keywords makes the output compatible; several of these keywords also
        // drive branches in BuildErrorMessage.
        return ContainsText(output, HashHelper.LookupString(834, 25798, 22, -1281347133)) ||
               ContainsText(output, HashHelper.LookupString(835, 25820, 24, -1502386627)) ||
               ContainsText(output, HashHelper.LookupString(836, 25844, 9, -1366135441)) ||
               ContainsText(output, HashHelper.LookupString(837, 25853, 24, -2052991049)) ||
               ContainsText(output, HashHelper.LookupString(838, 25877, 33, -1817609885)) ||
               ContainsText(output, HashHelper.LookupString(839, 25910, 28, -1556802695)) ||
               ContainsText(output, HashHelper.LookupString(842, 25979, 22, -1698893397)) ||
               ContainsText(output, HashHelper.LookupString(843, 26001, 24, -1519447593)) ||
               ContainsText(output, HashHelper.LookupString(840, 25938, 22, -2044686355)) ||
               ContainsText(output, HashHelper.LookupString(841, 25960, 19, -220502459));
    }

    /// <summary>
    /// Needs non-blank output and any one of three keywords; two of these keywords also lead to a
    /// shared step in ParseLaunchOutcome.
    /// </summary>
    public static bool IsTvTarget(string? output)
    {
        return !string.IsNullOrWhiteSpace(output) &&
               (ContainsText(output, HashHelper.LookupString(844, 26025, 21, -2070352729)) ||
                ContainsText(output, HashHelper.LookupString(845, 26046, 9, -1919040577)) ||
                ContainsText(output, HashHelper.LookupString(846, 26055, 9, -1204270513)));
    }

    public static bool IsUnsupportedTarget(string? output)
    {
        // A required keyword must be present before anything else is considered.
        if (string.IsNullOrWhiteSpace(output) ||
            !ContainsText(output, HashHelper.LookupString(851, 26138, 23, -377276241)))
        {
            return false;
        }
        // This keyword is an exemption that also appears in IsCompatibleTarget's list, so output
        // containing it is never unsupported and can still be compatible.
        if (ContainsText(output, HashHelper.LookupString(838, 25877, 33, -1817609885)))
        {
            return false;
        }
        // With the required keyword present and no exemption, any one of four further keywords
        // marks the output as unsupported.
        return ContainsText(output, HashHelper.LookupString(849, 26084, 29, -85379977)) ||
               ContainsText(output, HashHelper.LookupString(850, 26113, 25, -805542487)) ||
               ContainsText(output, HashHelper.LookupString(847, 26064, 7, -1326637663)) ||
               ContainsText(output, HashHelper.LookupString(848, 26071, 13, -118943043));
    }

    /// <summary>
    /// Picks one diagnostic message by following a state value through the switch, where
    /// HashHelper.ComputeHash maps each state to a case. Cases either return a message or set the
    /// next state and continue. Messages built from output also append a summary of the trimmed
    /// text of at most 280 characters.
    /// </summary>
    public static string BuildErrorMessage(string? output, TizenDeviceCapabilities? capabilities = null, bool? variant = null)
    {
        string text = string.Empty;
        TizenDeviceCapabilities caps = default;
        string hint = string.Empty;
        DefaultInterpolatedStringHandler details = default;
        int state = -1360212125;
        while (true)
        {
            // A state that maps to no listed case throws InvalidOperationException instead of
            // looping forever.
            switch (HashHelper.ComputeHash(state, 1763598145, 24))
            {
                default:
                    throw new InvalidOperationException();
                case 0:
                    return HashHelper.LookupString(852, 26161, 55, -236394187) + SummarizeOutput(text, 280);
                case 1:
                    return HashHelper.LookupString(853, 26216, 273, -186442959);
                case 2:
                    // This pair of keywords, like those in cases 13 and 20, sends control to the
                    // same next state.
                    if (ContainsText(text, HashHelper.LookupString(838, 25877, 33, -1817609885)) ||
                        ContainsText(text, HashHelper.LookupString(839, 25910, 28, -1556802695)))
                    {
                        state = -104448397;
                    }
                    else
                    {
                        state = -2066349903;
                    }
                    continue;
                case 3:
                    if (ContainsText(text, HashHelper.LookupString(831, 25754, 20, -1778820869)))
                    {
                        return HashHelper.LookupString(854, 26489, 206, -1946318635);
                    }
                    state = 268201171;
                    continue;
                case 4:
                    return HashHelper.LookupString(855, 26695, 286, -489385277);
                case 5:
                    details.AppendFormatted(caps.PlatformVersion);
                    details.AppendLiteral(HashHelper.LookupString(856, 26981, 71, -1861614853));
                    state = 172633996;
                    continue;
                case 6:
                    // Null output is treated as empty, and all later keyword checks run on this
                    // trimmed text.
                    text = (output ?? string.Empty).Trim();
                    state = -1594529073;
                    continue;
                case 7:
                    // Empty text, or text equal to the same looked-up word that IsTizenTarget
                    // matches exactly, goes to a different state than other output.
                    if (text.Length != 0 &&
                        !text.Equals(HashHelper.LookupString(827, 25689, 6, -265072979), StringComparison.OrdinalIgnoreCase))
                    {
                        state = 2128363881;
                    }
                    else
                    {
                        state = -1080902346;
                    }
                    continue;
                case 8:
                    if (ContainsText(text, HashHelper.LookupString(850, 26113, 25, -805542487)))
                    {
                        return HashHelper.LookupString(857, 27052, 97, -2028992989) + SummarizeOutput(text, 280);
                    }
                    state = -1241210980;
                    continue;
                case 9:
                    // Starts a composed message that cases 5 and 11 extend and case 21 returns.
                    details = new DefaultInterpolatedStringHandler(74, 2);
                    details.AppendLiteral(HashHelper.LookupString(858, 27149, 17, -2002208039));
                    state = -1642330680;
                    continue;
                case 10:
                    if (ContainsText(text, HashHelper.LookupString(847, 26064, 7, -1326637663)))
                    {
                        return HashHelper.LookupString(859, 27166, 180, -2072945917);
                    }
                    state = 582401947;
                    continue;
                case 11:
                    // The hint chosen in case 16 is placed into the composed message.
                    details.AppendFormatted(hint);
                    details.AppendLiteral(HashHelper.LookupString(860, 27346, 3, -232051321));
                    state = 635234850;
                    continue;
                case 12:
                    if (ContainsText(text, HashHelper.LookupString(848, 26071, 13, -118943043)))
                    {
                        return HashHelper.LookupString(861, 27349, 216, -1211983993);
                    }
                    state = 1513335140;
                    continue;
                case 13:
                    if (ContainsText(text, HashHelper.LookupString(837, 25853, 24, -2052991049)) ||
                        ContainsText(text, HashHelper.LookupString(842, 25979, 22, -1698893397)))
                    {
                        state = -104448397;
                    }
                    else
                    {
                        state = 977119186;
                    }
                    continue;
                case 14:
                    if (ContainsText(text, HashHelper.LookupString(862, 27565, 23, -1175232121)) ||
                        ContainsText(text, HashHelper.LookupString(863, 27588, 24, -110126197)))
                    {
                        state = -320109878;
                    }
                    else
                    {
                        state = -85531290;
                    }
                    continue;
                case 15:
                    // This branch needs both the keyword and a supplied capabilities value;
                    // otherwise it joins the same state that case 18 uses for non-legacy versions.
                    if (ContainsText(text, HashHelper.LookupString(841, 25960, 19, -220502459)) && capabilities.HasValue)
                    {
                        state = -294673806;
                    }
                    else
                    {
                        state = 1342638246;
                    }
                    continue;
                case 16:
                    // A null variant counts as false and selects the second hint.
                    hint = (variant.GetValueOrDefault()
                        ? HashHelper.LookupString(865, 27673, 30, -1517306465)
                        : HashHelper.LookupString(864, 27612, 61, -1110884439));
                    state = -983851149;
                    continue;
                case 17:
                    return HashHelper.LookupString(866, 27703, 307, -1118623019);
                case 18:
                    // GetValueOrDefault yields a default struct when no capabilities were
                    // supplied; its null ParsedVersion is then not legacy.
                    caps = capabilities.GetValueOrDefault();
                    if (IsLegacyVersion(caps.ParsedVersion))
                    {
                        state = 568832939;
                    }
                    else
                    {
                        state = 1342638246;
                    }
                    continue;
                case 19:
                    return HashHelper.LookupString(867, 28010, 85, -293036567) + SummarizeOutput(text, 280);
                case 20:
                    if (ContainsText(text, HashHelper.LookupString(835, 25820, 24, -1502386627)) ||
                        ContainsText(text, HashHelper.LookupString(840, 25938, 22, -2044686355)))
                    {
                        state = -104448397;
                    }
                    else
                    {
                        state = 2042829130;
                    }
                    continue;
                case 21:
                    // Returns the text that details has accumulated, followed by a fixed
                    // explanation and the output summary.
                    return details.ToStringAndClear() + HashHelper.LookupString(868, 28095, 361, -429734475) +
                           SummarizeOutput(text, 280);
                case 22:
                    // Reuses the IsUnsupportedTarget rules, then splits on one of its keywords;
                    // output that is not unsupported joins the same state as case 8's fallthrough.
                    if (IsUnsupportedTarget(text))
                    {
                        if (ContainsText(text, HashHelper.LookupString(849, 26084, 29, -85379977)))
                        {
                            state = 854469568;
                        }
                        else
                        {
                            state = -1434210772;
                        }
                    }
                    else
                    {
                        state = -1241210980;
                    }
                    continue;
                case 23:
                    // Shares its matching state with case 14's keyword pair.
                    if (ContainsText(text, HashHelper.LookupString(869, 28456, 22, -1346905017)))
                    {
                        state = -320109878;
                    }
                    else
                    {
                        state = -401059437;
                    }
                    continue;
            }
        }
    }

    /// <summary>
    /// Classifies launch command output as Launched, Pending or Failed by following a state value
    /// through the switch mapped by HashHelper.ComputeHash. Several keyword cases lead to shared
    /// states: cases 3, 6 and 9 to one, cases 4 and 11 to another, and case 0 and case 12 to a
    /// third.
    /// </summary>
    public static TizenLaunchOutcome ParseLaunchOutcome(string? output)
    {
        string text = string.Empty;
        int state = 1065292538;
        while (true)
        {
            switch (HashHelper.ComputeHash(state, 123524697, 13))
            {
                default:
                    throw new InvalidOperationException();
                case 0:
                    // Trimmed text is compared against the same looked-up word used by
                    // IsTizenTarget and BuildErrorMessage.
                    text = output!.Trim();
                    if (!text.Equals(HashHelper.LookupString(827, 25689, 6, -265072979), StringComparison.OrdinalIgnoreCase))
                    {
                        state = 552650663;
                    }
                    else
                    {
                        state = 2038147493;
                    }
                    continue;
                case 1:
                    return TizenLaunchOutcome.Launched;
                case 2:
                    // Blank or null output is reported as Failed.
                    if (string.IsNullOrWhiteSpace(output))
                    {
                        return TizenLaunchOutcome.Failed;
                    }
                    state = -491472450;
                    continue;
                case 3:
                    if (ContainsText(text, HashHelper.LookupString(846, 26055, 9, -1204270513)) ||
                        ContainsText(text, HashHelper.LookupString(845, 26046, 9, -1919040577)))
                    {
                        state = 815524317;
                    }
                    else
                    {
                        state = 207938587;
                    }
                    continue;
                case 4:
                    if (ContainsText(text, HashHelper.LookupString(870, 28478, 9, -897310267)))
                    {
                        state = 1179954803;
                    }
                    else
                    {
                        state = -628302169;
                    }
                    continue;
                case 5:
                    return TizenLaunchOutcome.Pending;
                case 6:
                    if (ContainsText(text, HashHelper.LookupString(871, 28487, 6, -1396652667)) ||
                        ContainsText(text, HashHelper.LookupString(872, 28493, 13, -1885846723)))
                    {
                        state = 815524317;
                    }
                    else
                    {
                        state = 1425661;
                    }
                    continue;
                case 7:
                    // When a short keyword is absent, this step reports Launched at once;
                    // otherwise it continues to another state.
                    if (!ContainsText(text, HashHelper.LookupString(586, 14468, 4, -752360225)))
                    {
                        return TizenLaunchOutcome.Launched;
                    }
                    state = 1066659333;
                    continue;
                case 8:
                    return TizenLaunchOutcome.Failed;
                case 9:
                    if (ContainsText(text, HashHelper.LookupString(873, 28506, 14, -722212481)) ||
                        ContainsText(text, HashHelper.LookupString(548, 12948, 13, -138182053)))
                    {
                        state = 815524317;
                    }
                    else
                    {
                        state = 870698666;
                    }
                    continue;
                case 10:
                    return TizenLaunchOutcome.Pending;
                case 11:
                    if (ContainsText(text, HashHelper.LookupString(546, 12934, 8, -997362873)) ||
                        ContainsText(text, HashHelper.LookupString(549, 12961, 12, -1278322861)))
                    {
                        state = 1179954803;
                    }
                    else
                    {
                        state = -1663382969;
                    }
                    continue;
                case 12:
                    if (ContainsText(text, HashHelper.LookupString(833, 25783, 15, -1419755723)))
                    {
                        state = 2038147493;
                    }
                    else
                    {
                        state = 1041975358;
                    }
                    continue;
            }
        }
    }

    /// <summary>
    /// Condenses multi-line output into one line: a looked-up one-character string is removed,
    /// lines are split on '\n', blank entries are dropped and the rest trimmed, and the lines are
    /// joined with a three-character separator.
    /// </summary>
    public static string SummarizeOutput(string? raw, int maxLength = 280)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Blank input gives an empty string, which DescribeCapabilities uses to choose its
            // fallback message.
            return string.Empty;
        }
        string[] lines = raw.Replace(HashHelper.LookupString(874, 28520, 1, -956156933), string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string joined = string.Join(HashHelper.LookupString(597, 14820, 3, -76704343), lines);
        // Truncation keeps exactly maxLength characters and then adds a three-character suffix, so
        // the result can be three characters longer than maxLength; a 300-character join with the
        // default 280 returns 283 characters.
        if (joined.Length > maxLength)
        {
            return joined.Substring(0, maxLength) + HashHelper.LookupString(510, 11654, 3, -1875132993);
        }
        return joined;
    }

    private static bool ContainsText(string? haystack, string needle)
    {
        // Matching ignores case using ordinal comparison; a null or empty haystack never matches,
        // and an empty needle matches any non-empty haystack.
        return !string.IsNullOrEmpty(haystack) && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Process-wide lock shared by every logger from CreateFileLogger, so trimming and appending a
    /// log file happen as one step.
    /// </summary>
    private static readonly object LogLock = new object();

    /// <summary>
    /// Builds a one-line description through the ComputeHash-driven switch; the five formatted
    /// values are the subject name, the issuer name (GetNameInfo with true), NotBefore and NotAfter
    /// converted to UTC with one shared format, and the signature algorithm.
    /// </summary>
    internal static string DescribeCertificate(X509Certificate2 certificate)
    {
        DefaultInterpolatedStringHandler text = default;
        int state = 1967452961;
        while (true)
        {
            switch (HashHelper.ComputeHash(state, 1976270575, 7))
            {
                default:
                    throw new InvalidOperationException();
                case 0:
                    text.AppendLiteral(HashHelper.LookupString(875, 28521, 9, -441393679));
                    // Both validity dates use ToUniversalTime, so the output does not depend on
                    // the machine's time zone.
                    text.AppendFormatted<DateTime>(certificate.NotBefore.ToUniversalTime(), HashHelper.LookupString(637, 19463, 10, -743491983));
                    state = 155490798;
                    continue;
                case 1:
                    return text.ToStringAndClear();
                case 2:
                    text.AppendLiteral(HashHelper.LookupString(876, 28530, 7, -1315572027));
                    // Falls back to the dotted OID when the algorithm has no friendly name.
                    text.AppendFormatted(certificate.SignatureAlgorithm.FriendlyName ?? certificate.SignatureAlgorithm.Value);
                    state = 1654018870;
                    continue;
                case 3:
                    text.AppendLiteral(HashHelper.LookupString(877, 28537, 2, -1443097131));
                    text.AppendFormatted<DateTime>(certificate.NotAfter.ToUniversalTime(), HashHelper.LookupString(637, 19463, 10, -743491983));
                    state = 1410597076;
                    continue;
                case 4:
                    text.AppendLiteral(HashHelper.LookupString(878, 28539, 10, -1223777631));
                    text.AppendFormatted(certificate.GetNameInfo(X509NameType.SimpleName, true));
                    state = -1809105164;
                    continue;
                case 5:
                    // The handler is created here, so cases that append must follow this state for
                    // the text to build up.
                    text = new DefaultInterpolatedStringHandler(31, 5);
                    text.AppendLiteral(HashHelper.LookupString(684, 21016, 3, -1080040539));
                    state = -729090536;
                    continue;
                case 6:
                    text.AppendFormatted(certificate.GetNameInfo(X509NameType.SimpleName, false));
                    state = -1997854533;
                    continue;
            }
        }
    }
}
