using System.Collections.Concurrent;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Input;
using PS5Translator.Core.Modules.LiveSession;
using PS5Translator.Core.RemotePlay;
using RemotePlay.Sessions;
using Xunit;

namespace PS5Translator.Tests;

public partial class RemotePlayTests
{
    private const string ConsoleHost = "127.0.0.1";

    /// <summary>
    /// Both keys are 16 copies of one byte, the second being the seed plus one. For example, seed 7
    /// gives sixteen 0x07 bytes and sixteen 0x08 bytes.
    /// </summary>
    private static Ps5PairingCredentials Paired(string hostIp, byte keySeed, string mac = null) =>
        new(hostIp, "PS5", "AAAAAAAAAAE=", Convert.ToBase64String(Enumerable.Repeat(keySeed, 16).ToArray()),
            Convert.ToBase64String(Enumerable.Repeat((byte)(keySeed + 1), 16).ToArray()), ServerMacHex: mac);

    private static RemotePlaySession NewSession(bool headless = false, string host = ConsoleHost)
    {
        var options = PairingManager.CreateSessionOptions(host, Paired(host, 7), null, false, false,
            new BitrateMapper(540, 30, 0, 1, 180, false, false));
        return new RemotePlaySession(headless ? options with { HeadlessTvCompanion = true } : options);
    }

    /// <summary>An in-memory secret store (ITranslationClient: Convert = set, Translate = get, Prepare = remove).</summary>
    private sealed class MemorySecretStore : ITranslationClient
    {
        public readonly ConcurrentDictionary<string, string> Values = new();
        public Task Convert(string source, string target, CancellationToken cancellationToken = default) { Values[source] = target; return Task.CompletedTask; }
        public Task<string> Translate(string text, CancellationToken cancellationToken = default) => Task.FromResult(Values.TryGetValue(text, out var v) ? v : null);
        public Task Prepare(string text, CancellationToken cancellationToken = default) { Values.TryRemove(text, out _); return Task.CompletedTask; }
    }

    private sealed class RecordingSink : IAudioSink
    {
        public long BytesWritten;
        public int SampleRate;
        /// <summary>
        /// Continuations run asynchronously so the awaiting test never runs inside Write on the
        /// player's thread.
        /// </summary>
        public readonly TaskCompletionSource FirstWrite = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void SetFormat(int sampleRate, int channels) => SampleRate = sampleRate;
        public void Write(ReadOnlySpan<byte> samples)
        {
            // Write runs on the player's thread while the test reads the total, so the count is
            // added atomically.
            Interlocked.Add(ref BytesWritten, samples.Length);
            FirstWrite.TrySetResult();
        }
        public void Flush() { }
        public void Dispose() { }
    }

    [Fact]
    public async Task RemotePlaySessionStreamsFramesAndForwardsControllerState()
    {
        await using var session = NewSession();
        await session.StartAsync();

        var frame = await session.WaitForFrameAsync(TimeSpan.FromSeconds(2));
        Assert.NotNull(frame);
        Assert.Equal((960, 540, 960 * 4), (frame.Width, frame.Height, frame.Stride));
        var subtitleBand = await session.CaptureFrameAsync(0, new NormalizedRect(0.1, 0.75, 0.8, 0.2));
        // The normalized band (0.1, 0.75, 0.8, 0.2) on 960×540 is 96, 405, 768 and 108 pixels.
        Assert.Equal(new PixelRect(96, 405, 768, 108), subtitleBand.PreCroppedRoi);
        // The capture returns a newer frame than the one already awaited.
        Assert.True(subtitleBand.SequenceId > frame.SequenceId);

        var pad = XInputStateMapper.FromXInput(0x1000, 0, 255, 0, 12000, 0, 0);
        session.PublishState(in pad);
        Assert.True(ConsoleDiscovery.TryGetLastGamepadState(ConsoleHost, out var sent));
        Assert.Equal(pad, sent);

        await session.StopAsync();
        // After StopAsync no frame is returned.
        Assert.Null(await session.CaptureFrameAsync(0));
    }

    [Fact]
    public async Task PcmAudioPlayerPlaysSessionAudioIntoSink()
    {
        await using var session = NewSession();
        await session.StartAsync();
        var sink = new RecordingSink();
        using (var player = new PcmAudioPlayer(session, sink, volume: 0.5))
        {
            await sink.FirstWrite.Task.WaitAsync(TimeSpan.FromSeconds(4));
            Assert.True(player.IsRunning);
        }
        Assert.Equal(48_000, sink.SampleRate);
        Assert.True(sink.BytesWritten > 0);
    }

