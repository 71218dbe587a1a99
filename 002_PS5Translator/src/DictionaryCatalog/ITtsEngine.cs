/*
 * Declares a disposable TTS engine with ready, busy and loaded flags, health and diagnostic
 * events, and load, cancel and reset control. It offers two ways to synthesize: streaming audio
 * through a chunk callback, or returning one whole byte array.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DictionaryCatalog;

public interface ITtsEngine : IDisposable
{
    event Action<RuntimeHealth> OnHealthAlert;

    event Action<string> OnDiagnostic;

    bool IsReady { get; }

    bool IsBusy { get; }

    bool IsLoaded { get; }

    string ActiveBackend { get; }

    void Load();

    void Unload();

    /// <summary>
    /// A plain Load() call binds to the parameterless overload, because C# prefers the candidate
    /// that needs no default arguments filled in.
    /// </summary>
    void Load(bool force = false);

    void Cancel();

    Task WaitForReady(CancellationToken cancellationToken);

    void Reset();

    Task<SynthesisResult> SynthesizeStreaming(
        string text,
        string voice,
        double speed,
        Action<short[], int> onChunk,
        CancellationToken cancellationToken,
        long requestId = 0L,
        Action? onTurnAcquired = null);

    Task<byte[]> Synthesize(
        string text,
        string voice,
        double speed,
        bool normalize,
        CancellationToken cancellationToken,
        double volume = 1d,
        long requestId = 0L,
        Action? onTurnAcquired = null);
}
