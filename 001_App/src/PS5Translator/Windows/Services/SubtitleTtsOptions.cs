/*
 * Holds the subtitle text-to-speech settings as an immutable record, with a default for every
 * parameter that is left out.
 */
using System.Collections.Generic;
using PS5Translator.Core.Modules.Tts;

namespace PS5Translator.Windows.Services;

/// <summary>
/// DisabledVoiceIds defaults to null rather than an empty set, so readers must handle null.
/// VieNeuTier takes its enum's default value.
/// </summary>
public sealed record SubtitleTtsOptions(bool Enabled = false, TtsEngineMode Engine = TtsEngineMode.Standard, string GeminiVoiceName = "Zephyr", double SpeechRate = 1.2, double Volume = 1.1, bool SpeakSpeakerName = false, TtsOverlapMode OverlapMode = TtsOverlapMode.Queue, int QueueCatchUpPercent = 10, bool AutoSpeedUpLongLines = true, bool RouteAudioToTv = false, bool EnableMultiCharacterVoices = true, string ActiveGameId = "default", IReadOnlySet<string> DisabledVoiceIds = null, VieNeuQualityTier VieNeuTier = default);
