/*
 * Turns raw controller input into a common GamepadState and normalises stream settings.
 * GamepadReportDecoder checks a message and report type pair, picks a full or compact byte layout
 * by report id and payload length, and sends both layouts through one button remapping.
 * XInputStateMapper builds the same state from XInput-style fields, applying a deadzone and
 * inverting Y. RateGate reads a state's L3+R3 combo flag and accepts at most one press per hold
 * and per minimum interval, under a lock. BitrateMapper is an immutable settings object whose
 * constructor snaps each value to a small set of levels, from which bitrate, audio latency and
 * restart decisions follow.
 */
using System;
using System.Diagnostics;
using PS5Translator.Core.RemotePlay;
using Support;

namespace PronounGuides;
public sealed class RateGate
{
/// <summary>
/// Minimum gap between accepted presses in Stopwatch ticks; with the 650 ms default and a frequency
/// of 10,000,000 ticks per second this is 6,500,000.
/// </summary>
private readonly long _minIntervalTicks;
/// <summary>
/// A supplied function must count in the same units as Stopwatch.Frequency, or the interval is
/// wrong.
/// </summary>
private readonly Func<long> _timestampProvider;
private readonly object _sync = new object();
/// <summary>
/// Stays true while the combo is held after a press was seen, so one long hold yields one
/// acceptance; cleared by any report without the combo or by Reset.
/// </summary>
private bool _comboHeld;
/// <summary>
/// Zero means no press has been accepted yet, so the first press passes regardless of the interval.
/// </summary>
private long _lastAcceptedTimestamp;
public RateGate(TimeSpan? minInterval = null, Func<long>? timestampProvider = null)
{
TimeSpan timeSpan = minInterval ?? TimeSpan.FromMilliseconds(650.0);
_minIntervalTicks = (long)(timeSpan.TotalSeconds * (double)Stopwatch.Frequency);
_timestampProvider = timestampProvider ?? ((Func<long>)Stopwatch.GetTimestamp);
}

public bool TryAccept(in GamepadState state)
{
GamepadState snapshot = state;
return TryAccept(snapshot.IsL3R3ComboPressed);
}

/// <summary>
/// Only a change from released to pressed can return true, and only once the interval since the
/// last accepted press has passed.
/// </summary>
public bool TryAccept(bool comboPressed)
{
lock (_sync)
{
if (!comboPressed)
{
_comboHeld = false;
return false;
}

if (_comboHeld)
{
return false;
}

// Marked held before the interval check, so a press rejected as too soon stays rejected for the
// rest of that hold; the user must release and press again.
_comboHeld = true;
long now = _timestampProvider();
// Example: interval 6,500,000, last accepted at 1,000,000, new press at 5,000,000 gives a gap of
// 4,000,000, which is dropped.
if (_lastAcceptedTimestamp != 0L && now - _lastAcceptedTimestamp < _minIntervalTicks)
{
return false;
}

_lastAcceptedTimestamp = now;
return true;
}
}

/// <summary>
/// Only the held flag is cleared; the last accepted timestamp is kept, so the interval still
/// applies to the next press.
/// </summary>
public void Reset()
{
lock (_sync)
{
_comboHeld = false;
}
}
}

