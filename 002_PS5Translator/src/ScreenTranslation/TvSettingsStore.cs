/*
 * Keeps TV caption settings in memory: the LAN server switch, the last TV address, a
 * reinstall-notice acknowledgement value and per-game layout profiles whose keys ignore case.
 * ApplySettings replaces all of this state at once, GetLayoutProfiles returns a copy of the
 * dictionary, and GetOrCreateLayoutProfile creates missing entries by copying a fallback game's
 * profile or the "__global__" one. Static helpers turn raw values into a port, a browser URL, a
 * PIN instruction and a TvDisplaySettingsDto. TakeSubtitleBatch cycles through three built-in
 * sample lines. NextMessageId and TakeSubtitleBatch draw message ids from one shared counter. The
 * small classes at the end hold values that are set once in their constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DictionaryCatalog;
using PS5Translator.Core.LanServer;

namespace ScreenTranslation;

public sealed class TvSettingsStore
{
	private string _tvReinstallNoticeAckVersion;
	public bool LanServerEnabled => _lanServerEnabled;

	public string LastTvIp => _lastTvIp;

	public string TvReinstallNoticeAckVersion => _tvReinstallNoticeAckVersion;

	/// <summary>
	/// Keys compare ignoring case, so "ABC" and "abc" share one profile; ApplySettings and
	/// GetLayoutProfiles keep this comparer when they copy.
	/// </summary>
	private Dictionary<string, PerGameTvLayoutProfile> _layoutProfiles = new Dictionary<string, PerGameTvLayoutProfile>(StringComparer.OrdinalIgnoreCase);

	private string _lastTvIp = string.Empty;

	private int _sampleIndex;

	private bool _lanServerEnabled = true;

	/// <summary>
	/// Starts at 1 and is shared by NextMessageId and TakeSubtitleBatch, so ids from the two paths
	/// never repeat within one instance.
	/// </summary>
	private ulong _nextMessageId = 1uL;

	private static readonly (string Ja, string ZhTw, string En)[] SampleLines = new(string, string, string)[3]
	{
		("こんにちは、この字幕テストではゲーム音声に合わせて翻訳テキストを追従できることを確認します。", "你好，這是控制台側字幕測試，用來確認翻譯文字能即時跟隨遊戲語音。", "Hello from PS5Translator. This sample checks that captions can track translated game voice in real time."),
		("地下室で白い人影を見つけました。まだ声は出さないでください。", "我在地下室看到一個白色人影。先不要出聲。", "I found a pale figure in the basement. Do not make a sound yet."),
		("追ってきます。ロビーのドアから逃げましょう。", "它正在追過來。快從大廳那扇門撤離。", "It is following. Let's fall back through the lobby door.")
	};

	public void SetLanServerEnabled(bool enabled)
	{
		_lanServerEnabled = enabled;
	}

	public void SetLastTvIp(string ip)
	{
		// Null becomes empty and surrounding whitespace is trimmed; ApplySettings stores its value
		// without trimming.
		_lastTvIp = ip?.Trim() ?? string.Empty;
	}

	public ulong NextMessageId()
	{
		// Post-increment through a ref: the current value is returned, then the counter advances,
		// so the first call returns 1 and the next returns 2.
		ref ulong reference = ref _nextMessageId;
		ulong result = reference;
		reference++;
		return result;
	}

	public void ApplySettings(bool lanServerEnabled, string lastTvIp, string? reinstallNoticeAckVersion, Dictionary<string, PerGameTvLayoutProfile>? layouts)
	{
		_lanServerEnabled = lanServerEnabled;
		_lastTvIp = lastTvIp ?? string.Empty;
		_tvReinstallNoticeAckVersion = reinstallNoticeAckVersion;
		// Copying detaches the store from the caller's dictionary, and null yields an empty store;
		// the copy throws if two incoming keys differ only in case.
		_layoutProfiles = ((layouts != null) ? new Dictionary<string, PerGameTvLayoutProfile>(layouts, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, PerGameTvLayoutProfile>(StringComparer.OrdinalIgnoreCase));
	}

	public Dictionary<string, PerGameTvLayoutProfile> GetLayoutProfiles()
	{
		// A copy, so adding or removing keys in it leaves the store's own dictionary unchanged.
		return new Dictionary<string, PerGameTvLayoutProfile>(_layoutProfiles, StringComparer.OrdinalIgnoreCase);
	}

	public PerGameTvLayoutProfile GetOrCreateLayoutProfile(string? gameId, string? fallbackGameId)
	{
		// A null or blank gameId maps to "__global__"; other ids are trimmed, so " X " finds the
		// entry "x".
		string text = (string.IsNullOrWhiteSpace(gameId) ? "__global__" : gameId.Trim());
		PerGameTvLayoutProfile profile;
		if (!_layoutProfiles.TryGetValue(text, out profile))
		{
			// On a miss, the new profile copies the fallback's values, or else uses the defaults
			// SubY 70, FontScale 0.74, no manual override, zero samples and no ROI; it is stored
			// so later calls return the same entry.
			PerGameTvLayoutProfile perGameTvLayoutProfile = this.ResolveFallbackProfile(text, fallbackGameId);
			PerGameTvLayoutProfile perGameTvLayoutProfile2 = new PerGameTvLayoutProfile
			{
				GameId = text,
				DisplayName = DictionaryCatalogLoader.ResolveTitle(text, null, null),
				SubY = perGameTvLayoutProfile?.SubY ?? 70,
				FontScale = perGameTvLayoutProfile?.FontScale ?? 0.74,
				IsManualOverride = perGameTvLayoutProfile?.IsManualOverride ?? false,
				AutoAlignSamples = perGameTvLayoutProfile?.AutoAlignSamples ?? 0,
				RoiX = perGameTvLayoutProfile?.RoiX,
				RoiY = perGameTvLayoutProfile?.RoiY,
				RoiW = perGameTvLayoutProfile?.RoiW,
				RoiH = perGameTvLayoutProfile?.RoiH
			};
			_layoutProfiles[text] = perGameTvLayoutProfile2;
			return perGameTvLayoutProfile2;
		}
		return profile;
	}

	private PerGameTvLayoutProfile? ResolveFallbackProfile(string key, string? fallbackGameId)
	{
		// The global profile never inherits from anything, so it is built from the defaults.
		if (string.Equals(key, "__global__", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}
		// The fallback game is checked first, untrimmed, and "__global__" second: for key "b" with
		// fallback "a" holding SubY 55, "b" starts at 55; if "a" is absent, the global profile is
		// copied.
		if (!string.IsNullOrWhiteSpace(fallbackGameId) && _layoutProfiles.TryGetValue(fallbackGameId, out var value))
		{
			return value;
		}
		if (!_layoutProfiles.TryGetValue("__global__", out var value2))
		{
			return null;
		}
		return value2;
	}

	public static int ParsePort(string? value, int defaultPort = App.SeedBundleBuilder.DefaultPort)
	{
		// "8080" gives 8080; "abc", "0", "-1" or "70000" give defaultPort.
		if (!int.TryParse(value, out var result) || result <= 0 || result > 65535)
		{
			return defaultPort;
		}
		return result;
	}

	public static string BuildBrowserUrl(ClientHub hub)
	{
		try
		{
			string? text = hub.GetAccessUrls(false).FirstOrDefault();
			if (!string.IsNullOrWhiteSpace(text))
			{
				return text!.Replace("/config", string.Empty, StringComparison.OrdinalIgnoreCase).Replace("/ps5-control", string.Empty, StringComparison.OrdinalIgnoreCase).TrimEnd('/');
			}
		}
		catch
		{
		}
		return $"http://127.0.0.1:{hub.Port}";
	}

	public static string BuildPinInstruction(int port, string? configuredPin)
	{
		LanIpInventory lanIpInventory = ClientHub.DiscoverLanAddresses();
		string? text = lanIpInventory.PreferredLanIps.FirstOrDefault() ?? lanIpInventory.AllLocalIps.FirstOrDefault();
		if (!string.IsNullOrWhiteSpace(text) && !(text == "127.0.0.1"))
		{
			string text2 = ClientHub.FormatEndpointLabel(port, configuredPin, text);
			return "Open this address on a phone or PC in the same network to change the TV caption settings: " + text2 + " (the TV and this PC must share the network).";
		}
		return "No LAN address was found for this PC. Connect it to the same network as the TV, then open this page again to get the settings address and PIN.";
	}

	public static TvDisplaySettingsDto BuildDisplaySettings(PerGameTvLayoutProfile? profile, int translationProvider, int fontPreset, double backgroundOpacityPercent, int outlineMode, int lineSpacingMode, int textLanguage, int paddingMode, int lineCountMode, double fontStepPercent, double lineStepPercent, bool showOriginalText, int displayDelayMs, bool isPreview = false)
	{
		// Provider 1 picks "google"; any other value picks "source".
		string text = ((translationProvider == 1) ? "google" : "source");
		// Presets are clamped first, so -3 becomes 0 ("sans") and 9 becomes 5 ("serif"); 2 and 3
		// give "mono".
		int num = Math.Clamp(fontPreset, 0, 5);
		string text2 = num switch
		{
			5 => "serif", 
			0 => "sans", 
			1 => "sans", 
			4 => "sans", 
			_ => "mono", 
		};
		// 45 percent becomes 0.45, and 150 is capped at 1.0.
		double num2 = Math.Clamp(backgroundOpacityPercent / 100.0, 0.0, 1.0);
		// Mode 0 or any unknown mode gives 0 percent.
		int lineSpacingPercent = lineSpacingMode switch
		{
			1 => 60, 
			2 => 75, 
			3 => 90, 
			_ => 0, 
		};
		string textLang = textLanguage switch
		{
			0 => "en", 
			2 => "zh-Hant", 
			_ => "ja", 
		};
		int num4 = Math.Clamp(outlineMode, 0, 1);
		// Mode 1 or any unknown mode gives 12.
		int num5 = paddingMode switch
		{
			0 => 6, 
			2 => 30, 
			3 => 0, 
			_ => 12, 
		};
		// The DTO receives num6 + 1 as the line count, so the count is always 1 to 3.
		int num6 = Math.Clamp(lineCountMode, 0, 2);
		// Two or more lines sets the multi-line flag. Math.Round rounds halves to even, so 12.5
		// becomes 12 and 13.5 becomes 14.
		// Without a profile the defaults are SubY 70 and FontScale 0.74, as in GetOrCreateLayoutProfile.
		return new TvDisplaySettingsDto(text, text2, lineSpacingPercent, num6 >= 1, showOriginalText, HoldPrev: true, textLang, num5, displayDelayMs, profile?.SubY ?? 70, profile?.FontScale ?? 0.74, num6 + 1, num, num2, num4, SubtitleScaling.ClampFontStepPercent((int)Math.Round(fontStepPercent)), SubtitleScaling.ClampLineStepPercent((int)Math.Round(lineStepPercent)), isPreview);
	}

	public List<SubtitleBroadcastMessage> TakeSubtitleBatch(bool singleLine, int lineCountMode)
	{
		List<SubtitleBroadcastMessage> list = new List<SubtitleBroadcastMessage>();
		// singleLine forces one line; otherwise lineCountMode is clamped and gives 1 to 3 lines.
		int num2 = ((!singleLine) ? (Math.Clamp(lineCountMode, 0, 2) + 1) : 1);
		int num3 = _sampleIndex++;
		// num4 is the newest sample in this batch: call 0 ends on index 2 and call 1 on index 0.
		int num4 = (SampleLines.Length - 1 + num3) % SampleLines.Length;
		for (int num5 = num2 - 1; num5 >= 0; num5--)
		{
			// Walking back from num4 lists older lines first and the newest last; with three
			// lines, call 1 yields indexes 1, 2, 0.
			int num6 = (num4 - num5 + SampleLines.Length) % SampleLines.Length;
			(string Ja, string ZhTw, string En) tuple = SampleLines[num6];
			// Each line takes its own id from the shared counter, so later NextMessageId calls
			// continue after these ids.
			list.Add(SubtitleBroadcastMessage.Subtitle(_nextMessageId++, tuple.Ja, tuple.ZhTw, tuple.En, "placeholder"));
		}
		return list;
	}
}

/// <summary>
/// A read-only snapshot of whether the server runs, its port and an optional primary URL.
/// </summary>
public sealed class ServerStatus
{
	public ServerStatus(bool isRunning, int port, string? primaryUrl)
	{
		IsRunning = isRunning;
		Port = port;
		PrimaryUrl = primaryUrl;
	}

	public bool IsRunning { get; }

	public int Port { get; }

	public string? PrimaryUrl { get; }
}

public sealed class GameSubtitleStyle
{
	public GameSubtitleStyle(string gameId, int subY, double fontScale)
	{
		GameId = gameId;
		SubY = subY;
		FontScale = fontScale;
	}

	public string GameId { get; }

	public int SubY { get; }

	public double FontScale { get; }
}

/// <summary>
/// A null statusText is stored as an empty string, so StatusText is never null.
/// </summary>
public sealed class LaunchStatus
{
	public LaunchStatus(bool isLaunching, string statusText, bool succeeded)
	{
		IsLaunching = isLaunching;
		StatusText = statusText ?? string.Empty;
		Succeeded = succeeded;
	}

	public bool IsLaunching { get; }

	public string StatusText { get; }

	public bool Succeeded { get; }
}

/// <summary>
/// The outcome of a pairing attempt; the flags and the optional channel, message and device are
/// stored as given.
/// </summary>
public sealed class PairingResult
{
	public PairingResult(bool succeeded, bool needsAndroidPinPairing, bool waitingUserAllowOnTv, bool browserFallbackUsed, string? channelUsed, string? message, TvDevice? device)
	{
		Succeeded = succeeded;
		NeedsAndroidPinPairing = needsAndroidPinPairing;
		WaitingUserAllowOnTv = waitingUserAllowOnTv;
		BrowserFallbackUsed = browserFallbackUsed;
		ChannelUsed = channelUsed;
		Message = message;
		Device = device;
	}

	public bool Succeeded { get; }

	public bool NeedsAndroidPinPairing { get; }

	public bool WaitingUserAllowOnTv { get; }

	public bool BrowserFallbackUsed { get; }

	public string? ChannelUsed { get; }

	public string? Message { get; }

	public TvDevice? Device { get; }
}
