/*
 * Live-session enums for captured pixel layouts, display awake levels and game player shortcut
 * actions; zero is Unknown, Off or None.
 */
namespace PS5Translator.Core.Modules.LiveSession;

public enum CaptureRawPixelLayout
{
    Unknown = 0,
    Bgra = 1,
    Rgba = 2,
    Nv12 = 3,
    I420 = 4,
}

public enum DisplayAwakeLevel
{
    Off = 0,
    Dim = 1,
    On = 2,
}

public enum GamePlayerShortcutAction
{
    None = 0,
    Mute = 1,
    VolumeUp = 2,
    VolumeDown = 3,
    Pause = 4,
    Screenshot = 5,
    Exit = 6,
}