public static class GamepadReportDecoder
{
public static bool IsInputMessage(ushort messageType, ushort reportType)
{
return messageType == 1356 && (IsFullReportType(reportType) || IsCompactReportType(reportType));
}

public static bool IsFullReportType(ushort reportType)
{
return reportType == 3302 || reportType == 3570;
}

public static bool IsCompactReportType(ushort reportType)
{
return reportType == 1476 || reportType == 2508 || reportType == 2976;
}

/// <summary>
/// Tests mask 4 of the third button byte, at index 10 for report id 1 and index 11 for id 49; other
/// ids, compact report types and short payloads give false.
/// </summary>
public static bool IsMuteButtonPressed(ushort messageType, ushort reportType, ReadOnlySpan<byte> payload)
{
if (messageType != 1356 || !IsFullReportType(reportType))
{
return false;
}

if (payload.Length < 11)
{
return false;
}

byte reportId = payload[0];
if (reportId == 1 && payload.Length >= 11)
{
return (payload[10] & 4) != 0;
}

if (reportId == 49 && payload.Length >= 12)
{
return (payload[11] & 4) != 0;
}

return false;
}

/// <summary>
/// Full types use the full layout at offset 0 for id 1 and offset 1 for id 49, and a 10-byte id 1
/// payload falls back to the compact layout. Compact types take id 1 only at exactly 10 bytes and
/// id 17 at 12 or more with offset 2. On false, state is default.
/// </summary>
public static bool TryParse(ushort messageType, ushort reportType, ReadOnlySpan<byte> payload, out GamepadState state)
{
state = default(GamepadState);
if (!IsInputMessage(messageType, reportType))
{
return false;
}

if (payload.Length < 10)
{
return false;
}

byte reportId = payload[0];
if (IsFullReportType(reportType))
{
if (reportId == 1 && payload.Length >= 11)
{
state = ParseFullReport(payload, 0);
return true;
}

if (reportId == 49 && payload.Length >= 12)
{
state = ParseFullReport(payload, 1);
return true;
}

if (reportId == 1 && payload.Length >= 10)
{
state = ParseCompactReport(payload, 0);
return true;
}

return false;
}

if (reportId == 1 && payload.Length == 10)
{
state = ParseCompactReport(payload, 0);
return true;
}

if (reportId == 17 && payload.Length >= 12)
{
state = ParseCompactReport(payload, 2);
return true;
}

return false;
}

/// <summary>
/// After the report id and offset come four stick bytes, two trigger bytes, one unread byte, then
/// three button bytes; the last index read is 10 + offset.
/// </summary>
private static GamepadState ParseFullReport(ReadOnlySpan<byte> payload, int offset)
{
short leftX = ToStickAxis(payload[1 + offset]);
short leftY = ToStickAxis(payload[2 + offset]);
short rightX = ToStickAxis(payload[3 + offset]);
short rightY = ToStickAxis(payload[4 + offset]);
byte leftTrigger = payload[5 + offset];
byte rightTrigger = payload[6 + offset];
byte buttons0 = payload[8 + offset];
byte buttons1 = payload[9 + offset];
byte buttons2 = payload[10 + offset];
return BuildState(leftX, leftY, rightX, rightY, leftTrigger, rightTrigger, buttons0, buttons1, buttons2);
}

/// <summary>
/// Button bytes come before the triggers here; the last index read is 9 + offset, so id 17 at
/// offset 2 needs 12 bytes.
/// </summary>
private static GamepadState ParseCompactReport(ReadOnlySpan<byte> payload, int offset)
{
short leftX = ToStickAxis(payload[1 + offset]);
short leftY = ToStickAxis(payload[2 + offset]);
short rightX = ToStickAxis(payload[3 + offset]);
short rightY = ToStickAxis(payload[4 + offset]);
byte buttons0 = payload[5 + offset];
byte buttons1 = payload[6 + offset];
byte buttons2 = payload[7 + offset];
byte leftTrigger = payload[8 + offset];
byte rightTrigger = payload[9 + offset];
return BuildState(leftX, leftY, rightX, rightY, leftTrigger, rightTrigger, buttons0, buttons1, buttons2);
}

private static GamepadState BuildState(short leftX, short leftY, short rightX, short rightY, byte leftTrigger, byte rightTrigger, byte buttons0, byte buttons1, byte buttons2)
{
// The low nibble of the first button byte is a hat value for MapDpad; the rest is remapped bit by
// bit. Untested bits, such as masks 4 and 8 of the second byte, are dropped.
uint buttons = MapDpad(buttons0 & 15);
if ((buttons0 & 16) != 0)
{
buttons |= 4u;
}

if ((buttons0 & 32) != 0)
{
buttons |= 1u;
}

if ((buttons0 & 64) != 0)
{
buttons |= 2u;
}

if ((buttons0 & 128) != 0)
{
buttons |= 8u;
}

if ((buttons1 & 1) != 0)
{
buttons |= 256u;
}

if ((buttons1 & 2) != 0)
{
buttons |= 512u;
}

if ((buttons1 & 16) != 0)
{
buttons |= 2048u;
}

if ((buttons1 & 32) != 0)
{
buttons |= 1024u;
}

if ((buttons1 & 64) != 0)
{
buttons |= 16384u;
}

if ((buttons1 & 128) != 0)
{
buttons |= 32768u;
}

if ((buttons2 & 1) != 0)
{
buttons |= 4096u;
}

if ((buttons2 & 2) != 0)
{
buttons |= 8192u;
}

GamepadState result = default(GamepadState);
result.Buttons = buttons;
result.LeftTrigger = leftTrigger;
result.RightTrigger = rightTrigger;
result.LeftStickX = leftX;
result.LeftStickY = leftY;
result.RightStickX = rightX;
result.RightStickY = rightY;
return result;
}

/// <summary>
/// Even hat values give one bit and odd values combine two, e.g. 1 gives 96 = 64 | 32 and 7 gives
/// 80 = 64 | 16; 8 to 15 give no direction.
/// </summary>
private static uint MapDpad(int hat)
{
return hat switch
{
0 => 64u,
1 => 96u,
2 => 32u,
3 => 160u,
4 => 128u,
5 => 144u,
6 => 16u,
7 => 80u,
_ => 0u,
};
}

/// <summary>
/// Below 128 each step is 256, so 0 gives -32768 and 127 gives -256; above 128 it scales by
/// 32767/127, so 129 gives 258 and 255 gives 32767.
/// </summary>
public static short ToStickAxis(byte value)
{
if (value == 128)
{
return 0;
}

if (value < 128)
{
return (short)((value - 128) * 256);
}

return (short)Math.Clamp((value - 128) * 32767 / 127, 0, 32767);
}
}

