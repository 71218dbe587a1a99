using System;
using System.IO;
using System.Text.Json;

namespace App.Composition
{
    /// <summary>
    /// Reads the voice config (JSON) that the neural voice server is started with.
    /// </summary>
    public static class VoiceConfigReader
    {
        public const int DefaultSampleRate = 22050;

        /// <summary>
        /// The sample rate is "audio.sample_rate", or a top-level "sample_rate". A missing or
        /// unreadable file, or a rate that is not a positive number, gives 22050 Hz.
        /// </summary>
        public static int ReadSampleRate(string configPath)
        {
            try
            {
                using FileStream stream = File.OpenRead(configPath);
                using JsonDocument document = JsonDocument.Parse(stream);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return DefaultSampleRate;
                }
                if (root.TryGetProperty("audio", out JsonElement audio) && audio.ValueKind == JsonValueKind.Object
                    && TryReadRate(audio, out int rate))
                {
                    return rate;
                }
                return TryReadRate(root, out rate) ? rate : DefaultSampleRate;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return DefaultSampleRate;
            }
        }

        private static bool TryReadRate(JsonElement element, out int rate)
        {
            rate = 0;
            return element.TryGetProperty("sample_rate", out JsonElement value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out rate)
                && rate > 0;
        }
    }
}
