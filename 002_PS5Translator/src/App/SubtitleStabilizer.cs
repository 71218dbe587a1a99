/*
 * Turns a stream of raw subtitle text readings into single StableSubtitleEvents, one per settled
 * line. Observe is fed each reading and tracks one candidate: a reading that extends the candidate
 * restarts its wait, a similar reading keeps it, and any other text starts a new candidate. A
 * candidate is emitted once it has stayed unchanged for the delay, or at once through the fast
 * path. EmitIfStable can be polled to flush a candidate when no new reading arrives. Each emission
 * takes the next id from the shared counter, which IsCurrentSequence compares against.
 */
namespace App;

using System;
using System.Threading;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Text;

public sealed class SubtitleStabilizer
{
	private readonly TimeSpan _stabilizationDelay;

	/// <summary>
	/// Extra wait for lines that SpeakerParser.IsNarrationLine flags; while this is zero no line is
	/// flagged at all.
	/// </summary>
	private TimeSpan _softGlitchExtraHold;

	private readonly double _fastPathMinConfidence;

	private string _text;

	private SubtitleNormBoxDto _box;

	/// <summary>
	/// Moves only when the text gets longer, so a reading with the same or shorter text does not
	/// restart the wait.
	/// </summary>
	private DateTimeOffset _lastGrowthAt;

	/// <summary>
	/// Start of the current candidate; forced soft-glitch lines measure their hold from here rather
	/// than from the last growth.
	/// </summary>
	private DateTimeOffset _firstSeenAt;

	private bool _isSoftGlitch;

	private bool _hasGrown;

	/// <summary>
	/// Blocks a second emission of the same candidate until a new candidate starts or Reset runs.
	/// </summary>
	private bool _emitted;

	private ulong _sequenceId;

	public TimeSpan StabilizationDelay => this._stabilizationDelay;

	public TimeSpan SoftGlitchExtraHold
	{
		get
		{
			return this._softGlitchExtraHold;
		}
		set
		{
			this._softGlitchExtraHold = value;
		}
	}

	public double FastPathMinConfidence => this._fastPathMinConfidence;

	public SubtitleStabilizer(TimeSpan? stabilizationDelay = null, double fastPathMinConfidence = 0.85, TimeSpan? softGlitchExtraHold = null)
	{
		this._stabilizationDelay = stabilizationDelay ?? TimeSpan.FromMilliseconds(65.0);
		this.SoftGlitchExtraHold = softGlitchExtraHold ?? TimeSpan.Zero;
		this._fastPathMinConfidence = fastPathMinConfidence;
	}

	public ulong CurrentSequenceId => System.Threading.Volatile.Read(ref this._sequenceId);

	public ulong NextSequenceId()
	{
		return System.Threading.Interlocked.Increment(ref this._sequenceId);
	}

	public string GetUnemittedText()
	{
		if (!this._emitted)
		{
			return this._text;
		}
		return null;
	}

	public SubtitleNormBoxDto GetPendingBox()
	{
		return this._box;
	}

	/// <summary>
	/// Ids handed out by Increment start at 1, so 0 means no sequence and never matches.
	/// </summary>
	public bool IsCurrentSequence(ulong sequenceId)
	{
		if (sequenceId != 0)
		{
			return sequenceId == System.Threading.Volatile.Read(ref this._sequenceId);
		}
		return false;
	}

	/// <summary>
	/// Leaves the sequence counter and timestamps untouched, so ids keep rising across resets.
	/// </summary>
	public void Reset()
	{
		this._text = null;
		this._box = null;
		this._isSoftGlitch = false;
		this._hasGrown = false;
		this._emitted = false;
	}

