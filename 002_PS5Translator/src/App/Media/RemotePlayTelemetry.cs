/*
 * Immutable records for remote play consoles: a console's address, name and pairing flag; its
 * reported state and running app; the outcome of a pairing attempt; and the list of paired
 * consoles with the active one. Constructors turn null strings into empty strings, so readers
 * never see null text. Credential and list references are stored as passed, nulls included.
 */
using System.Collections.Generic;
using PS5Translator.Core.RemotePlay;

namespace App.Media;

public sealed class ConsoleInfo
{
    public ConsoleInfo(string hostIp, string consoleName, bool isPaired)
    {
        HostIp = hostIp ?? string.Empty;
        ConsoleName = consoleName ?? string.Empty;
        IsPaired = isPaired;
    }

    public string HostIp { get; }
    public string ConsoleName { get; }
    public bool IsPaired { get; }
}

public sealed class ConsoleStatus
{
    public ConsoleStatus(string hostIp, int consoleState, string runningAppName)
    {
        HostIp = hostIp ?? string.Empty;
        ConsoleState = consoleState;
        RunningAppName = runningAppName ?? string.Empty;
    }

    public string HostIp { get; }
    public int ConsoleState { get; }
    public string RunningAppName { get; }
}

public sealed class PairingResult
{
    public PairingResult(int statusCode, Ps5PairingCredentials credentials, string errorMessage)
    {
        StatusCode = statusCode;
        Credentials = credentials;
        ErrorMessage = errorMessage ?? string.Empty;
    }

    public int StatusCode { get; }
    public Ps5PairingCredentials Credentials { get; }
    public string ErrorMessage { get; }
    /// <summary>
    /// Success needs both a zero status code and credentials; the object cast makes the null test a
    /// plain reference check that bypasses any overloaded equality operator on the credentials
    /// type.
    /// </summary>
    public bool Succeeded => StatusCode == 0 && (object)Credentials != null;
}

public sealed class ConsoleSelection
{
    public ConsoleSelection(
        IReadOnlyList<Ps5PairingCredentials> consoles,
        Ps5PairingCredentials activeSnapshot)
    {
        Consoles = consoles;
        ActiveSnapshot = activeSnapshot;
    }

    public IReadOnlyList<Ps5PairingCredentials> Consoles { get; }
    public Ps5PairingCredentials ActiveSnapshot { get; }
}
