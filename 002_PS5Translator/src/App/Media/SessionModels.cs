/*
 * Immutable data holders for a media session: a failure reason, the game with its LAN port, run
 * and mode flags, and pairing details for the active host. Each type takes every value in its
 * constructor and exposes it through a read-only property.
 */
namespace App.Media
{
    public sealed class FailureInfo
    {
        private readonly string _reason;

        public FailureInfo(string reason)
        {
            // A null reason becomes an empty string, so Reason is never null.
            _reason = reason ?? string.Empty;
        }

        public string Reason
        {
            get { return _reason; }
        }
    }

    public sealed class GameSession
    {
        private readonly string _gameId;
        private readonly int _lanPort;

        public GameSession(string gameId, int lanPort)
        {
            _gameId = gameId ?? string.Empty;
            // The port is stored as given, with no range check, so zero or negative values pass
            // through unchanged.
            _lanPort = lanPort;
        }

        public string GameId
        {
            get { return _gameId; }
        }

        public int LanPort
        {
            get { return _lanPort; }
        }
    }

    public sealed class SessionState
    {
        private readonly bool _isRunning;
        private readonly bool _hasExplicitGame;
        private readonly bool _isPlayStationMode;

        /// <summary>
        /// isPlayStationMode defaults to true, so new SessionState(true, false) yields a running
        /// state in PlayStation mode.
        /// </summary>
        public SessionState(bool isRunning, bool hasExplicitGame, bool isPlayStationMode = true)
        {
            _isRunning = isRunning;
            _hasExplicitGame = hasExplicitGame;
            _isPlayStationMode = isPlayStationMode;
        }

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        public bool HasExplicitGame
        {
            get { return _hasExplicitGame; }
        }

        public bool IsPlayStationMode
        {
            get { return _isPlayStationMode; }
        }
    }

    public sealed class PairingInfo
    {
        private readonly int _pairedCount;
        private readonly string _activeHostName;
        private readonly string _activeHostIp;

        public PairingInfo(int pairedCount, string activeHostName, string activeHostIp)
        {
            // The count is not checked against the host fields, and both host strings turn null
            // into empty.
            _pairedCount = pairedCount;
            _activeHostName = activeHostName ?? string.Empty;
            _activeHostIp = activeHostIp ?? string.Empty;
        }

        public int PairedCount
        {
            get { return _pairedCount; }
        }

        public string ActiveHostName
        {
            get { return _activeHostName; }
        }

        public string ActiveHostIp
        {
            get { return _activeHostIp; }
        }
    }
}
