using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using PS5Translator.Core.Input;

namespace App.LiveSession;

/// <summary>
/// Which of the three requested hotkeys Windows accepted. A slot that was requested and not
/// registered is taken by another program (or by another slot).
/// </summary>
public sealed record HotkeyRegistrationReport(
    bool SelectRoiRequested,
    bool SelectRoiRegistered,
    bool MenuTranslateRequested,
    bool MenuTranslateRegistered,
    bool QuickTranslateRequested,
    bool QuickTranslateRegistered)
{
    public static readonly HotkeyRegistrationReport None = new(false, false, false, false, false, false);
}

/// <summary>
/// The window's global hotkeys (select ROI, menu translate, quick ROI translate), registered with
/// RegisterHotKey on the main window's handle and raised from its message hook.
/// </summary>
public sealed class ConversionService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const int SelectRoiId = 0x5301;
    private const int MenuTranslateId = 0x5302;
    private const int QuickTranslateId = 0x5303;

    private HwndSource? _source;
    private IntPtr _handle;
    private string _selectRoiSpec = string.Empty;
    private string _menuTranslateSpec = string.Empty;
    private string _quickTranslateSpec = string.Empty;

    public event Action? OnSelectRoiPressed;
    public event Action? OnMenuTranslatePressed;
    public event Action? OnQuickRoiTranslatePressed;

    /// <summary>The report of the last registration; all false while suspended or before the first.</summary>
    public HotkeyRegistrationReport LastReport { get; private set; } = HotkeyRegistrationReport.None;

    /// <summary>Attaches to the window's handle and registers the three specs.</summary>
    public HotkeyRegistrationReport Attach(Window window, string selectRoiSpec, string menuTranslateSpec, string quickTranslateSpec)
    {
        if (_source == null)
        {
            _handle = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(_handle);
            _source?.AddHook(WndProc);
        }
        return Register(selectRoiSpec, menuTranslateSpec, quickTranslateSpec);
    }

    /// <summary>Replaces the registered hotkeys with the three specs (an empty spec leaves its slot free).</summary>
    public HotkeyRegistrationReport Register(string selectRoiSpec, string menuTranslateSpec, string quickTranslateSpec)
    {
        _selectRoiSpec = selectRoiSpec ?? string.Empty;
        _menuTranslateSpec = menuTranslateSpec ?? string.Empty;
        _quickTranslateSpec = quickTranslateSpec ?? string.Empty;
        return Reregister();
    }

    /// <summary>Suspends all hotkeys (while a new combination is being recorded).</summary>
    public void Suspend()
    {
        UnregisterAll();
        LastReport = HotkeyRegistrationReport.None;
    }

    /// <summary>Registers the current specs again and returns the report.</summary>
    public HotkeyRegistrationReport Reregister()
    {
        UnregisterAll();
        var (roiRequested, roiRegistered) = Register(SelectRoiId, _selectRoiSpec);
        var (menuRequested, menuRegistered) = Register(MenuTranslateId, _menuTranslateSpec);
        var (quickRequested, quickRegistered) = Register(QuickTranslateId, _quickTranslateSpec);
        LastReport = new HotkeyRegistrationReport(roiRequested, roiRegistered, menuRequested, menuRegistered, quickRequested, quickRegistered);
        return LastReport;
    }

    private (bool Requested, bool Registered) Register(int id, string spec)
    {
        if (string.IsNullOrWhiteSpace(spec) || !HotkeyBinding.TryParse(spec, out var binding, out _) || binding == null)
        {
            return (false, false);
        }
        if (_handle == IntPtr.Zero)
        {
            return (true, false);
        }
        return (true, RegisterHotKey(_handle, id, binding.Win32Modifiers, binding.Win32VirtualKey));
    }

    private void UnregisterAll()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }
        UnregisterHotKey(_handle, SelectRoiId);
        UnregisterHotKey(_handle, MenuTranslateId);
        UnregisterHotKey(_handle, QuickTranslateId);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotkey)
        {
            return IntPtr.Zero;
        }
        switch (wParam.ToInt32())
        {
            case SelectRoiId:
                OnSelectRoiPressed?.Invoke();
                handled = true;
                break;
            case MenuTranslateId:
                OnMenuTranslatePressed?.Invoke();
                handled = true;
                break;
            case QuickTranslateId:
                OnQuickRoiTranslatePressed?.Invoke();
                handled = true;
                break;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
        _source = null;
        _handle = IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
