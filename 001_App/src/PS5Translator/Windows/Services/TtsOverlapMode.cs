/*
 * Three overlap modes; the default is Queue, the zero value.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using PS5Translator.Core.Translation;

namespace PS5Translator.Windows.Services;

public enum TtsOverlapMode
{
    Queue,
    Interrupt,
    Skip,
}
