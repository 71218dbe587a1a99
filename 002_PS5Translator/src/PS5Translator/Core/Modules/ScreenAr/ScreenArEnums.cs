/*
 * Screen AR enums for layout zones, column roles, menu guard transitions, block kinds, operation
 * modes, surface kinds, text alignment, scene categories and surface stability.
 */
namespace PS5Translator.Core.Modules.ScreenAr;

/// <summary>
/// Backed by byte, so each value takes one byte in fields and arrays.
/// </summary>
public enum BlockLayoutZone : byte
{
    Header = 0,
    Body = 1,
    Footer = 2,
    Sidebar = 3,
}

/// <summary>
/// Internal, like ScreenSceneCategory, so it is visible only within this assembly.
/// </summary>
internal enum DocumentColumnRole
{
    Label = 0,
    Value = 1,
    Total = 2,
    Note = 3,
}

public enum MenuGuardTransition : byte
{
    None = 0,
    Open = 1,
    Close = 2,
}

public enum ScreenArBlockKind
{
    Text = 0,
    Image = 1,
    Shape = 2,
    Button = 3,
    Icon = 4,
    Label = 5,
    Container = 6,
}

public enum ScreenArOperationMode
{
    Idle = 0,
    Scan = 1,
    Render = 2,
    Calibrate = 3,
}

public enum ScreenArSurfaceKind
{
    Flat = 0,
    Curved = 1,
    Overlay = 2,
}

public enum ScreenArTextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}

internal enum ScreenSceneCategory
{
    Menu = 0,
    Gameplay = 1,
    Loading = 2,
    Cutscene = 3,
    Inventory = 4,
    Map = 5,
    Dialogue = 6,
    Settings = 7,
}

public enum SurfaceStabilityStatus
{
    Unknown = 0,
    Stable = 1,
    Unstable = 2,
    Settling = 3,
}
