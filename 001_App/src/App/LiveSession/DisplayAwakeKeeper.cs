using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using PS5Translator.Core.Modules.LiveSession;

namespace App.LiveSession;

/// <summary>
/// Applies a display-awake level to Windows (SetThreadExecutionState). The state belongs to the
/// thread that sets it, so every change runs on the given dispatcher's thread.
/// </summary>
public sealed class DisplayAwakeKeeper : IDisposable
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    private readonly Dispatcher _dispatcher;

    public DisplayAwakeKeeper(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>On keeps the display and system awake, Dim only the system, Off releases both.</summary>
    public void Apply(DisplayAwakeLevel level)
    {
        uint flags = level switch
        {
            DisplayAwakeLevel.On => ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED,
            DisplayAwakeLevel.Dim => ES_CONTINUOUS | ES_SYSTEM_REQUIRED,
            _ => ES_CONTINUOUS
        };
        if (_dispatcher == null || _dispatcher.CheckAccess())
        {
            SetThreadExecutionState(flags);
        }
        else
        {
            _dispatcher.BeginInvoke(() => SetThreadExecutionState(flags));
        }
    }

    public void Dispose()
    {
        Apply(DisplayAwakeLevel.Off);
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
