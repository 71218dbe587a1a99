using System;
using System.Windows.Threading;
using Pipeline = global::c;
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
        public readonly Pipeline.OcrServiceBase Config;
        public readonly string Label;
        public readonly Func<string> ReadText;
        public readonly Func<string, GameGlossary> LoadGlossary;
        public readonly Func<Pipeline.CaptureSourceBase> ReadSnapshot;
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
        public readonly Func<Pipeline.LanServer2> ReadState;
        public readonly Action<ScreenArOperationMode> ApplyMode;
        public readonly Action<bool, bool> SetFlags;
        public readonly Action<string, bool> NotifyText;
        public readonly Action<string> ShowMessage;
        public readonly Func<bool> IsPaused;
        public readonly Action<string> LogMessage;
        public readonly Action<TranslationLogEntry> AppendLogEntry;
        public readonly Action<string> ReportStatus;
        public readonly Action RequestRefresh;
    }
}