public static class XInputStateMapper
{

/// <summary>
/// Input masks 1024 and 2048 are not tested and never reach the output.
/// </summary>
public static GamepadState FromXInput(ushort buttons, byte leftTrigger, byte rightTrigger, short leftX, short leftY, short rightX, short rightY, short deadzone = 1800)
{
uint mapped = 0u;
if ((buttons & 1) != 0)
{
mapped |= 64u;
}

if ((buttons & 2) != 0)
{
mapped |= 128u;
}

if ((buttons & 4) != 0)
{
mapped |= 16u;
}

if ((buttons & 8) != 0)
{
mapped |= 32u;
}

if ((buttons & 16) != 0)
{
mapped |= 1024u;
}

if ((buttons & 32) != 0)
{
mapped |= 8192u;
}

if ((buttons & 64) != 0)
{
mapped |= 16384u;
}

if ((buttons & 128) != 0)
{
mapped |= 32768u;
}

if ((buttons & 256) != 0)
{
mapped |= 256u;
}

if ((buttons & 512) != 0)
{
mapped |= 512u;
}

if ((buttons & 4096) != 0)
{
mapped |= 1u;
}

if ((buttons & 8192) != 0)
{
mapped |= 2u;
}

if ((buttons & 16384) != 0)
{
mapped |= 4u;
}

if ((buttons & 32768) != 0)
{
mapped |= 8u;
}

GamepadState result = default(GamepadState);
result.Buttons = mapped;
result.LeftTrigger = leftTrigger;
result.RightTrigger = rightTrigger;
result.LeftStickX = ApplyDeadzone(leftX, deadzone);
// Y passes the deadzone first and is then negated, so the output has the opposite sign.
result.LeftStickY = Invert(ApplyDeadzone(leftY, deadzone));
result.RightStickX = ApplyDeadzone(rightX, deadzone);
result.RightStickY = Invert(ApplyDeadzone(rightY, deadzone));
return result;
}

/// <summary>
/// Negating short.MinValue would overflow back to -32768, so that value maps to 32767.
/// </summary>
public static short Invert(short value)
{
if (value != short.MinValue)
{
return (short)(-value);
}

return 32767;
}

/// <summary>
/// With the default 1800, 1799 and -1799 give 0 while 1800 is kept; widening to int keeps Math.Abs
/// from throwing on short.MinValue.
/// </summary>
public static short ApplyDeadzone(short value, short deadzone)
{
if (Math.Abs((int)value) >= deadzone)
{
return value;
}

return 0;
}
}

