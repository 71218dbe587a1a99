/*
 * Immutable result of resolving the era for one turn: the convergence stage, a primary era, a
 * secondary era, an optional setting title, and a flag reporting that a session binding was
 * released.
 */
using PS5Translator.Core.Pronouns;

namespace PronounGuides;

public readonly struct PronounResolution
{
    private readonly EraConvergenceStage _stage;
    private readonly SessionEraProfile _primaryEra;
    private readonly SessionEraProfile _secondaryEra;
    private readonly string? _inferredSettingTitle;
    private readonly bool _reprobeTriggered;

    /// <summary>
    /// Only the stage and primary era are required; the rest default to Default, no title and no
    /// release, which is the shape of a plain converged result.
    /// </summary>
    public PronounResolution(
        EraConvergenceStage stage,
        SessionEraProfile primaryEra,
        SessionEraProfile secondaryEra = SessionEraProfile.Default,
        string? inferredSettingTitle = null,
        bool reprobeTriggered = false)
    {
        _stage = stage;
        _primaryEra = primaryEra;
        _secondaryEra = secondaryEra;
        _inferredSettingTitle = inferredSettingTitle;
        _reprobeTriggered = reprobeTriggered;
    }

    public EraConvergenceStage Stage => _stage;

    public SessionEraProfile PrimaryEra => _primaryEra;

    public SessionEraProfile SecondaryEra => _secondaryEra;

    public string? InferredSettingTitle => _inferredSettingTitle;

    public bool ReprobeTriggered => _reprobeTriggered;
}
