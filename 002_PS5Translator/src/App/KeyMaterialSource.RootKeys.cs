namespace PronounGuides;

public static partial class KeyMaterialSource
{
    /// <summary>
    /// The per-user root key that sealed resources (ResourceCrypto tier 3) open with. The key
    /// material is not part of this build, so this always returns false and leaves the buffer
    /// cleared; ResourceCrypto then takes its own missing-resource fallback.
    /// </summary>
    public static bool TryDeriveCurrentUserRootKey(Span<byte> rootKey)
    {
        rootKey.Clear();
        return false;
    }

    /// <summary>
    /// The per-machine root key (ResourceCrypto tier 1). Not part of this build either: always
    /// false.
    /// </summary>
    public static bool TryDeriveCurrentMachineRootKey(Span<byte> rootKey)
    {
        rootKey.Clear();
        return false;
    }
}
