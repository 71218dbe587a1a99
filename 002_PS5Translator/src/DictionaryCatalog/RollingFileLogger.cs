/*
 * Collects log text in memory after passing it through App.SecretRedactor.RedactSecrets, then
 * appends it to a UTF-8 file without a byte-order mark. The buffer is written out either at once,
 * when it reaches the character threshold, or by a one-shot timer after a delay. Flush takes the
 * buffered text under the buffer lock and writes it under a separate file lock. Before each append
 * the chunk is cut down to the byte limit, keeping its tail. If the existing file plus the chunk
 * would pass that limit, the file is first moved to the rotated path, replacing any earlier
 * rotated file. File errors are swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DictionaryCatalog
{
    public sealed class RollingFileLogger : IDisposable
    {
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly string _logFilePath;
        private readonly string _rotatedFilePath;
        private readonly long _maxBytes;
        private readonly int _flushDelayMs;
        private readonly int _flushThresholdChars;

        private readonly object _bufferLock = new object();
        private readonly object _fileLock = new object();
        private readonly StringBuilder _buffer = new StringBuilder(4096);
        private readonly Timer _flushTimer;

        private bool _timerArmed;
        private bool _disposed;

        public RollingFileLogger(string path, long maxBytes = 2L * 1024L * 1024L, int flushDelayMs = 20000, int flushThresholdChars = 16 * 1024)
        {
            _logFilePath = path ?? string.Empty;
            // The rotated path is the log path plus a fixed suffix; it stays empty when the log
            // path is blank, and then no move happens.
            _rotatedFilePath = string.IsNullOrWhiteSpace(_logFilePath) ? string.Empty : _logFilePath + global::Support.HashHelper.LookupString(5082, 117127, 4, -405007097);
            // Clamps the settings: the byte limit is at least 1024, the delay at least 50 ms and
            // the threshold at least 1 character.
            _maxBytes = maxBytes >= 1024L ? maxBytes : 1024L;
            _flushDelayMs = flushDelayMs >= 50 ? flushDelayMs : 50;
            _flushThresholdChars = flushThresholdChars >= 1 ? flushThresholdChars : 1;
            // Due time and period of -1 create the timer disarmed; the static delegate is built
            // once and shared by every instance, and this logger is passed as its state.
            _flushTimer = new Timer(TimerCallbackHolder.Callback ??= new TimerCallback(OnTimer), this, -1, -1);
        }

        public string LogFilePath { get { return _logFilePath; } }

        public void WriteLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            Write(line + Environment.NewLine);
        }

        public void Write(string message)
        {
            // With a blank path the logger does nothing, and text is dropped rather than buffered.
            if (string.IsNullOrEmpty(message) || string.IsNullOrWhiteSpace(_logFilePath)) return;
            string text = global::App.SecretRedactor.RedactSecrets(message);
            bool shouldFlushNow = false;
            bool shouldArmTimer = false;
            lock (_bufferLock)
            {
                if (_disposed) return;
                _buffer.Append(text);
                // With the default threshold of 16384 characters, the write that brings the buffer
                // to that size flushes it on the caller's thread.
                if (_buffer.Length >= _flushThresholdChars)
                {
                    shouldFlushNow = true;
                    _timerArmed = false;
                }
                else if (!_timerArmed)
                {
                    _timerArmed = true;
                    shouldArmTimer = true;
                }
            }
            // Flushing and timer changes run outside the buffer lock, so other writers are not
            // held up by file I/O.
            if (shouldFlushNow) { DisarmTimer(); Flush(); return; }
            if (shouldArmTimer) ArmTimer();
        }

        public void EnsureFileExists(string initialContent = null)
        {
            // Pending text is written first; initialContent is used only when the file still does
            // not exist afterwards.
            Flush();
            if (string.IsNullOrWhiteSpace(_logFilePath)) return;
            try
            {
                string text;
                lock (_fileLock)
                {
                    text = Path.GetDirectoryName(_logFilePath);
                    if (!string.IsNullOrEmpty(text)) Directory.CreateDirectory(text);
                    if (!File.Exists(_logFilePath)) File.WriteAllText(_logFilePath, initialContent ?? string.Empty, Utf8NoBom);
                }
            }
            catch {}
        }

        public void Flush()
        {
            string text = DrainBuffer();
            if (text.Length == 0 || string.IsNullOrWhiteSpace(_logFilePath)) return;
            try
            {
                lock (_fileLock)
                {
                    AppendToFile(text);
                }
            }
            catch {}
        }

        public void Dispose()
        {
            lock (_bufferLock)
            {
                if (_disposed) return;
                // Setting the flag under the lock makes later Write calls return early, so the
                // final Flush below sees the last of the text.
                _disposed = true;
                _timerArmed = false;
            }
            try { _flushTimer.Dispose(); } catch {}
            Flush();
        }

        internal static string TrimToByteLimit(string content, long maxBytes)
        {
            int byteCount = Utf8NoBom.GetByteCount(content);
            // Text of four characters or fewer is returned even when it exceeds the limit.
            if (byteCount <= maxBytes || content.Length <= 4) return content;
            // Example: 1000 characters, 2000 bytes, limit 1024 gives keep = min(999, max(64,
            // 1000*1024/2000 = 512)) = 512, so the cut starts at index 488.
            int num = (int)Math.Min(content.Length - 1, Math.Max(64L, (long)content.Length * maxBytes / Math.Max(1, byteCount)));
            int num2 = content.Length - num;
            int num3 = content.IndexOf('\n', num2);
            // Moves the start forward to just past the next newline, so the kept text begins on a
            // whole line.
            if (num3 >= 0 && num3 + 1 < content.Length) num2 = num3 + 1;
            string text = content.Substring(num2);
            while (text.Length > 64 && Utf8NoBom.GetByteCount(text) > maxBytes)
            {
                int num4 = text.Length / 2;
                // Each pass cuts at the first newline after a quarter of the text, or at the
                // halfway point if there is none.
                int num5 = text.IndexOf('\n', num4 / 2);
                text = ((num5 >= 0 && num5 + 1 < text.Length) ? text.Substring(num5 + 1) : text.Substring(num4));
            }
            return text;
        }

        internal static bool ShouldRotate(long currentLength, int incomingBytes, long maxBytes)
        {
            // A missing or empty file is never rotated.
            if (currentLength <= 0L) return false;
            return currentLength + incomingBytes > maxBytes;
        }

        private string DrainBuffer()
        {
            string result;
            lock (_bufferLock)
            {
                // Clearing the flag lets the next Write arm the timer again.
                _timerArmed = false;
                if (_buffer.Length == 0) return string.Empty;
                string text = _buffer.ToString();
                _buffer.Clear();
                result = text;
            }
            return result;
        }

        private void AppendToFile(string content)
        {
            string text = Path.GetDirectoryName(_logFilePath);
            if (!string.IsNullOrEmpty(text)) Directory.CreateDirectory(text);
            string value = TrimToByteLimit(content, _maxBytes);
            byte[] bytes = Utf8NoBom.GetBytes(value);
            FileInfo fileInfo = new FileInfo(_logFilePath);
            if (ShouldRotate(fileInfo.Exists ? fileInfo.Length : 0L, bytes.Length, _maxBytes))
            {
                // Overwrite is true, so only one earlier file is kept.
                if (!string.IsNullOrEmpty(_rotatedFilePath)) File.Move(_logFilePath, _rotatedFilePath, true);
            }
            // FileShare.ReadWrite lets other readers open the file during the append; the buffer
            // size is held between 4096 and 65536 bytes.
            using (FileStream fileStream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, Math.Max(4096, Math.Min(65536, bytes.Length))))
            {
                fileStream.Write(bytes, 0, bytes.Length);
            }
        }

        private void ArmTimer()
        {
            try { _flushTimer.Change(_flushDelayMs, -1); } catch {}
        }

        private void DisarmTimer()
        {
            try { _flushTimer.Change(-1, -1); } catch {}
        }

        /// <summary>
        /// The callback is static and recovers the instance from the timer state.
        /// </summary>
        private static void OnTimer(object state)
        {
            RollingFileLogger logger = state as RollingFileLogger;
            if (logger != null) logger.Flush();
        }

        private static class TimerCallbackHolder
        {
            public static TimerCallback Callback;
        }
    }
}
