/*
 * Bit-flag hotkey modifiers that combine with OR, so Control|Shift is 5.
 */
using System;

namespace PS5Translator.Core.Input;

[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}
