using System;

namespace App.LiveSession;

/// <summary>
/// A service that can be switched on and off and tells listeners when its availability changes
/// (WindowsOcrService).
/// </summary>
public interface IAvailabilityProvider
{
    bool IsAvailable { get; }

    event EventHandler? AvailabilityChanged;

    void SetActive(bool enabled);

    bool GetActive();

    void NotifyChanged();
}
