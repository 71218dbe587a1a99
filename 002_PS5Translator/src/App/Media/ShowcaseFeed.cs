/*
 * Immutable snapshot of a showcase feed: a revision string, its campaigns and a Unix-seconds time
 * stamped by the parser. Empty is a single shared instance with revision "0", no campaigns and
 * time 0. The client returns it whenever fetching, caching or parsing yields nothing usable.
 */
namespace App.Media
{
    public sealed class ShowcaseFeed
    {
        private readonly string revision;
        private readonly System.Collections.Generic.IReadOnlyList<ShowcaseCampaign> campaigns;
        private readonly long fetchedAtUnix;
        /// <summary>
        /// Created once, so every read of Empty returns this same object.
        /// </summary>
        private static readonly ShowcaseFeed empty = new ShowcaseFeed
        (
            "0",
            System.Array.Empty<ShowcaseCampaign>(),
            0L
        );

        public ShowcaseFeed(string revision, System.Collections.Generic.IReadOnlyList<ShowcaseCampaign> campaigns, long fetchedAtUnix)
        {
            this.revision = revision;
            this.campaigns = campaigns;
            this.fetchedAtUnix = fetchedAtUnix;
        }

        public string Revision => revision;
        public System.Collections.Generic.IReadOnlyList<ShowcaseCampaign> Campaigns => campaigns;
        public long FetchedAtUnix => fetchedAtUnix;
        public static ShowcaseFeed Empty => empty;
    }
}
