using App;
using PronounGuides;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;
using ScreenTranslation;
using Support;
using Xunit;

namespace PS5Translator.Tests;

public class PronounTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so parallel tests never read or delete each other's
    /// guide files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "ps5t-pronoun-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A fixed clock injected into every resolver keeps the timing of turns and retries
    /// deterministic.
    /// </summary>
    private DateTimeOffset now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public PronounTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        // A cleanup failure, such as a file still held open, is ignored so it cannot fail a test
        // that passed.
        try { Directory.Delete(dir, true); } catch { }
    }

    // The separator the resolver joins a speaker and a listener with in a pair key.
    private static string Pair(string speaker, string listener) =>
        speaker + HashHelper.LookupString(2792, 72638, 2, -626296275) + listener;

    // With a folder the resolver reads and deletes guide files there; without one it keeps guides in memory.
    private PronounResolver NewResolver(Action<string>? log = null, bool inMemory = false) =>
        new(inMemory ? null : dir, log, null, () => now) { EnableGameCastPreWarm = false };

    // A learned guide file as SaveGuide writes it.
    private void WriteGuideFile(string fileName, PronounGuideDocument guide) =>
        File.WriteAllText(Path.Combine(dir, fileName), System.Text.Json.JsonSerializer.Serialize(guide));

    /// <summary>
    /// This advances the injected clock, by 2 seconds unless told otherwise, so consecutive lines
    /// arrive at distinct times.
    /// </summary>
    private DateTimeOffset Tick(int seconds = 2) => now = now.AddSeconds(seconds);

    private static PronounGuideDocument Guide() => new()
    {
        GameId = "testgame",
        Characters = { ["Alice"] = new PronounCharacterProfile { Role = "captain" } },
        Pairs = { [Pair("Alice", "Bob")] = new PronounPairRule { Self = "tớ", Other = "cậu", Tone = "tone_key_2" } },
    };

    [Fact]
    public void ResolvesPronounsForALineFromSpeakerAndListener()
    {
        var resolver = NewResolver(inMemory: true);
        // The guide is saved as "TestGame" and read back as "testgame", so the game id lookup
        // ignores case.
        resolver.SaveGuide("TestGame", Guide());

        var direct = resolver.GetPronounsForListener("testgame", "Alice", "Bob");
        // The guide's tone string "tone_key_2" comes back as PronounTone.Casual.
        Assert.Equal(("tớ", "cậu", PronounTone.Casual), (direct.Self, direct.Other, direct.Tone));

        // Bob's line only records Bob as the last speaker. That is what makes Bob the listener of
        // the next line.
        resolver.ResolveRewrite("testgame", "Bob: Are you ready?");
        Tick();
        // Alice answers Bob, who spoke last: the line takes the guide's pair for Alice to Bob.
        ResolvedLine line = resolver.ResolveRewrite("testgame", "Alice: I am ready.");
        Assert.True(line.HasSpeaker);
        Assert.Equal(("Alice", "Bob", "tớ", "cậu", PronounTone.Casual),
            (line.CanonicalSpeaker, line.CanonicalListener, line.Rule.Self, line.Rule.Other, line.Rule.Tone));
    }

    [Fact]
    public void SavesLoadsAndRemovesAGuide()
    {
        var memory = NewResolver(inMemory: true);
        memory.SaveGuide("testgame", Guide());
        // A guide stored through SaveGuide counts as a user override even without a folder.
        Assert.True(memory.GetGuideSnapshot("testgame").HasUserOverride);

        WriteGuideFile("testgame.roles.ai.json", Guide());
        var reloaded = NewResolver();
        reloaded.LoadGuidesFromDisk();
        // The file is written under "testgame" and looked up as "TESTGAME".
        GameGuide snapshot = reloaded.GetGuideSnapshot("TESTGAME");
        Assert.True(snapshot.HasUserOverride);
        Assert.Equal("Alice", Assert.Single(snapshot.Characters).Name);
        Assert.Single(snapshot.Pairs);
        Assert.Contains("testgame", reloaded.GetKnownCharacterNames());

        // RemoveGuide returns false here, yet afterwards the file is gone and the snapshot has no
        // characters.
        Assert.False(reloaded.RemoveGuide("testgame"));
        Assert.False(File.Exists(Path.Combine(dir, "testgame.roles.ai.json")));
        Assert.Empty(reloaded.GetGuideSnapshot("testgame").Characters);
    }

    [Fact]
    public async Task LearnsAPairInTheBackgroundThroughTheRunnerItIsGiven()
    {
        var prompts = new List<string>();
        PronounResolver.InferenceRunner runner = (system, user, ct) =>
        {
            // The runner is called from a background task, so the list is locked while it is
            // filled.
            lock (prompts) prompts.Add(user);
            // The JSON follows a leading "Sure:", so the reply parser has to find the object
            // inside surrounding text.
            return Task.FromResult<string?>("Sure: {\"forward\": {\"self\": \"tớ\", \"other\": \"cậu\", \"tone\": \"casual\"}}");
        };
        var resolver = NewResolver();
        // This records the source reported before anything is learned, so the later assertion
        // proves learning changed it.
        string notLearned = resolver.GetPronounsForListener("g1", "Alice", "Bob").Source;

        resolver.ResolveRewrite("g1", "Bob: Hello there.", null, runner);
        Tick();
        resolver.ResolveRewrite("g1", "Alice: Good to see you.", "Game One", runner);
        // Learning finishes in the background; the assertions only hold after the pending tasks
        // complete, or after 5 seconds.
        await resolver.WaitForPendingTasksAsync(TimeSpan.FromSeconds(5));

        // Only Alice's reply to Bob produces a request. Bob's opening line, with no earlier
        // speaker, asks nothing.
        string prompt = Assert.Single(prompts);
        Assert.Contains("Speaker: Alice", prompt);
        Assert.Contains("Listener: Bob", prompt);
        // The display title passed with the line reaches the prompt.
        Assert.Contains("Game One", prompt);
        string learned = resolver.GetPronounsForListener("g1", "Alice", "Bob").Source;
        Assert.NotEqual(notLearned, learned);
        Assert.Equal(HashHelper.LookupString(2812, 73212, 11, -159419135), learned);
    }

    [Fact]
    public async Task AFailedLearningRequestBacksOffBeforeAskingAgain()
    {
        int calls = 0;
        PronounResolver.InferenceRunner runner = (system, user, ct) =>
        {
            Interlocked.Increment(ref calls);
            // A reply with no JSON in it counts as a failed learning attempt.
            return Task.FromResult<string?>("no json here");
        };
        var resolver = NewResolver();
        resolver.ResolveRewrite("g2", "Bob: Hello there.", null, runner);
        Tick();
        resolver.ResolveRewrite("g2", "Alice: Good to see you.", null, runner);
        await resolver.WaitForPendingTasksAsync(TimeSpan.FromSeconds(5));
        // Only 4 clock seconds pass between the failure and the repeat of Alice answering Bob. A
        // single call proves the back-off is longer than that.
        Tick();
        resolver.ResolveRewrite("g2", "Bob: Where are we going?", null, runner);
        Tick();
        resolver.ResolveRewrite("g2", "Alice: To the harbour.", null, runner);
        await resolver.WaitForPendingTasksAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(1, calls);
    }

    [Fact]
    public void DisabledResolverAndLinesWithoutSpeakerLeaveTheTranslation()
    {
        var resolver = NewResolver(inMemory: true);
        resolver.SaveGuide("testgame", Guide());

        // A line without a "Name:" prefix has no speaker, and ApplyRewrite returns the translation
        // unchanged.
        ResolvedLine narration = resolver.ResolveRewrite("testgame", "The wind howls.");
        Assert.False(narration.HasSpeaker);
        Assert.Equal("Gió hú.", resolver.ApplyRewrite("The wind howls.", "Gió hú.", narration));

        // Once disabled, the speaker prefix is ignored even though a guide exists, and the
        // translation passes through.
        resolver.Enabled = false;
        Assert.False(resolver.ResolveRewrite("testgame", "Alice: I am ready.").HasSpeaker);
        Assert.Equal("Tôi sẵn sàng.", resolver.RewriteLine("testgame", "Alice: I am ready.", "Tôi sẵn sàng."));
    }

    [Fact]
    public void ABrokenGuideFileIsLoggedAndSkipped()
    {
        var log = new List<string>();
        WriteGuideFile("goodgame.roles.ai.json", Guide());
        // This name does not follow the "*.roles.ai.json" pattern, yet the log shows it is still
        // read and its parse failure reported.
        File.WriteAllText(Path.Combine(dir, "broken.lock.json"), "{ not json");

        var resolver = NewResolver(log.Add);
        resolver.LoadGuidesFromDisk();

        Assert.Contains(log, l => l.Contains("broken.lock.json"));
        // The good file is named "goodgame…" but is found under "testgame". The game id therefore
        // comes from the document, not the file name.
        Assert.Single(resolver.GetGuideSnapshot("testgame").Pairs);
    }

    [Fact]
    public void SessionEraLocksOnAConfidentSignalOnly()
    {
        var tracker = new SessionPronounTracker();
        // A confidence of 0.5 does not lock the era, and the turn stays Initial and Default. The
        // 1.0 signal below converges.
        tracker.RecordSignal(SessionEraProfile.Classic, "Old Kingdom", 0.5);
        PronounResolution weak = tracker.ResolveTurn(null, null, null, "Guard: Halt!");
        Assert.Equal((EraConvergenceStage.Initial, SessionEraProfile.Default), (weak.Stage, weak.PrimaryEra));

        tracker.RecordSignal(SessionEraProfile.Classic, "Old Kingdom", 1.0);
        PronounResolution locked = tracker.ResolveTurn(null, null, null, "Guard: Halt! Who goes there?");
        Assert.Equal((EraConvergenceStage.Converged, SessionEraProfile.Classic, "Old Kingdom"), (locked.Stage, locked.PrimaryEra, locked.InferredSettingTitle));

        // Reset drops the locked era, so the next turn is back to Default.
        tracker.Reset();
        Assert.Equal(SessionEraProfile.Default, tracker.ResolveTurn(null, null, null, "Guard: Halt!").PrimaryEra);
    }

    [Fact]
    public void PresetCatalogParsesEraAndBuildsNoInstructionForFreeText()
    {
        Assert.Equal(SessionEraProfile.Default, PresetCatalog.ParseEraProfile(null, null));
        // Free text that names no catalog game clears the detected game; input too short to be a
        // game name is read for era cues and, finding none, is Minimal.
        Assert.Equal(SessionEraProfile.Default, PresetCatalog.ParseEraProfile("qqzx untitled 42"));
        Assert.Equal(SessionEraProfile.Minimal, PresetCatalog.ParseEraProfile("x"));
        // Free text with no era cue builds no instruction, and the out value is empty rather than
        // null.
        Assert.False(PresetCatalog.TryBuildEraInstruction("Translate tersely.", SessionEraProfile.Modern, out string instruction));
        Assert.Equal(string.Empty, instruction);
        Assert.NotNull(PresetCatalog.PresetForEra(SessionEraProfile.Classic));
    }

    [Fact]
    public void StudioConfigAndGlossaryRoundTripThroughTheFiles()
    {
        // The padded, mixed-case id becomes "mygame", both as the file name "mygame.json" and as
        // the loaded GameId.
        var studio = new PerGameStudioConfig
        {
            GameId = " MyGame ",
            StyleInstruction = "Keep it short.",
            Glossary = { new GameGlossaryEntryDto { Source = "EMF", KeepOriginal = true }, new GameGlossaryEntryDto { Source = "Ghost", Target = "Ma" } },
        };
        GameDataFiles.SaveStudioConfig(dir, studio);
        Assert.True(File.Exists(Path.Combine(dir, "mygame.json")));

        PerGameStudioConfig loaded = GameDataFiles.LoadStudioConfig(dir, "MYGAME");
        Assert.Equal(("mygame", "Keep it short.", 2), (loaded.GameId, loaded.StyleInstruction, loaded.Glossary.Count));

        var glossary = new GlossaryResolver().GetGlossary(dir, "mygame", "othergame", null);
        // A translated entry maps to its Target, here looked up as "ghost". A KeepOriginal entry
        // maps the term to itself.
        Assert.Equal("Ma", glossary.Terms["ghost"]);
        Assert.Equal("EMF", glossary.Terms["EMF"]);
        var active = new GlossaryResolver().GetGlossary(dir, "OtherGame", "othergame", new PerGameStudioConfig { GameId = "othergame" });
        // Asking for OtherGame with its own empty config gives no terms; mygame's glossary does
        // not carry over.
        Assert.Empty(active.Terms);

        string bundle = GameDataFiles.SerializeRulesBundle("mygame", Guide(), loaded);
        var (pronouns, parsedStudio) = GameDataFiles.ParseRulesBundle(bundle, "ImportedGame");
        // Parsing replaces the bundle's "mygame" with the target id, lowercased, in both halves.
        Assert.Equal(("importedgame", "importedgame"), (pronouns!.GameId, parsedStudio!.GameId));
        Assert.Equal("cậu", pronouns.Pairs[Pair("Alice", "Bob")].Other);

        // A quoted field keeps its comma ("a,b"). A row with an empty target ("HP,,false") is read
        // as KeepOriginal although its column says false.
        List<GameGlossaryEntryDto> rows = GameDataFiles.ParseGlossaryCsv("source,target,keepOriginal\n\"a,b\",c,false\nHP,,false\n");
        Assert.Equal(2, rows.Count);
        Assert.Equal(("a,b", "c", false), (rows[0].Source, rows[0].Target, rows[0].KeepOriginal));
        Assert.True(rows[1].KeepOriginal);
    }

    [Fact]
    public void RulesBundleOfUnknownShapeIsRejected()
    {
        // Blank input, a non-object and an object with no known key are all rejected with
        // FormatException.
        Assert.Throws<FormatException>(() => GameDataFiles.ParseRulesBundle("  ", "g"));
        Assert.Throws<FormatException>(() => GameDataFiles.ParseRulesBundle("[1, 2]", "g"));
        Assert.Throws<FormatException>(() => GameDataFiles.ParseRulesBundle("{\"foo\": 1}", "g"));
        // A bundle with only a null glossary gives no pronoun guide and an empty studio config
        // with the id "g", lowercased from "G".
        var (pronouns, studio) = GameDataFiles.ParseRulesBundle("{\"glossary\": null}", "G");
        Assert.Null(pronouns);
        Assert.Equal("g", studio!.GameId);
        Assert.Empty(studio.Glossary);
    }

    [Fact]
    public void GenderAndVoiceHelpersPickStableVoices()
    {
        (VoiceGender womanSelf, VoiceGender sirAddress) = GenderInference.GetBodyGenders("I'm a woman, sir.");
        (VoiceGender manSelf, VoiceGender ladyAddress) = GenderInference.GetBodyGenders("I am a man, lady.");
        Assert.Equal((VoiceGender.Female, VoiceGender.Male), (womanSelf, sirAddress));
        Assert.Equal((VoiceGender.Male, VoiceGender.Female), (manSelf, ladyAddress));
        Assert.Equal((VoiceGender.Unknown, VoiceGender.Unknown), GenderInference.GetBodyGenders("Let's go."));

        var formatter = new VoiceNameFormatter();
        TtsVoiceSpec alice = formatter.ResolveVoice("g", "Alice", TtsEngineKind.Local, true);
        TtsVoiceSpec bob = formatter.ResolveVoice("g", "Bob", TtsEngineKind.Local, true);
        // The game id's case and a trailing colon on the name do not change the voice, so a
        // speaker keeps the same voice across lines.
        Assert.Equal(alice.Id, formatter.ResolveVoice("G", "Alice:", TtsEngineKind.Local, true).Id);
        Assert.NotEqual(alice.Id, bob.Id);
        // With the last flag false, every speaker gets the engine's default voice.
        Assert.Equal(VoiceNameFormatter.GetDefaultVoice(TtsEngineKind.Local).Id, formatter.ResolveVoice("g", "Alice", TtsEngineKind.Local, false).Id);
        // A numbered generic name such as "Bandit 3" is keyed as a crowd, and a null speaker as
        // narration.
        Assert.StartsWith(PS5Translator.Core.Localization.Strings.Vi_SCENE_CROWD, VoiceNameFormatter.BuildSpeakerKey("Bandit 3", bob, false, false));
        Assert.Equal(PS5Translator.Core.Localization.Strings.Vi_NARRATION, VoiceNameFormatter.BuildSpeakerKey(null!, bob, false, false));

        TtsVoiceSpec registered = VoiceRegistry.VoiceSpecs[0];
        Assert.True(VoiceRegistry.TryResolveVoiceName(registered.Id, out string byId));
        Assert.True(VoiceRegistry.TryResolveVoiceName(VoiceNameFormatter.GetCompactDisplayName(registered), out string byName));
        Assert.Equal((registered.NativeVoiceName, registered.NativeVoiceName), (byId, byName));
        Assert.False(VoiceRegistry.TryResolveVoiceName("no such voice", out string none));
        Assert.Equal(string.Empty, none);
        // A name matching no voice gets the speed factor 0.88.
        Assert.Equal(0.88, VoiceNameFormatter.GetTurboSpeedFactor("no such voice"));
    }

    [Fact]
    public void LearnedSelfDescriptionGivesTheSpeakerThatGender()
    {
        var resolver = NewResolver(inMemory: true);
        resolver.LearnLine("testgame", "Carol: I'm a woman, and I fight.");
        (string name, PronounCharacterProfile? carol) = resolver.SplitSpeakerLine("testgame", "Carol");
        Assert.Equal(VoiceGender.Female, GenderInference.GetVoiceGender(name, carol));
    }
}
