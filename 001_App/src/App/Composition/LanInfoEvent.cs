namespace App.Composition;

/// <summary>
/// Published on the event bus when the TV source (capture mode 4) is chosen: the current game and
/// the LAN server's port. TvCompanionController answers it by auto-connecting the selected saved TV.
/// </summary>
public sealed record LanInfoEvent(string GameId, int LanPort);
