using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using PronounGuides;

namespace App.LiveSession;

/// <summary>
/// The PC gamepad (XInput): polls the first connected controller on the window's dispatcher,
/// raises its state as the core's GamepadState when it changes (forwarded to a Remote Play
/// session) and raises OnL3R3ComboPressed when L3+R3 goes down together.
/// </summary>
public sealed class GameRegistry : IDisposable
{
    private const int MaxControllers = 4;
    private const uint ErrorSuccess = 0;

    private DispatcherTimer? _timer;
    private int _connectedIndex = -1;
    private bool _hasState;
    private GamepadState _lastState;

    public event Action? OnL3R3ComboPressed;
    public event Action<GamepadState>? OnControllerStateChanged;

    /// <summary>Starts polling at about 60 Hz on the window's dispatcher.</summary>
    public void StartPolling(Window window)
    {
        if (_timer != null)
        {
            return;
        }
        _timer = new DispatcherTimer(DispatcherPriority.Input, window.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    /// <summary>The connected controller's name, or null when none is connected.</summary>
    public string? GetCurrentName()
        => _connectedIndex >= 0 ? $"XInput controller {_connectedIndex + 1}" : null;

    /// <summary>A detail line for a controller name from GetCurrentName.</summary>
    public string? GetDetail(string name)
        => string.IsNullOrWhiteSpace(name) || _connectedIndex < 0 ? null : $"{name} (slot {_connectedIndex + 1}), L3+R3 opens menu translate";

    private void Poll()
    {
        if (!TryReadState(out var index, out var state))
        {
            _connectedIndex = -1;
            _hasState = false;
            return;
        }
        _connectedIndex = index;
        var mapped = XInputStateMapper.FromXInput(state.Gamepad.wButtons, state.Gamepad.bLeftTrigger, state.Gamepad.bRightTrigger,
            state.Gamepad.sThumbLX, state.Gamepad.sThumbLY, state.Gamepad.sThumbRX, state.Gamepad.sThumbRY);
        if (_hasState && mapped.Equals(_lastState))
        {
            return;
        }
        bool comboWasDown = _hasState && _lastState.IsL3R3ComboPressed;
        _lastState = mapped;
        _hasState = true;
        OnControllerStateChanged?.Invoke(mapped);
        if (mapped.IsL3R3ComboPressed && !comboWasDown)
        {
            OnL3R3ComboPressed?.Invoke();
        }
    }

    private bool TryReadState(out int index, out XInputState state)
    {
        // The last connected slot is tried first, then every slot.
        if (_connectedIndex >= 0 && SafeGetState(_connectedIndex, out state))
        {
            index = _connectedIndex;
            return true;
        }
        for (index = 0; index < MaxControllers; index++)
        {
            if (SafeGetState(index, out state))
            {
                return true;
            }
        }
        index = -1;
        state = default;
        return false;
    }

    private static bool SafeGetState(int index, out XInputState state)
    {
        try
        {
            return XInputGetState((uint)index, out state) == ErrorSuccess;
        }
        catch (DllNotFoundException)
        {
            state = default;
            return false;
        }
    }

    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint dwPacketNumber;
        public XInputGamepad Gamepad;
    }

    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint dwUserIndex, out XInputState pState);
}
