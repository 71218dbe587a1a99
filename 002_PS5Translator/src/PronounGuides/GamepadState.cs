using System.Buffers.Binary;

namespace PronounGuides;

/// <summary>
/// Snapshot of controller input: button mask, two triggers and two analog sticks.
/// </summary>
public struct GamepadState : IEquatable<GamepadState>
{
    /// <summary>
    /// Bits 14 and 15 (0xC000) are the stick presses; the chord needs both set.
    /// </summary>
    public uint Buttons;
    public byte LeftTrigger;
    public byte RightTrigger;
    public short LeftStickX;
    public short LeftStickY;
    public short RightStickX;
    public short RightStickY;

    /// <summary>True when both stick-press buttons (L3 and R3) are held.</summary>
    public bool IsL3R3ComboPressed => (Buttons & 0xC000u) == 0xC000u;

    /// <summary>
    /// Every field must match, so tiny stick movement makes snapshots unequal.
    /// </summary>
    public bool Equals(GamepadState other) =>
        Buttons == other.Buttons &&
        LeftTrigger == other.LeftTrigger &&
        RightTrigger == other.RightTrigger &&
        LeftStickX == other.LeftStickX &&
        LeftStickY == other.LeftStickY &&
        RightStickX == other.RightStickX &&
        RightStickY == other.RightStickY;
}
