/*
 * Immutable result of UpdateCheckState.BuildUnlockPolicy: whether to keep the mandatory lock,
 * whether to reload dictionaries or stage a silent update after unlocking, and the release URL to
 * show.
 */
namespace App.Media;

public sealed class UnlockPolicy
{
    public UnlockPolicy(
        bool enforceMandatoryLock,
        bool reloadDictionariesAfterUnlock,
        bool triggerSilentUpdateStaging,
        string? resolvedStoreUrl)
    {
        EnforceMandatoryLock = enforceMandatoryLock;
        ReloadDictionariesAfterUnlock = reloadDictionariesAfterUnlock;
        TriggerSilentUpdateStaging = triggerSilentUpdateStaging;
        ResolvedStoreUrl = resolvedStoreUrl;
    }

    public bool EnforceMandatoryLock { get; }

    public bool ReloadDictionariesAfterUnlock { get; }

    public bool TriggerSilentUpdateStaging { get; }

    public string? ResolvedStoreUrl { get; }
}