    [Fact]
    public void ControllerReportsAndStreamProfilesDecode()
    {
        // DualSense full report (id 1): right stick at both ends, triggers 64/200, hat 0 + one face button, both stick presses, one button of the third byte.
        byte[] report = [1, 128, 128, 255, 0, 64, 200, 0, 0x20, 0xC0, 0x01];
        Assert.True(GamepadReportDecoder.TryParse(1356, 3302, report, out var pad));
        Assert.Equal(64u | 1u | 0xC000u | 4096u, pad.Buttons);
        Assert.Equal(((short)32767, short.MinValue, (byte)64, (byte)200), (pad.RightStickX, pad.RightStickY, pad.LeftTrigger, pad.RightTrigger));

        var xinput = XInputStateMapper.FromXInput(0x1000 | 0x40 | 0x80, 0, 255, 1000, -20000, 0, short.MinValue);
        // 0x40 and 0x80 are XInput's left and right thumb buttons, which together form the L3R3
        // combo.
        Assert.True(xinput.IsL3R3ComboPressed);
        // The Y axes flip sign, so -20000 becomes 20000 and short.MinValue, whose negation
        // overflows, becomes short.MaxValue. The small X value 1000 comes out as 0.
        Assert.Equal(((short)0, (short)20000, short.MaxValue), (xinput.LeftStickX, xinput.LeftStickY, xinput.RightStickY));

        var profile = new BitrateMapper(720, 30, 0, 1, 100, true, false, 5);
        Assert.Equal((1280, 30, 7500, 90, 30, 2), (profile.Width, profile.MaxFps, profile.EffectiveBitrateKbps, profile.AudioBufferMs, profile.RecommendedAudioLatencyMs, profile.SharpnessLevel));
        Assert.Equal(Ps5VideoCodec.H264, profile.ResolveCodec(true));
    }

    [Fact]
    public async Task PairingManagerResolvesProbedConsoleAndSavesVault()
    {
        var store = new MemorySecretStore();
        var manager = new PairingManager(store);
        var livingRoom = Paired("127.0.0.2", 1, "aa:bb:cc:00:00:01");
        var den = Paired("127.0.0.3", 3, "aa:bb:cc:00:00:02");
        await manager.SaveVaultAsync([livingRoom, den], den);
        Assert.Equal(2, manager.PairedVault.Count);
        Assert.Equal(den, manager.ActiveCredentials);

        // The den console answered discovery from a new address under a new name.
        var probed = new DiscoveredPsConsole("127.0.0.4", "Den PS5", "AABBCC000002", "", "", "", true, 2, 997);
        // The probed MAC "AABBCC000002" matches den's "aa:bb:cc:00:00:02", so the new address and
        // name are taken over.
        var resolved = manager.ResolveCredentials(null, null, probed, out var regularized);
        Assert.Equal(("127.0.0.4", "Den PS5"), (resolved.HostIp, resolved.HostName));
        Assert.Same(resolved, regularized);
        await manager.SaveVaultAsync([regularized], regularized);

        var reloaded = await new PairingManager(store).ResolveActiveCredentialsAsync();
        Assert.Equal("127.0.0.4", reloaded.HostIp);
        // Saving a single entry still leaves both consoles in the vault, so a save merges rather
        // than replaces.
        Assert.Equal(2, manager.PairedVault.Count);

        // A console without a MAC, with other keys and another address, does not replace a paired one.
        Assert.Equal(2, PairingVaultService.MergeCredentialLists([livingRoom], [Paired("127.0.0.3", 3)]).Count);
    }

    [Fact]
    public async Task DisplayStaysAwakeWhileSessionRuns()
    {
        var applied = new List<DisplayAwakeLevel>();
        using var controller = new DisplayAwakeController(applied.Add);
        await using var session = NewSession();
        await session.StartAsync();

        controller.SetLevel(DisplayAwakeController.ResolveLevelForSession(session, false, false, 0));
        await session.StopAsync();
        controller.SetLevel(DisplayAwakeController.ResolveLevelForSession(session, false, false, 0));

        Assert.Equal([DisplayAwakeLevel.On, DisplayAwakeLevel.Off], applied);
    }

    [Fact]
    public async Task StartAsyncRefusesUnpairedOrAddresslessSessions()
    {
        var paired = PairingManager.CreateSessionOptions(ConsoleHost, Paired(ConsoleHost, 7), null, false, false);
        var zeroMorningKey = paired with { MorningKey = new byte[16] };
        await Assert.ThrowsAsync<InvalidOperationException>(() => new RemotePlaySession(zeroMorningKey).StartAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => new RemotePlaySession(paired with { HostIp = " " }).StartAsync());
    }

