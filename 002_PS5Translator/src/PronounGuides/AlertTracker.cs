/*
 * Keeps a thread-safe rolling window of up to four observed/expected ratios and decides when to
 * raise an alert, returning a RuntimeHealth result on every call. A reading can raise an alert
 * only once per sampling cycle, after at least three stored ratios exceed 0.9. An error code
 * raises one whenever no alert is active and the session isn't dismissed. Every public member
 * takes the same lock, so the Locked helpers rely on the caller already holding it. ClearAlert and
 * Reset restart sampling, and only Reset(true) lifts the dismissal.
 */
using System;

namespace PronounGuides;
public sealed class AlertTracker
{
  private readonly object _sync = new object();
  /// <summary>
  /// Ring buffer: _nextIndex wraps modulo 4 and _count stops at 4, so the average covers only the
  /// latest four readings.
  /// </summary>
  private readonly double[] _ratios = new double[4];
  private int _count;
  private int _nextIndex;
  /// <summary>
  /// Set by the first reading that passes the high-ratio check; after that, readings cannot raise
  /// an alert until the samples are reset.
  /// </summary>
  private bool _primed;
  private bool _dismissedForSession;
  private bool _alertActive;
  public bool IsDismissedForSession
  {
    get
    {
      lock (_sync)
      {
        return _dismissedForSession;
      }
    }
  }
  public bool IsAlertActive
  {
    get
    {
      lock (_sync)
      {
        return _alertActive;
      }
    }
  }
  public void DismissForSession()
  {
    lock (_sync)
    {
      _dismissedForSession = true;
      _alertActive = false;
    }
  }
  public void ClearAlert()
  {
    lock (_sync)
    {
      _alertActive = false;
      ResetSamples();
    }
  }
  
  public void Reset(bool clearDismissal = false)
  {
    lock (_sync)
    {
      ResetSamples();
      _alertActive = false;
      if (clearDismissal)
      {
        _dismissedForSession = false;
      }
    }
  }
  public global::DictionaryCatalog.RuntimeHealth EvaluateReading(string text, double observed, double expected)
  {
    lock (_sync)
    {
      return EvaluateReadingLocked(text, observed, expected);
    }
  }
  public global::DictionaryCatalog.RuntimeHealth EvaluateCode(long code, bool isFatal)
  {
    lock (_sync)
    {
      return EvaluateCodeLocked(code, isFatal);
    }
  }
  private global::DictionaryCatalog.RuntimeHealth EvaluateReadingLocked(string text, double observed, double expected)
  {
    int textLength = (string.IsNullOrWhiteSpace(text) ? 0 : text.Trim().Length);
    // Near-zero readings are not stored at all. For example, observed 0.0005 returns an empty
    // result with 0.0 rather than the current average.
    if (observed <= 0.001 || expected <= 0.05)
    {
      return global::DictionaryCatalog.RuntimeHealth.CreateEmpty(0.0);
    }
    double ratio = observed / expected;
    _ratios[_nextIndex] = ratio;
    _nextIndex = (_nextIndex + 1) % 4;
    if (_count < 4)
    {
      _count++;
    }
    double average = AverageRatio();
    if (_count < 3)
    {
      return global::DictionaryCatalog.RuntimeHealth.CreateEmpty(average);
    }
    // Example: stored ratios 1.0, 0.95 and 0.8 give only two above 0.9, so no alert is raised.
    if (CountHighRatios() < 3)
    {
      return global::DictionaryCatalog.RuntimeHealth.CreateEmpty(average);
    }
    if (_dismissedForSession || _alertActive)
    {
      return global::DictionaryCatalog.RuntimeHealth.CreateEmpty(average);
    }
    if (!_primed)
    {
      _primed = true;
      // The primed flag is already set even when these thresholds fail, so a later run of high
      // readings will not alert.
      if (expected >= 1.2 && textLength >= 15)
      {
        _alertActive = true;
        string detail = ManifestParser.DescribeStatus(false, average);
        return new global::DictionaryCatalog.RuntimeHealth(true, false, global::Support.HashHelper.LookupString(3365, 84423, 8, -817244273), detail, average);
      }
      return global::DictionaryCatalog.RuntimeHealth.CreateEmpty(AverageRatio());
    }
    return global::DictionaryCatalog.RuntimeHealth.CreateEmpty(AverageRatio());
  }
  private global::DictionaryCatalog.RuntimeHealth EvaluateCodeLocked(long code, bool isFatal)
  {
    // Positive codes below this bound count as failures; zero, negative and larger codes are
    // ignored unless isFatal is set.
    bool isKnownFailure = code > 0 && code < 293601280;
    if (!isFatal && !isKnownFailure)
    {
      return global::DictionaryCatalog.RuntimeHealth.CreateEmpty(AverageRatio());
    }
    bool raise = !_dismissedForSession && !_alertActive;
    if (raise)
    {
      _alertActive = true;
    }
    string detail = ManifestParser.DescribeStatus(true, 0.0);
    // The result still marks a failure when raise is false, which happens when an alert is already
    // active or the session is dismissed.
    return new global::DictionaryCatalog.RuntimeHealth(raise, true, isFatal ? global::Support.HashHelper.LookupString(3367, 84450, 18, -747062111) : global::Support.HashHelper.LookupString(3366, 84431, 19, -1030732035), detail, AverageRatio());
  }
  private void ResetSamples()
  {
    Array.Clear(_ratios, 0, _ratios.Length);
    _count = 0;
    _nextIndex = 0;
    _primed = false;
  }
  private int CountHighRatios()
  {
    int num = 0;
    // Reads the first _count slots, which are exactly the filled ones because filling starts at
    // index zero.
    for (int i = 0; i < _count; i++)
    {
      if (_ratios[i] > 0.9)
      {
        num++;
      }
    }
    return num;
  }
  private double AverageRatio()
  {
    if (_count == 0)
    {
      return 0.0;
    }
    double num = 0.0;
    for (int i = 0; i < _count; i++)
    {
      num += _ratios[i];
    }
    return num / (double)_count;
  }
}
