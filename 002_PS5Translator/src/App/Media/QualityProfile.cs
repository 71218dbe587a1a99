/*
 * Normalizes user streaming settings into a fixed set of allowed values and ranks display modes,
 * audio devices and decoders against them. The constructor passes every argument through its
 * static normalizer, so a profile only ever holds canonical heights, frame rates, modes and buffer
 * sizes. The comparison methods split changes into video and audio groups, so a caller can tell
 * which part of a pipeline a new profile affects. The static scoring helpers add up fixed weights,
 * and a caller picks the highest-scoring candidate. The keyword tables are resolved once when the
 * type is first used and are read only by the two name-scoring methods.
 */
using System;
using Support;

namespace App.Media
{
    /// <summary>
    /// Profil de streaming calculé depuis les réglages utilisateur.
    /// </summary>
    public sealed class QualityProfile
    {
        /// <summary>
        /// Either 0, meaning automatic, or one of 720, 1080, 1440 or 2160, because the constructor
        /// passes the height through SnapToStandardHeight.
        /// </summary>
        private readonly int preferredHeight;
        /// <summary>
        /// Only ever 30 or 60, after NormalizeMaxFps.
        /// </summary>
        private readonly int maxFps;
        /// <summary>
        /// Clamped to 0..2; ToDisplayLabel shows 1 as 10-bit, 2 as Q16 and 0 as 8-bit.
        /// </summary>
        private readonly int pixelFormatMode;
        private readonly int sharpnessLevel;
        /// <summary>
        /// Trimmed, or empty when blank; the value "none" in any case turns audio off.
        /// </summary>
        private readonly string audioDeviceId;
        /// <summary>
        /// Only ever 90, 180 or 320 after NormalizeAudioBufferMs.
        /// </summary>
        private readonly int audioBufferMs;

        /// <summary>
        /// Height 0 means automatic, and sharpness 1 shows as Medium, so this profile labels itself
        /// "Auto • 8-bit • 60 FPS • Medium".
        /// </summary>
        public static QualityProfile Default { get; } = new QualityProfile(0, 60, 0, 1, "", 180);

        /// <summary>
        /// Every field goes through its normalizer, so new QualityProfile(900, 45, 5, -1, "  x ",
        /// 100) stores 1080, 60, 2, 0, "x" and 90.
        /// </summary>
        public QualityProfile(int preferredHeight, int maxFps, int pixelFormatMode, int sharpnessLevel, string audioDeviceId = "", int audioBufferMs = 180)
        {
            this.preferredHeight = SnapToStandardHeight(preferredHeight);
            this.maxFps = NormalizeMaxFps(maxFps);
            this.pixelFormatMode = ClampPixelFormatMode(pixelFormatMode);
            this.sharpnessLevel = ClampSharpnessLevel(sharpnessLevel);
            this.audioDeviceId = NormalizeDeviceId(audioDeviceId);
            this.audioBufferMs = NormalizeAudioBufferMs(audioBufferMs);
        }

        public int PreferredHeight => this.preferredHeight;
        public int MaxFps => this.maxFps;
        public int PixelFormatMode => this.pixelFormatMode;
        public int SharpnessLevel => this.sharpnessLevel;
        public string AudioDeviceId => this.audioDeviceId;
        public int AudioBufferMs => this.audioBufferMs;

