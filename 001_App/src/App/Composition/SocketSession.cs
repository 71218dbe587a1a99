using System;

namespace App.Composition
{
    /// <summary>
    /// The speaker's socket-session slot. SubtitleSpeaker creates one and disposes it with itself;
    /// nothing else of it is used, so it holds nothing and disposing it does nothing.
    /// </summary>
    public sealed class SocketSession : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
