using System;
using System.Windows.Threading;
using Pipeline = global::DictionaryCatalog;
using global::PS5Translator.Core.Abstractions;
using global::PS5Translator.Core.LanServer;
using global::PS5Translator.Core.Modules.ScreenAr;
using global::PS5Translator.Core.Pipeline;
using global::PS5Translator.Core.Translation;

namespace App.Composition
{
    /// <summary>
    /// All members are readonly, so the set of sources and callbacks is fixed once built; each Func
    /// is read when invoked, giving the current value rather than a snapshot.
    /// </summary>
    public sealed class EventHub
    {
        /// <summary>
        /// WPF objects are usable only on their dispatcher's thread, so UI work must go through
        /// this.
        /// </summary>
        public readonly Dispatcher UiDispatcher;
        public readonly Pipeline.IOcrEngine Config;
        public readonly string Label;
        public readonly Func<string> ReadText;
        public readonly Func<string, GameGlossary> LoadGlossary;
        public readonly Func<IFrameSource> ReadSnapshot;
        public readonly Func<int> ReadCount;
        public readonly Func<bool> IsReady;
        public readonly Func<PixelRect> ReadRect;
        /// <summary>
        /// May return null, which callers must handle.
        /// </summary>
        public readonly Func<PixelRect?> ReadOptionalRect;
        public readonly Func<IntPtr> ReadHandle;
        public readonly Func<bool> IsEnabled;
        public readonly Func<SubtitleNormBoxDto> ReadSubtitleBox;
        public readonly Action<bool> SetVisible;
        public readonly Func<Pipeline.ClientHub> ReadState;
        public readonly Action<ScreenArOperationMode> ApplyMode;
        public readonly Action<bool, bool> SetFlags;
        public readonly Action<string, bool> NotifyText;
        public readonly Action<string> ShowMessage;
        public readonly Func<bool> IsPaused;
        public readonly Action<string> LogMessage;
        public readonly Action<TranslationLogEntry> AppendLogEntry;
        public readonly Action<string> ReportStatus;
        public readonly Action RequestRefresh;
        /// <summary>
        /// The translation service the screen-text tracker translates with (read on every use).
        /// </summary>
        public readonly Func<global::App.TranslationService> ReadTranslator;

        public EventHub(Dispatcher uiDispatcher, Pipeline.IOcrEngine config, string label, Func<string> readText, Func<string, GameGlossary> loadGlossary,
            Func<IFrameSource> readSnapshot, Func<int> readCount, Func<bool> isReady, Func<PixelRect> readRect, Func<PixelRect?> readOptionalRect,
            Func<IntPtr> readHandle, Func<bool> isEnabled, Func<SubtitleNormBoxDto> readSubtitleBox, Action<bool> setVisible, Func<Pipeline.ClientHub> readState,
            Action<ScreenArOperationMode> applyMode, Action<bool, bool> setFlags, Action<string, bool> notifyText, Action<string> showMessage, Func<bool> isPaused,
            Action<string> logMessage, Action<TranslationLogEntry> appendLogEntry, Action<string> reportStatus, Action requestRefresh,
            Func<global::App.TranslationService> readTranslator)
        {
            UiDispatcher = uiDispatcher;
            Config = config;
            Label = label;
            ReadText = readText;
            LoadGlossary = loadGlossary;
            ReadSnapshot = readSnapshot;
            ReadCount = readCount;
            IsReady = isReady;
            ReadRect = readRect;
            ReadOptionalRect = readOptionalRect;
            ReadHandle = readHandle;
            IsEnabled = isEnabled;
            ReadSubtitleBox = readSubtitleBox;
            SetVisible = setVisible;
            ReadState = readState;
            ApplyMode = applyMode;
            SetFlags = setFlags;
            NotifyText = notifyText;
            ShowMessage = showMessage;
            IsPaused = isPaused;
            LogMessage = logMessage;
            AppendLogEntry = appendLogEntry;
            ReportStatus = reportStatus;
            RequestRefresh = requestRefresh;
            ReadTranslator = readTranslator;
        }
    }
}