        /// <summary>
        /// An empty device id does not count as disabled; only the literal "none" does.
        /// </summary>
        public bool IsAudioDisabled
            => string.Equals(AudioDeviceId, "none", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null profile counts as a change; sharpness and audio are not compared here.
        /// </summary>
        public bool IsVideoModeChanged(QualityProfile other)
            => other == null ||
               PreferredHeight != other.PreferredHeight ||
               MaxFps != other.MaxFps ||
               PixelFormatMode != other.PixelFormatMode;

        /// <summary>
        /// Device ids are compared case-insensitively, so "X" and "x" count as the same device, and
        /// a null profile counts as a change.
        /// </summary>
        public bool IsAudioChanged(QualityProfile other)
            => other == null ||
               !string.Equals(AudioDeviceId, other.AudioDeviceId, StringComparison.OrdinalIgnoreCase) ||
               AudioBufferMs != other.AudioBufferMs;

        /// <summary>
        /// Returns false for null; sharpness is the one field that neither group check covers, so
        /// it is compared here.
        /// </summary>
        public bool IsEquivalentTo(QualityProfile other)
            => other != null && !this.IsVideoModeChanged(other) && !this.IsAudioChanged(other) &&
               SharpnessLevel == other.SharpnessLevel;

        /// <summary>
        /// Builds three text parts from switches and joins them with the frame rate; values that
        /// match no case fall back to Auto, 8-bit or Medium.
        /// </summary>
        public string ToDisplayLabel()
        {
            string resolution;
            switch (PreferredHeight)
            {
                case 720:
                    resolution = "720p";
                    break;
                case 1080:
                    resolution = "1080p";
                    break;
                case 1440:
                    resolution = "1440p";
                    break;
                case 2160:
                    resolution = "4K";
                    break;
                // Height 0, the automatic setting, is the only normalized value that reaches this
                // branch.
                default:
                    resolution = "Auto";
                    break;
            }

            string bitDepth;
            switch (PixelFormatMode)
            {
                case 1:
                    bitDepth = "10-bit";
                    break;
                case 2:
                    bitDepth = "Q16";
                    break;
                default:
                    bitDepth = "8-bit";
                    break;
            }

            string sharpness;
            switch (SharpnessLevel)
            {
                case 0:
                    sharpness = "Off";
                    break;
                case 2:
                    sharpness = "Sharp";
                    break;
                // Because the level is clamped to 0..2, only level 1 reaches this branch.
                default:
                    sharpness = "Medium";
                    break;
            }

            return $"{resolution} • {bitDepth} • {MaxFps} FPS • {sharpness}";
        }

        /// <summary>
        /// Does not read any profile field; a blank label becomes "Auto", and a rate of zero or
        /// below drops the FPS part, so (1920, 1080, 0, null) gives "1920x1080 • Auto".
        /// </summary>
        public static string FormatTitle(int width, int height, int refreshRate, string formatLabel)
        {
            string label;
            label = string.IsNullOrWhiteSpace(formatLabel) ? "Auto" : formatLabel.Trim();
            if (refreshRate <= 0)
            {
                return $"{width}x{height} • {label}";
            }
            return $"{width}x{height} • {refreshRate} FPS • {label}";
        }

        /// <summary>
        /// Rounds up to the next standard height: 900 becomes 1080, and 1500 becomes 2160. Anything
        /// above 1440, 4320 included, becomes 2160, and zero or a negative value becomes 0.
        /// </summary>
        public static int SnapToStandardHeight(int height)
        {
            if (height <= 0)
            {
                return 0;
            }
            if (height <= 720)
            {
                return 720;
            }
            if (height <= 1080)
            {
                return 1080;
            }
            if (height <= 1440)
            {
                return 1440;
            }
            return 2160;
        }

        /// <summary>
        /// Values from 1 to 30 become 30, and everything else becomes 60, so 24 gives 30 while 45,
        /// 0 and -5 give 60.
        /// </summary>
        public static int NormalizeMaxFps(int fps)
        {
            if (fps <= 0 || fps > 30)
            {
                return 60;
            }
            return 30;
        }

        /// <summary>
        /// For example 5 becomes 2 and -1 becomes 0.
        /// </summary>
        public static int ClampPixelFormatMode(int mode)
            => Math.Clamp(mode, 0, 2);

        public static int ClampSharpnessLevel(int level)
            => Math.Clamp(level, 0, 2);

        /// <summary>
        /// Null and whitespace-only ids both become the empty string.
        /// </summary>
        public static string NormalizeDeviceId(string rawId)
        {
            if (!string.IsNullOrWhiteSpace(rawId))
                return rawId.Trim();
            return "";
        }

        /// <summary>
        /// Matches are case-insensitive substrings. Any rejected keyword returns -80 at once,
        /// whatever the starting value. Each bonus keyword found adds 55, and penalty keywords
        /// subtract 40 at most once. With penalizeUnknown false, a name containing two bonus
        /// keywords and one penalty keyword scores 110 - 40 = 70.
        /// </summary>
        public static int ScoreDeviceName(string name, bool penalizeUnknown = false)
        {
            // A blank name gets only the starting value and is not checked against any keyword.
            if (string.IsNullOrWhiteSpace(name)) return penalizeUnknown ? -40 : 0;

            int score = penalizeUnknown ? -40 : 0;

            for (int i = 0; i < rejectedDeviceKeywords.Length; i++)
            {
                if (name.Contains(rejectedDeviceKeywords[i], StringComparison.OrdinalIgnoreCase))
                {
                    return -80;
                }
            }

            for (int i = 0; i < bonusDeviceKeywords.Length; i++)
            {
                if (name.Contains(bonusDeviceKeywords[i], StringComparison.OrdinalIgnoreCase))
                {
                    score += 55;
                }
            }

            for (int i = 0; i < penaltyDeviceKeywords.Length; i++)
            {
                if (name.Contains(penaltyDeviceKeywords[i], StringComparison.OrdinalIgnoreCase))
                {
                    score -= 40;
                    break;
                }
            }

            return score;
        }

        /// <summary>
        /// The hint is split on spaces, dashes, underscores, parentheses and slashes. Each token it
        /// keeps that the name contains adds 45, and a token that appears twice in the hint counts
        /// twice. Every decoder bonus keyword found adds 40, and every penalty keyword found
        /// subtracts 70, with no early exit.
        /// </summary>
        public static int ScoreNameTokens(string name, string hint = null)
        {
            if (string.IsNullOrWhiteSpace(name)) return 0;
            int score = 0;

            if (!string.IsNullOrWhiteSpace(hint))
            {
                string[] tokens = hint.Split(new char[] { ' ', '-', '_', '(', ')', '/' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < tokens.Length; i++)
                {
                    string token = tokens[i];
                    // Tokens shorter than four characters are ignored.
                    if (token.Length < 4) continue;
                    // These two tokens never add to the score, even when the name contains them.
                    if (string.Equals(token, "VideoToolbox", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(token, "VTDecompressionSession", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (name.Contains(token, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 45;
                    }
                }
            }

            for (int i = 0; i < bonusDecoderKeywords.Length; i++)
            {
                if (name.Contains(bonusDecoderKeywords[i], StringComparison.OrdinalIgnoreCase))
                {
                    score += 40;
                }
            }

            // Unlike ScoreDeviceName, there is no break, so each penalty match subtracts another
            // 70.
            for (int i = 0; i < penaltyDecoderKeywords.Length; i++)
            {
                if (name.Contains(penaltyDecoderKeywords[i], StringComparison.OrdinalIgnoreCase))
                {
                    score -= 70;
                }
            }

            return score;
        }

        /// <summary>
        /// Adds fixed weights for each property. A 1920x1080 60 Hz 8-bit SDR non-HEVC mode against
        /// the default profile scores 600 (rate) + 80 (16:9) + 1600 (1080) - 540 (distance from
        /// height 0) = 1740.
        /// </summary>
        public static double ScoreProfileFit(int width, int height, double refreshRate, bool tenBit, bool hdr, bool hevc, QualityProfile profile)
        {
            double score = 0d;
            if (profile.PreferredHeight > 0)
            {
                if (height == profile.PreferredHeight) score += 2000d;
            }

            // At 60 fps, a rate of 58 or more gives 600 and a rate from 29 up to 58 gives 200. At
            // 30 fps, any rate of 29 or more gives 500, so a 60 Hz mode earns no more than a 30 Hz
            // mode.
            if (profile.MaxFps >= 60)
            {
                if (refreshRate >= 58d) score += 600d;
                else if (refreshRate >= 29d) score += 200d;
            }
            else
            {
                if (refreshRate >= 29d) score += 500d;
            }

            // Mode 1 rewards 10-bit modes and mode 2 rewards HEVC; mode 0 adds nothing here.
            if (profile.PixelFormatMode == 1)
            {
                if (tenBit) score += 520d;
            }
            else if (profile.PixelFormatMode == 2 && hevc) score += 420d;

            // A zero or negative dimension ranks below every finite score. The check comes before
            // the division below, so it never divides by zero.
            if (width <= 0 || height <= 0) return double.NegativeInfinity;

            double ratio = (double)width / (double)height;
            // 1920/1080 is within the 0.06 tolerance around 16/9, while 1920/1200 = 1.6 is not.
            if (Math.Abs(ratio - (16d / 9d)) < 0.06) score += 80d;

            if (height == 720) score += 1100d;
            else if (height == 1080) score += 1600d;
            else if (height == 1440) score += 1550d;
            else if (height == 2160) score += 1500d;

            // With an automatic height of 0, this term lowers taller modes more: 720 nets 1100 -
            // 360 = 740, 1080 nets 1060 and 2160 nets 420, so 1080 ranks highest.
            score -= Math.Abs(height - profile.PreferredHeight) * 0.5;
            // Together with the +80 below, plain HEVC nets -320. HEVC with HDR and 10-bit nets
            // +480, compared with +600 for the same non-HEVC mode, before any mode 2 bonus.
            if (hevc) score -= 400d;
            if (refreshRate < 24d) score -= 900d; // Trop lent

            // Bonus/malus spécifiques HEVC
            if (hevc)
            {
                score += 80d; // Léger avantage théorique
                if (hdr) score += 480d; // GROS bonus pour HEVC HDR
                if (tenBit) score += 320d; // GROS bonus couleurs
            }
            else
            {
                if (hdr) score += 280d; // bonus HDR tout format
                if (tenBit) score += 320d;
            }

            return score;
        }

        /// <summary>
        /// Several codes map to the same name, and any code not listed gives "Inconnu".
        /// </summary>
        public static string CodecNameFromFourCc(uint fourCc)
        {
            string name;
            switch (fourCc)
            {
                case 1111970369u:
                    name = "AVC (H264)";
                    break;
                case 1684890161u:
                case 1785750887u:
                    name = "HEVC (H265)";
                    break;
                case 846624121u:
                case 2037741171u:
                    name = "AV1";
                    break;
                case 875704422u:
                case 875704438u:
                    name = "Software (CoreMedia)";
                    break;
                default:
                    name = "Inconnu";
                    break;
            }
            return name;
        }

        /// <summary>
        /// Zero or below gives 180, 1 to 120 gives 90, 121 to 249 gives 180, and 250 or more gives
        /// 320; for example 200 gives 180 and 250 gives 320.
        /// </summary>
        public static int NormalizeAudioBufferMs(int bufferMs)
        {
            if (bufferMs <= 0) return 180;
            if (bufferMs <= 120) return 90;
            if (bufferMs >= 250) return 320;
            return 180;
        }

        /// <summary>
        /// Resolved once through HashHelper.LookupString when the type is initialized. In
        /// ScoreDeviceName each entry found adds 55, and most of its lookups are repeated in
        /// bonusDecoderKeywords.
        /// </summary>
        private static readonly string[] bonusDeviceKeywords = new string[]
        {
            HashHelper.LookupString(3555, 91584, 4, -672459451),
            HashHelper.LookupString(4861, 110874, 7, -1867513997),
            HashHelper.LookupString(4862, 110881, 6, -2079378243),
            HashHelper.LookupString(4863, 110887, 6, -711053453),
            HashHelper.LookupString(4864, 110893, 9, -1887199841),
            HashHelper.LookupString(4865, 110902, 8, -1640517639),
            HashHelper.LookupString(4866, 110910, 9, -657671723),
            HashHelper.LookupString(4867, 110919, 4, -846042215),
            HashHelper.LookupString(4868, 110923, 12, -569240561),
            HashHelper.LookupString(4869, 110935, 5, -1723698023),
            HashHelper.LookupString(4870, 110940, 10, -1227990825),
            HashHelper.LookupString(4871, 110950, 3, -1933918745),
            HashHelper.LookupString(4872, 110953, 6, -1379620009),
            HashHelper.LookupString(4873, 110959, 10, -1023379923),
            HashHelper.LookupString(4874, 110969, 8, -2048772323),
            HashHelper.LookupString(4875, 110977, 6, -1842621025),
            HashHelper.LookupString(4876, 110983, 10, -1022774399)
        };

        /// <summary>
        /// In ScoreDeviceName, one match from this table makes the result -80, and later tables are
        /// skipped.
        /// </summary>
        private static readonly string[] rejectedDeviceKeywords = new string[]
        {
            HashHelper.LookupString(4877, 110993, 5, -205428071),
            HashHelper.LookupString(4878, 110998, 11, -1522452169),
            HashHelper.LookupString(4879, 111009, 8, -40254467),
            HashHelper.LookupString(4880, 111017, 5, -783247155),
            HashHelper.LookupString(4881, 111022, 11, -1934022181),
            HashHelper.LookupString(4882, 111033, 7, -736819913),
            HashHelper.LookupString(4883, 111040, 6, -1685544253),
            HashHelper.LookupString(4884, 111046, 8, -933448929),
            HashHelper.LookupString(4885, 111054, 4, -1268416875),
            HashHelper.LookupString(4886, 111058, 14, -43627133),
            HashHelper.LookupString(4887, 111072, 7, -757037779),
            HashHelper.LookupString(4888, 111079, 10, -3724057),
            HashHelper.LookupString(4889, 111089, 6, -841535835),
            HashHelper.LookupString(4890, 111095, 7, -1009561047),
            HashHelper.LookupString(4891, 111102, 7, -143993487),
            HashHelper.LookupString(4892, 111109, 9, -2060441361),
            HashHelper.LookupString(4893, 111118, 16, -1347877031),
            HashHelper.LookupString(4894, 111134, 7, -2085023857),
            HashHelper.LookupString(4895, 111141, 4, -944141659),
            HashHelper.LookupString(4896, 111145, 6, -779851877),
            HashHelper.LookupString(4897, 111151, 4, -982893191),
            HashHelper.LookupString(4898, 111155, 10, -175898611),
            HashHelper.LookupString(4899, 111165, 9, -1716882879)
        };

        /// <summary>
        /// ScoreDeviceName subtracts 40 for the first entry found and ignores any others. The last
        /// three lookups reappear in penaltyDecoderKeywords.
        /// </summary>
        private static readonly string[] penaltyDeviceKeywords = new string[]
        {
            HashHelper.LookupString(4900, 111174, 8, -288271879),
            HashHelper.LookupString(4901, 111182, 17, -287480441),
            HashHelper.LookupString(4902, 111199, 8, -828050353),
            HashHelper.LookupString(4903, 111207, 7, -1240243671),
            HashHelper.LookupString(4904, 111214, 4, -1778007395)
        };

        /// <summary>
        /// In ScoreNameTokens each entry found adds 40. It shares most lookups with
        /// bonusDeviceKeywords and adds two of its own.
        /// </summary>
        private static readonly string[] bonusDecoderKeywords = new string[]
        {
            HashHelper.LookupString(3555, 91584, 4, -672459451),
            HashHelper.LookupString(4861, 110874, 7, -1867513997),
            HashHelper.LookupString(4862, 110881, 6, -2079378243),
            HashHelper.LookupString(4863, 110887, 6, -711053453),
            HashHelper.LookupString(4864, 110893, 9, -1887199841),
            HashHelper.LookupString(4865, 110902, 8, -1640517639),
            HashHelper.LookupString(4905, 111218, 23, -1609880269),
            HashHelper.LookupString(4906, 111241, 9, -1758817079),
            HashHelper.LookupString(4868, 110923, 12, -569240561),
            HashHelper.LookupString(4869, 110935, 5, -1723698023),
            HashHelper.LookupString(4870, 110940, 10, -1227990825),
            HashHelper.LookupString(4871, 110950, 3, -1933918745),
            HashHelper.LookupString(4872, 110953, 6, -1379620009),
            HashHelper.LookupString(4873, 110959, 10, -1023379923),
            HashHelper.LookupString(4874, 110969, 8, -2048772323),
            HashHelper.LookupString(4876, 110983, 10, -1022774399)
        };

        /// <summary>
        /// In ScoreNameTokens each entry found subtracts 70, and matches stack. Several lookups are
        /// shared with the rejected and penalty device tables.
        /// </summary>
        private static readonly string[] penaltyDecoderKeywords = new string[]
        {
            HashHelper.LookupString(4907, 111250, 16, -1986760491),
            HashHelper.LookupString(4902, 111199, 8, -828050353),
            HashHelper.LookupString(4903, 111207, 7, -1240243671),
            HashHelper.LookupString(4904, 111214, 4, -1778007395),
            HashHelper.LookupString(4896, 111145, 6, -779851877),
            HashHelper.LookupString(4897, 111151, 4, -982893191),
            HashHelper.LookupString(4908, 111266, 7, -2077915781),
            HashHelper.LookupString(4909, 111273, 7, -2018427435),
            HashHelper.LookupString(4910, 111280, 6, -1166751005),
            HashHelper.LookupString(4911, 111286, 7, -1330732597),
            HashHelper.LookupString(4912, 111293, 9, -467137777),
            HashHelper.LookupString(4913, 111302, 10, -1389918785),
            HashHelper.LookupString(4893, 111118, 16, -1347877031),
            HashHelper.LookupString(4914, 111312, 11, -693531737),
            HashHelper.LookupString(4915, 111323, 12, -368847671),
            HashHelper.LookupString(4916, 111335, 11, -187470743),
            HashHelper.LookupString(4917, 111346, 9, -1828642979),
            HashHelper.LookupString(4918, 111355, 9, -38026901)
        };
    }
}
