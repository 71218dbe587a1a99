/*
 * Tizen enums for the launch outcome and the choice of signature hash algorithm.
 */
namespace PS5Translator.Core.TvPackaging;

public enum TizenLaunchOutcome
{
    Launched = 0,
    Failed = 1,
    Pending = 2,
}

public enum TizenSignatureAlgorithm
{
    Sha256 = 0,
    Sha512 = 1,
}
