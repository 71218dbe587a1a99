/*
 * Bundles the UI dispatcher, OCR engine, a label and a set of callbacks into one immutable object
 * that ControllerHost hands to PipelineController. Every field is readonly and set once by the
 * constructor, so the hub's wiring cannot change after construction. The callbacks are delegates
 * rather than values, so each call reads or changes the owner's state at that moment instead of a
 * snapshot taken when the hub was built.
 */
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
    public sealed class EventHub
    {
        /// <summary>
        /// Kept with the callbacks so code holding the hub can marshal work onto the UI thread
        /// through this Dispatcher.
        /// </summary>
        public readonly Dispatcher UiDispatcher;
        /// <summary>
        /// Pipeline here is the alias for the DictionaryCatalog namespace, so this IOcrEngine and
        /// the ClientHub below come from there, not from PS5Translator.Core.Pipeline.
        /// </summary>
        public readonly Pipeline.IOcrEngine OcrEngine;
        public readonly string Label;
        /// <summary>
        /// Getters such as this one run on demand, so repeated calls may return different results
        /// as the owner's state changes.
        /// </summary>
        public readonly Func<string> ResolveGameId;
        public readonly Func<string, GameGlossary> LoadGlossary;
        public readonly Func<IFrameSource> GetActiveFrameSource;
        public readonly Func<int> GetPlayMode;
        public readonly Func<bool> IsDesktopOverlayVisible;
        public readonly Func<PixelRect> GetCaptureRegion;
        /// <summary>
        /// The nullable result lets the owner report that no video stage bounds are available, so
        /// callers must handle null.
        /// </summary>
        public readonly Func<PixelRect?> GetVideoStageBounds;
        public readonly Func<IntPtr> GetCaptureHandle;
        public readonly Func<bool> IsMenuTranslateBusy;
        public readonly Func<SubtitleNormBoxDto> GetActiveSubtitleBox;
        /// <summary>
        /// Setters such as this one push changes back to the owner instead of returning data, and
        /// the hub keeps no state of its own for them.
        /// </summary>
        public readonly Action<bool> SetSubtitlesEnabled;
        public readonly Func<Pipeline.ClientHub> GetActiveLanServer;
        public readonly Action<ScreenArOperationMode> ApplyScreenArMode;
        public readonly Action<bool, bool> SetMenuTranslateState;
        public readonly Action<string, bool> ShowTransientNotice;
        public readonly Action<string> ShowMessage;
        public readonly Func<bool> IsPaused;
        public readonly Action<string> LogMessage;
        public readonly Action<TranslationLogEntry> AppendLogEntry;
        public readonly Action<string> ReportTvStatus;
        public readonly Action RefreshDesktopOverlay;
        /// <summary>
        /// The translation service the screen-text tracker translates with (read on every use).
        /// </summary>
        public readonly Func<global::App.TranslationService> GetTranslationService;

        /// <summary>
        /// Stores every argument as given, without null checks, so a null delegate fails only when
        /// it is invoked, not here.
        /// </summary>
        public EventHub(Dispatcher uiDispatcher, Pipeline.IOcrEngine ocrEngine, string label, Func<string> resolveGameId, Func<string, GameGlossary> loadGlossary,
            Func<IFrameSource> getActiveFrameSource, Func<int> getPlayMode, Func<bool> isDesktopOverlayVisible, Func<PixelRect> getCaptureRegion, Func<PixelRect?> getVideoStageBounds,
            Func<IntPtr> getCaptureHandle, Func<bool> isMenuTranslateBusy, Func<SubtitleNormBoxDto> getActiveSubtitleBox, Action<bool> setSubtitlesEnabled, Func<Pipeline.ClientHub> getActiveLanServer,
            Action<ScreenArOperationMode> applyScreenArMode, Action<bool, bool> setMenuTranslateState, Action<string, bool> showTransientNotice, Action<string> showMessage, Func<bool> isPaused,
            Action<string> logMessage, Action<TranslationLogEntry> appendLogEntry, Action<string> reportTvStatus, Action refreshDesktopOverlay,
            Func<global::App.TranslationService> getTranslationService)
        {
            UiDispatcher = uiDispatcher;
            OcrEngine = ocrEngine;
            Label = label;
            ResolveGameId = resolveGameId;
            LoadGlossary = loadGlossary;
            GetActiveFrameSource = getActiveFrameSource;
            GetPlayMode = getPlayMode;
            IsDesktopOverlayVisible = isDesktopOverlayVisible;
            GetCaptureRegion = getCaptureRegion;
            GetVideoStageBounds = getVideoStageBounds;
            GetCaptureHandle = getCaptureHandle;
            IsMenuTranslateBusy = isMenuTranslateBusy;
            GetActiveSubtitleBox = getActiveSubtitleBox;
            SetSubtitlesEnabled = setSubtitlesEnabled;
            GetActiveLanServer = getActiveLanServer;
            ApplyScreenArMode = applyScreenArMode;
            SetMenuTranslateState = setMenuTranslateState;
            ShowTransientNotice = showTransientNotice;
            ShowMessage = showMessage;
            IsPaused = isPaused;
            LogMessage = logMessage;
            AppendLogEntry = appendLogEntry;
            ReportTvStatus = reportTvStatus;
            RefreshDesktopOverlay = refreshDesktopOverlay;
            GetTranslationService = getTranslationService;
        }
    }
}
