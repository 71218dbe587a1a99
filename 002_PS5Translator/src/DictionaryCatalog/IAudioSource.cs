using System;
using System.Threading;
using System.Threading.Tasks;

namespace DictionaryCatalog;

/// <summary>
/// A capture source that delivers PCM16 mono audio at 16 kHz in chunks.
/// </summary>
public interface IAudioSource
{
    /// <summary>
    /// True when the capture leaves out this process's own playback.
    /// </summary>
    bool ExcludesSelfAudio { get; }

    event Action<byte[]>? OnPcm16Mono16kChunk;

    /// <summary>Capture status lines (device format, fallbacks) for the log.</summary>
    event Action<string>? OnDiagnostic;

    Task StartAsync(CancellationToken token = default);

    Task StopAsync(CancellationToken token = default);
}
