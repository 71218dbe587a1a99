/*
 * Decides whether pass 2 should be skipped, based on a stream of pass-1 results. Each Observe call
 * feeds one frame's pass-1 text and outcome flags. A run of distinct usable pass-1 texts switches
 * pass 2 off, and a run of frames where pass 2 succeeded while pass 1 gave nothing usable switches
 * it back on. Text equal or similar to the previous text is ignored, so a static screen advances
 * neither run. All state is guarded by one lock.
 */
namespace App
{
    public sealed class PassSuppressor
    {
        private readonly object _syncRoot = new();
        private readonly int _streakThreshold;

        private bool _isPass2Suppressed;
        private int _consecutiveMissCount;
        private string _lastPass1Meaningful = string.Empty;

        private int _pass1MeaningfulStreak;

        /// <summary>
        /// Starts far in the past so the first empty-text miss is not held back by the 450 ms
        /// spacing.
        /// </summary>
        private long _lastStreakAdvanceMs = -10000;

        public PassSuppressor(int streakThreshold = 3)
        {
            // Values below 2 are raised to 2, so a single observation can never flip the state.
            _streakThreshold = Math.Max(2, streakThreshold);
        }

        public bool IsPass2Suppressed
        {
            get
            {
                lock (_syncRoot)
                {
                    return _isPass2Suppressed;
                }
            }
        }

        public int StreakThreshold => _streakThreshold;

        public void Reset()
        {
            lock (_syncRoot)
            {
                _isPass2Suppressed = false;
                _consecutiveMissCount = 0;
                _pass1MeaningfulStreak = 0;
                _lastPass1Meaningful = string.Empty;
                _lastStreakAdvanceMs = -10000;
            }
        }

        public bool Observe(
            string? pass1Meaningful,
            bool hasUsablePass1,
            bool pass2Succeeded,
            long nowMs)
        {
            // Null and whitespace-only text both become empty and take the empty-text branch.
            string normalized = pass1Meaningful?.Trim() ?? string.Empty;
            lock (_syncRoot)
            {
                if (normalized.Length == 0)
                {
                    // Empty text counts as a miss only while pass 2 is suppressed, only when pass
                    // 2 succeeded, and at most once per 450 ms of nowMs. With threshold 3, misses
                    // at 0, 450 and 900 ms re-enable pass 2, but a third miss at 800 ms would be
                    // ignored.
                    if (_isPass2Suppressed && pass2Succeeded && nowMs - _lastStreakAdvanceMs >= 450)
                    {
                        _lastStreakAdvanceMs = nowMs;
                        _consecutiveMissCount++;
                        _pass1MeaningfulStreak = 0;
                        if (_consecutiveMissCount >= _streakThreshold)
                        {
                            _isPass2Suppressed = false;
                        }
                    }

                    return _isPass2Suppressed;
                }

                // A repeat, whether exact ignoring case or judged similar, returns the current
                // state and leaves the stored text and both counters unchanged.
                if (_lastPass1Meaningful.Length > 0
                    && (string.Equals(_lastPass1Meaningful, normalized, StringComparison.OrdinalIgnoreCase)
                        || DuplicateTextFilter.AreSimilar(_lastPass1Meaningful, normalized, 0.86, 0.85, 0.72)))
                {
                    return _isPass2Suppressed;
                }

                // Stored before the flags are checked, so the next comparison is against this text
                // even if it counted toward neither run.
                _lastPass1Meaningful = normalized;
                // A usable distinct text extends the streak and clears the misses. With threshold
                // 3, the third such text in a row suppresses pass 2.
                if (hasUsablePass1)
                {
                    _pass1MeaningfulStreak++;
                    _consecutiveMissCount = 0;
                    if (_pass1MeaningfulStreak >= _streakThreshold)
                    {
                        _isPass2Suppressed = true;
                    }
                }
                else if (pass2Succeeded)
                {
                    // A miss on non-empty text is not rate-limited and does not update the 450 ms
                    // timestamp, unlike the empty-text branch.
                    _consecutiveMissCount++;
                    _pass1MeaningfulStreak = 0;
                    if (_consecutiveMissCount >= _streakThreshold)
                    {
                        _isPass2Suppressed = false;
                    }
                }

                return _isPass2Suppressed;
            }
        }
    }
}