    [Fact]
    public async Task MenuComboFiresOncePerPressAfterAMinimumIntervalAndHeadlessSessionSendsNoInput()
    {
        await using var session = NewSession(headless: true, host: "127.0.0.9");
        await session.StartAsync();
        var combos = 0;
        session.OnL3R3MenuComboPressed += () => combos++;
        var held = new GamepadState { Buttons = 0xC000 };

        // Holding the combo across two reports fires once. Being headless, the session records no
        // gamepad state for its host.
        session.PublishState(in held);
        session.PublishState(in held);

        Assert.Equal(1, combos);
        Assert.False(ConsoleDiscovery.TryGetLastGamepadState("127.0.0.9", out _));

        // The gate behind the combo also wants a minimum interval between presses.
        long now = 1;
        // Times are Stopwatch ticks. A press 0.5 s after the last one is refused, and one 1.5 s
        // after it is accepted. The false calls release the button between presses.
        var gate = new RateGate(TimeSpan.FromSeconds(1), () => now);
        Assert.True(gate.TryAccept(true));
        gate.TryAccept(false);
        now += System.Diagnostics.Stopwatch.Frequency / 2;
        Assert.False(gate.TryAccept(true));
        gate.TryAccept(false);
        now += System.Diagnostics.Stopwatch.Frequency;
        Assert.True(gate.TryAccept(true));
    }

    [Fact]
    public void HotkeySpecsParseModifiersRefuseABareLetterAndKeepAClearedSpec()
    {
        Assert.True(HotkeyBinding.TryParse(" ctrl + shift + keya ", out var binding, out _));
        Assert.Equal("Control+Shift+A", binding!.ToCanonicalString());

        Assert.False(HotkeyBinding.TryParse("A", out binding, out var error));
        Assert.Null(binding);
        Assert.Contains("requires at least one modifier", error);

        // A cleared hotkey stays cleared; a spec never saved or not parseable takes the default.
        Assert.Equal(("", "F2", "F2"), (HotkeyBinding.NormalizePersistedSpec(" ", "F2"), HotkeyBinding.NormalizePersistedSpec(null, "F2"), HotkeyBinding.NormalizePersistedSpec("Ctrl+Nope", "F2")));
    }

    [Fact]
    public async Task VaultKeepsOneEntryPerConsoleAndLoadsOnlyValidKeys()
    {
        var manager = new PairingManager(new MemorySecretStore());
        var first = Paired("127.0.0.2", 1);
        var repaired = first with { HostName = "Renamed" };
        // A key that is not valid base64 is left out of the vault. Re-saving the same console
        // replaces its entry, so one "Renamed" entry remains.
        var broken = Paired("127.0.0.5", 9) with { RegistKeyBase64 = "not base64" };

        await manager.SaveVaultAsync([first, broken]);
        await manager.SaveVaultAsync([repaired]);

        var entry = Assert.Single(manager.PairedVault);
        Assert.Equal("Renamed", entry.HostName);
    }

    [Fact]
    public void RegisteredConsoleBecomesPairingCredentials()
    {
        var registered = new ChiakiRegisteredConsole("", "", true, "AABBCC000003", new byte[16], Enumerable.Repeat((byte)2, 16).ToArray(), "0000", "chiaki");

        // An empty host name falls back to "PS5" and an empty account to "". The console pin comes
        // out null.
        var credentials = registered.ToPairingCredentials("127.0.0.6");

        Assert.Equal(("127.0.0.6", "PS5", "", null, "AABBCC000003"), (credentials.HostIp, credentials.HostName, credentials.PsnAccountIdBase64, credentials.ConsolePin, credentials.NormalizedMacHex));
        Assert.True(credentials.HasValidKeys);
    }

    [Fact]
    public void HeadlessCompanionDimsAndDisposeTurnsDisplayOff()
    {
        Assert.Equal(DisplayAwakeLevel.Dim, DisplayAwakeController.ComputeAwakeLevel(true, false, true, true, false, false, 0));
        Assert.Equal(DisplayAwakeLevel.Off, DisplayAwakeController.ComputeAwakeLevel(true, false, true, false, true, false, 0));

        var applied = new List<DisplayAwakeLevel>();
        var controller = new DisplayAwakeController(applied.Add);
        controller.SetLevel(DisplayAwakeLevel.Dim);
        // Disposing twice is allowed. The last level applied is Off, and SetLevel after Dispose
        // applies nothing and reports Off.
        controller.Dispose();
        controller.Dispose();
        Assert.Equal(DisplayAwakeLevel.Off, controller.SetLevel(DisplayAwakeLevel.On));
        Assert.Equal([DisplayAwakeLevel.Dim, DisplayAwakeLevel.Off], applied);
    }
}
