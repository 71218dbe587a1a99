/*
 * Pronoun enums for era convergence stage, tone and session era profile; convergence stages start
 * at 1, so default(EraConvergenceStage) is an unnamed 0.
 */
namespace PS5Translator.Core.Pronouns;

public enum EraConvergenceStage
{
    Initial = 1,
    Converging = 2,
    Converged = 3,
}

public enum PronounTone
{
    Neutral = 0,
    Formal = 1,
    Casual = 2,
    Intimate = 3,
}

public enum SessionEraProfile
{
    Default = 0,
    Classic = 1,
    Modern = 2,
    Futuristic = 3,
    Retro = 4,
    Minimal = 5,
    Custom = 6,
}
