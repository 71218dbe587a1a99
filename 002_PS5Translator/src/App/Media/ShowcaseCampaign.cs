/*
 * Immutable description of one showcase campaign: id, enabled flag, version bounds, platforms,
 * display text, update time and its videos. ShowcaseFeedClient.ParseCampaign builds it from JSON.
 * The constructor stores every argument as given, and the two lists are kept by reference, so
 * later reads see the caller's list objects.
 */
namespace App.Media
{
    public sealed class ShowcaseCampaign
    {
        private readonly string id;
        private readonly bool enabled;
        /// <summary>
        /// When parsed from JSON this is "0.0.0" if hubMinVersion is absent, and maxVersion is an
        /// empty string if hubMaxVersion is absent.
        /// </summary>
        private readonly string minVersion;
        private readonly string maxVersion;
        /// <summary>
        /// The parser has already passed each entry through RemotePlayUtilities.NormalizePlatform
        /// and dropped those that normalized to empty.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyList<string> platforms;
        private readonly string badge;
        private readonly string title;
        private readonly string subtitle;
        /// <summary>
        /// Read from the JSON updatedAt field; 0 when that field is missing or is not an integer.
        /// </summary>
        private readonly long updatedAtUnix;
        private readonly System.Collections.Generic.IReadOnlyList<ShowcaseVideo> videos;

        public ShowcaseCampaign(string id, bool enabled, string minVersion, string maxVersion, System.Collections.Generic.IReadOnlyList<string> platforms, string badge, string title, string subtitle, long updatedAtUnix, System.Collections.Generic.IReadOnlyList<ShowcaseVideo> videos)
        {
            this.id = id;
            this.enabled = enabled;
            this.minVersion = minVersion;
            this.maxVersion = maxVersion;
            this.platforms = platforms;
            this.badge = badge;
            this.title = title;
            this.subtitle = subtitle;
            this.updatedAtUnix = updatedAtUnix;
            this.videos = videos;
        }

        public string Id => id;
        public bool Enabled => enabled;
        public string MinVersion => minVersion;
        public string MaxVersion => maxVersion;
        public System.Collections.Generic.IReadOnlyList<string> Platforms => platforms;
        public string Badge => badge;
        public string Title => title;
        public string Subtitle => subtitle;
        public long UpdatedAtUnix => updatedAtUnix;
        public System.Collections.Generic.IReadOnlyList<ShowcaseVideo> Videos => videos;
    }
}
