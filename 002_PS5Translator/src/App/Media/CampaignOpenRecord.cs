/*
 * Immutable record of a campaign id and an OpenedManually flag, both fixed at construction and
 * exposed read-only without validation.
 */
namespace App.Media
{
    public sealed class CampaignOpenRecord
    {
        private readonly string campaignId;
        private readonly bool openedManually;

        public CampaignOpenRecord(string campaignId, bool openedManually)
        {
            this.campaignId = campaignId;
            this.openedManually = openedManually;
        }

        public string CampaignId => campaignId;
        public bool OpenedManually => openedManually;
    }
}