	public StableSubtitleEvent? Observe(string? rawText, double confidence, DateTimeOffset now, SubtitleNormBoxDto box = null, bool forceFastPath = false)
	{
		if (string.IsNullOrWhiteSpace(rawText))
		{
			// A blank reading drops the candidate, so the same text seen again afterwards counts
			// as a new line.
			if (this._text != null)
			{
				this._text = null;
				this._box = null;
				this._isSoftGlitch = false;
				this._hasGrown = false;
				this._emitted = false;
			}
			return null;
		}
		string text = rawText.Trim();
		bool flag = this.SoftGlitchExtraHold > TimeSpan.Zero && SpeakerParser.IsNarrationLine(text);
		if (this._text == null)
		{
			this._text = text;
			this._box = box;
			this._lastGrowthAt = now;
			this._firstSeenAt = now;
			this._isSoftGlitch = flag;
			this._hasGrown = false;
			this._emitted = false;
			// Narration lines never take the fast path and always wait.
			if (!flag && (forceFastPath || this.QualifiesForFastPath(text, confidence)))
			{
				this._emitted = true;
				return new StableSubtitleEvent(System.Threading.Interlocked.Increment(ref this._sequenceId), text, WasFastPath: true, this._box);
			}
			return null;
		}
		if (string.Equals(this._text, text, StringComparison.Ordinal))
		{
			if (box != null)
			{
				this._box = box;
			}
			TimeSpan timeSpan = ((!this._isSoftGlitch) ? (forceFastPath ? TimeSpan.Zero : this.StabilizationDelay) : (forceFastPath ? this.SoftGlitchExtraHold : (this.StabilizationDelay + this.SoftGlitchExtraHold)));
			DateTimeOffset dateTimeOffset = ((this._isSoftGlitch && forceFastPath) ? this._firstSeenAt : this._lastGrowthAt);
			if (!this._emitted && now - dateTimeOffset >= timeSpan)
			{
				this._emitted = true;
				return new StableSubtitleEvent(System.Threading.Interlocked.Increment(ref this._sequenceId), this._text, forceFastPath && !this._isSoftGlitch, this._box);
			}
			return null;
		}
		// Growth is accepted only before emission; once emitted, a longer line goes through the
		// similarity check or starts a new candidate.
		if (!this._emitted && IsNearPrefix(this._text, text))
		{
			int num = text.Length - this._text.Length;
			this._text = text;
			this._isSoftGlitch = flag;
			if (box != null)
			{
				this._box = box;
			}
			this._hasGrown = true;
			this._emitted = false;
			if (num > 0)
			{
				this._lastGrowthAt = now;
			}
			return null;
		}
		// A similar but non-prefix reading updates the candidate without restarting its timer.
		if (DuplicateTextFilter.AreSimilar(this._text, text, 0.86, 0.85, 0.72))
		{
			if (!this._emitted)
			{
				// Swap text when narration turns into a plain line, or when the new text is longer
				// and would not turn a plain line into narration.
				bool flag2 = this._isSoftGlitch && !flag;
				bool flag3 = text.Length > this._text.Length && (this._isSoftGlitch || !flag);
				if (flag2 || flag3)
				{
					this._text = text;
					this._isSoftGlitch = flag;
					if (box != null)
					{
						this._box = box;
					}
				}
				else if (this._box == null && box != null)
				{
					this._box = box;
				}
			}
			TimeSpan timeSpan2 = ((!this._isSoftGlitch) ? (forceFastPath ? TimeSpan.Zero : this.StabilizationDelay) : (forceFastPath ? this.SoftGlitchExtraHold : (this.StabilizationDelay + this.SoftGlitchExtraHold)));
			DateTimeOffset dateTimeOffset2 = ((this._isSoftGlitch && forceFastPath) ? this._firstSeenAt : this._lastGrowthAt);
			if (!this._emitted && now - dateTimeOffset2 >= timeSpan2)
			{
				this._emitted = true;
				return new StableSubtitleEvent(System.Threading.Interlocked.Increment(ref this._sequenceId), this._text, forceFastPath && !this._isSoftGlitch, this._box);
			}
			return null;
		}
		this._text = text;
		this._box = box;
		this._lastGrowthAt = now;
		this._firstSeenAt = now;
		this._isSoftGlitch = flag;
		this._hasGrown = false;
		this._emitted = false;
		if (!flag && (forceFastPath || this.QualifiesForFastPath(text, confidence)))
		{
			this._emitted = true;
			return new StableSubtitleEvent(System.Threading.Interlocked.Increment(ref this._sequenceId), text, WasFastPath: true, this._box);
		}
		return null;
	}

	public StableSubtitleEvent? EmitIfStable(DateTimeOffset now)
	{
		if (this._text == null || this._emitted)
		{
			return null;
		}
		// Polling ignores forceFastPath, so only the normal or narration delay applies here.
		TimeSpan timeSpan = ((!this._isSoftGlitch) ? this.StabilizationDelay : (this.StabilizationDelay + this.SoftGlitchExtraHold));
		if (!(now - this._lastGrowthAt >= timeSpan))
		{
			return null;
		}
		this._emitted = true;
		return new StableSubtitleEvent(System.Threading.Interlocked.Increment(ref this._sequenceId), this._text, WasFastPath: false, this._box);
	}

	public static bool IsNearPrefix(string previous, string current)
	{
		// For example, "Hello..." trims to "Hello", which "Hello there" starts with, so it counts
		// as growth.
		string text = previous.TrimEnd('.', '…', ' ');
		if (text.Length < 3)
		{
			// Stems shorter than 3 characters need an exact prefix match on the untrimmed text.
			return current.StartsWith(previous, StringComparison.OrdinalIgnoreCase);
		}
		if (current.StartsWith(text, StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		if (current.Length <= previous.Length)
		{
			return false;
		}
		// Fuzzy case: the start of current, at the stem's length, is compared to the stem
		// case-insensitively.
		string text2 = current.Substring(0, Math.Min(text.Length, current.Length));
		return DuplicateTextFilter.LevenshteinSimilarity(text.ToLowerInvariant(), text2.ToLowerInvariant()) >= 0.88;
	}

	private bool QualifiesForFastPath(string text, double confidence)
	{
		if (this._hasGrown || confidence < this.FastPathMinConfidence)
		{
			return false;
		}
		// For example, "Go now!" has two words and ends in '!', so it qualifies; the single word
		// "Run!" is shorter than 10 characters, so it does not.
		int num = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
		if (num < 2)
		{
			return text.Length >= 10;
		}
		char c = text[text.Length - 1];
		bool flag = c is '!' or '"' or '.' or '?' or '”' or '…';
		if (!flag)
		{
			return false;
		}
		return true;
	}
}
