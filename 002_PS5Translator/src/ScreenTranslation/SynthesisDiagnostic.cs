/*
 * Immutable record of one synthesis outcome: a reason code, a message, the MeasuredRtf number and
 * a memory-pressure flag, all set once by the constructor.
 */
namespace ScreenTranslation;

public sealed class SynthesisDiagnostic
{
    private readonly string _reasonCode;

    private readonly string _message;

    private readonly double _measuredRtf;

    private readonly bool _isMemoryPressure;

    public string ReasonCode => _reasonCode;

    public string Message => _message;

    public double MeasuredRtf => _measuredRtf;

    public bool IsMemoryPressure => _isMemoryPressure;

    public SynthesisDiagnostic(string reasonCode, string message, double measuredRtf, bool isMemoryPressure)
    {
        _reasonCode = reasonCode;
        _message = message;
        _measuredRtf = measuredRtf;
        _isMemoryPressure = isMemoryPressure;
    }
}