public sealed class BitrateMapper
{
private static readonly BitrateMapper DefaultSettings = new BitrateMapper(1080, 60, 0, 1, 180, false, false, 1);
private readonly int _width;
private readonly int _height;
private readonly int _maxFps;
private readonly int _bitrateKbps;
private readonly int _codecCode;
private readonly int _audioBufferMs;
private readonly bool _autoDowngrade;
private readonly bool _enableIdrOnFecFailure;
private readonly int _sharpnessLevel;
public static BitrateMapper Default => DefaultSettings;

/// <summary>
/// Each argument is normalised here; the width is derived from the already normalised height, so
/// _height must be assigned first.
/// </summary>
public BitrateMapper(int height, int maxFps, int bitrateKbps, int codecCode, int audioBufferMs, bool autoDowngrade, bool enableIdrOnFecFailure, int sharpnessLevel = 1)
{
_height = NormalizeHeight(height);
_width = WidthForHeight(Height);
_maxFps = NormalizeFps(maxFps);
_bitrateKbps = NormalizeBitrate(bitrateKbps);
_codecCode = NormalizeCodecCode(codecCode);
_audioBufferMs = NormalizeAudioBufferMs(audioBufferMs);
_autoDowngrade = autoDowngrade;
_enableIdrOnFecFailure = enableIdrOnFecFailure;
_sharpnessLevel = NormalizeSharpness(sharpnessLevel);
}

public int Width => _width;

public int Height => _height;

public int MaxFps => _maxFps;

public int BitrateKbps => _bitrateKbps;

public int CodecCode => _codecCode;

public int AudioBufferMs => _audioBufferMs;

public bool AutoDowngrade => _autoDowngrade;

public bool EnableIdrOnFecFailure => _enableIdrOnFecFailure;

public int SharpnessLevel => _sharpnessLevel;

public bool IsAutoBitrate => BitrateKbps <= 0;

public int EffectiveBitrateKbps => ResolveBitrateKbps(Height, MaxFps, BitrateKbps);

public int RecommendedAudioLatencyMs => AudioLatencyForBuffer(AudioBufferMs);

public Ps5VideoCodec ResolveCodec(bool codecSupported)
{
if (codecSupported && CodecCode != 0)
{
return Ps5VideoCodec.H264;
}

return Ps5VideoCodec.Unknown;
}

/// <summary>
/// Audio buffer and sharpness are excluded, so changing only those needs no restart; a null other
/// always does.
/// </summary>
public bool RequiresRestart(BitrateMapper? other)
{
if (other == null)
{
return true;
}

return Height != other.Height
|| MaxFps != other.MaxFps
|| BitrateKbps != other.BitrateKbps
|| CodecCode != other.CodecCode
|| AutoDowngrade != other.AutoDowngrade
|| EnableIdrOnFecFailure != other.EnableIdrOnFecFailure;
}

/// <summary>
/// Equivalent means no restart plus equal audio buffer and sharpness; null is never equivalent.
/// </summary>
public bool IsEquivalentTo(BitrateMapper? other)
{
if (other == null)
{
return false;
}

if (!RequiresRestart(other) && AudioBufferMs == other.AudioBufferMs)
{
return SharpnessLevel == other.SharpnessLevel;
}

return false;
}

public string Describe(bool codecSupported = true)
{
// Math.Round rounds halves to even, so 7500 kbps gives 8 and 6500 gives 6.
int mbps = (int)Math.Round((double)EffectiveBitrateKbps / 1000.0);
string bitrateLabel;
string codecLabel;
if (!IsAutoBitrate)
{
bitrateLabel = $"{mbps}{HashHelper.LookupString(2513, 67582, 5, -489343659)}";
}
else
{
bitrateLabel = $"{HashHelper.LookupString(2514, 67587, 6, -1960019199)}{mbps}{HashHelper.LookupString(2515, 67593, 6, -1290164775)}";
}

codecLabel = ((ResolveCodec(codecSupported) == Ps5VideoCodec.Unknown) ? HashHelper.LookupString(2517, 67603, 5, -3003083) : HashHelper.LookupString(2516, 67599, 4, -811576343));
return $"{Height}{HashHelper.LookupString(2518, 67608, 6, -1782174293)}{MaxFps}{HashHelper.LookupString(2519, 67614, 9, -1312357281)}{bitrateLabel}{HashHelper.LookupString(2520, 67623, 5, -1036929197)}{codecLabel}";
}

public static string FormatSummary(int width, int height, int fps, int bitrateKbps, Ps5VideoCodec codec)
{
// Unlike Describe, the Mbps value is at least 1, so 400 kbps shows 1; fps of zero or less drops
// the fps part.
int mbps = Math.Max(1, (int)Math.Round((double)bitrateKbps / 1000.0));
string codecLabel = ((codec == Ps5VideoCodec.Unknown) ? HashHelper.LookupString(2517, 67603, 5, -3003083) : HashHelper.LookupString(2516, 67599, 4, -811576343));
if (fps <= 0)
{
return $"{width}{HashHelper.LookupString(2521, 67628, 2, -135957991)}{height}{HashHelper.LookupString(2520, 67623, 5, -1036929197)}{mbps}{HashHelper.LookupString(2522, 67630, 6, -343682929)}{codecLabel}";
}

return $"{width}{HashHelper.LookupString(2521, 67628, 2, -135957991)}{height}{HashHelper.LookupString(2520, 67623, 5, -1036929197)}{fps}{HashHelper.LookupString(2519, 67614, 9, -1312357281)}{mbps}{HashHelper.LookupString(2522, 67630, 6, -343682929)}{codecLabel}";
}

/// <summary>
/// 1 to 540 gives 540, 541 to 720 gives 720, and anything else, including zero, negatives and
/// values above 720, gives 1080.
/// </summary>
public static int NormalizeHeight(int height)
{
if (height <= 540 && height > 0)
{
return 540;
}

if (height <= 720 && height > 540)
{
return 720;
}

return 1080;
}

public static int WidthForHeight(int height)
{
int result = height switch
{
540 => 960, 
720 => 1280, 
_ => 1920, 
};
return result;
}

/// <summary>
/// 1 to 30 gives 30; zero, negatives and anything above 30 give 60, so 45 becomes 60.
/// </summary>
public static int NormalizeFps(int fps)
{
if (fps <= 0 || fps > 30)
{
return 60;
}

return 30;
}

/// <summary>
/// Zero or less stays 0, meaning automatic; otherwise 3000 becomes 5000 and 200000 becomes 100000.
/// </summary>
public static int NormalizeBitrate(int bitrateKbps)
{
if (bitrateKbps <= 0)
{
return 0;
}

return Math.Clamp(bitrateKbps, 5000, 100000);
}

/// <summary>
/// An explicit bitrate wins; automatic gives 20000 or 12000 for 1080 at 60 or 30 fps, 10000 or 7500
/// for 720, and 6500 or 5000 for 540.
/// </summary>
public static int ResolveBitrateKbps(int height, int fps, int bitrateKbps)
{
int bitrate = NormalizeBitrate(bitrateKbps);
if (bitrate > 0)
{
return bitrate;
}

int normalizedHeight = NormalizeHeight(height);
int normalizedFps = NormalizeFps(fps);
if (normalizedHeight == 1080)
{
return (normalizedFps >= 60) ? 20000 : 12000;
}

if (normalizedHeight == 720)
{
return (normalizedFps >= 60) ? 10000 : 7500;
}

if (normalizedFps < 60)
{
return 5000;
}

return 6500;
}

public static int NormalizeCodecCode(int codecCode)
{
if (codecCode == 0)
{
return 0;
}

return 1;
}

/// <summary>
/// 121 to 249 also give 180, the same as zero or less.
/// </summary>
public static int NormalizeAudioBufferMs(int audioBufferMs)
{
if (audioBufferMs <= 0)
{
return 180;
}

if (audioBufferMs <= 120)
{
return 90;
}

if (audioBufferMs >= 250)
{
return 320;
}

return 180;
}

/// <summary>
/// 200 normalises to 180 and gives 45 ms.
/// </summary>
public static int AudioLatencyForBuffer(int audioBufferMs)
{
int num = NormalizeAudioBufferMs(audioBufferMs);
if (num <= 90)
{
return 30;
}

if (num >= 320)
{
return 65;
}

return 45;
}

public static int NormalizeSharpness(int sharpnessLevel)
{
return Math.Clamp(sharpnessLevel, 0, 2);
}

/// <summary>
/// first sets bit 1 when true, while second and third set bits 2 and 4 when false; (true, true,
/// false) gives 5.
/// </summary>
public static int BuildFlags(bool first, bool second, bool third)
{
int num = (first ? 1 : 0);
if (!second)
{
num |= 2;
}

if (!third)
{
num |= 4;
}

return num;
}
}
