using System.Threading.Tasks;
using PS5Translator.Core.Security;

namespace App.LiveSession
{
    public sealed partial class UpdateManager
    {
        /// <summary>
        /// The heartbeat announced a newer version: runs a visible update check that prompts when
        /// the release is ready.
        /// </summary>
        private Task SendFollowUpAsync(TelemetryVersionHint hint)
            => CheckForUpdatesAsync(false, false, true);
    }
}
