/*
 * Declares a disposable audio output: set the sample format, write raw bytes, flush.
 */
using System;

namespace DictionaryCatalog;

public interface IAudioSink : IDisposable
{
    void SetFormat(int sampleRate, int channels);

    void Write(ReadOnlySpan<byte> samples);

    void Flush();
}
