/*
 * Immutable pairing of a tier key with a turbo-HD flag, fixed at construction and read through
 * getter-only properties.
 */
namespace ScreenTranslation;

public sealed class QualityTier
{
    private readonly string _tierKey;

    private readonly bool _isTurboHd;

    public string TierKey => _tierKey;

    public bool IsTurboHd => _isTurboHd;

    public QualityTier(string tierKey, bool isTurboHd)
    {
        _tierKey = tierKey;
        _isTurboHd = isTurboHd;
    }
}
