/*
 * Declares asynchronous OCR over raw BGRA pixel memory, sized by width, height and stride; the
 * language defaults to en-US.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PS5Translator.Core.Abstractions;

namespace DictionaryCatalog;

public interface IOcrEngine
{
    string Name { get; }

    bool IsAvailable { get; }

    Task<OcrResult> RecognizeText(
        ReadOnlyMemory<byte> bgraPixels,
        int width,
        int height,
        int stride,
        string language = "en-US",
        CancellationToken cancellationToken = default);
}
