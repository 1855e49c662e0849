using System.Text.Json;
using EventTweaks;
using EventTweaks.patches;
using HarmonyLib;
using Ink.Runtime;
using Xunit;

namespace EventTweaks.Tests;

/// <summary>
/// Each job of the plug-in, loaded once as BepInEx loads it, on the stand-ins and the compiled story in story.json.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// The command as HandleCommand receives it, without the &gt;&gt;&gt; that marks a command line
    /// in the story.
    /// </summary>
    private const string GiveWing = "EVENTTWEAKS_GIVE_ARCHUS_WING";
    private static readonly string LoadOutput;
    private static readonly string StoryJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "story.json"));

    /// <summary>
    /// The static constructor runs before the first test instance is created, so Awake has run, and
    /// its output is kept, before any test body.
    /// </summary>
    static PluginTests() => LoadOutput = Captured(new Plugin().Awake);

    /// <summary>
    /// What the action writes to the console.
    /// </summary>
    private static string Captured(Action action)
    {
        // The console is restored in finally, so a throwing action cannot leave later tests
        // writing into this buffer.
        TextWriter console = Console.Out;
        StringWriter output = new();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// A unit carrying the upgrade asset that the give-wing command and choice look for.
    /// </summary>
    private static CardState Carrier(string title) => new(title, new CardUpgradeState("ClippedWingsWing2RewardUpgrade"));

    /// <summary>
    /// Without game data or a queue, the run has no story events and nothing queued.
    /// </summary>
    private static SaveManager Run(string champion, List<CardState> deck, AllGameData? gameData = null, List<StoryEventData>? queued = null)
        => new(gameData ?? new AllGameData(), new ChampionData { championCardData = new CardData(champion) }, deck, queued ?? []);

    /// <summary>
    /// Begins the knot's event and offers the choices, giving back the choices kept.
    /// </summary>
    private static List<Choice> Offer(SaveManager save, string knot, params string[] choices)
    {
        // A new writer makes a new Story, so each offer starts from a freshly built story.
        InkWriter writer = new(save, StoryJson);
        writer.BeginStory(new StoryEventData(knot, 10));
        return writer.GetStoryChoiceData([.. choices.Select(text => new Choice { text = text })]).ConvertAll(d => d.choice);
    }

    /// <summary>
    /// Split gives one more piece than there are matches: "a,b,a".Split("a") gives 3 pieces, so 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void AwakeLogsBindsAndPatches()
    {
        Assert.Contains($"[Info   :EventTweaks] Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!", LoadOutput);
        Assert.Equal(25, HephsBlueprints.HephTicketCount.Value);
        Assert.Equal(20, ArchusWing.ArchusTicketCount.Value);
        Assert.True(Harmony.HasAnyPatches(MyPluginInfo.PLUGIN_GUID));
    }

    [Fact]
    public void HephRewriteCallsTheCountAndSendsFloorsToTheHammer()
    {
        string json = new Story(StoryJson).Json;
        Assert.Contains("[[\"ev\",{\"x()\":\"EventTweaks_TrainRoomCount\"},{\"f()\":\"GetTrainRoomInstallList\"}", json);
        Assert.Contains("{\"EventTweaksHammer\":", json);
        Assert.Contains("\"EventTweaksHammerOffer\":[\"^EventTweaks_HephHammerOffer\"", json);
        Assert.Contains("{\"c-0\":[\"\\n\",{\"->\":\"TrainRoomInstall.HephOffer\"}", json);
        // Each of the three floor reward branches must end by diverting to the hammer stitch.
        Assert.Equal(3, Count(json, "RelicReward\",\"\\n\",{\"->\":\"TrainRoomInstall.EventTweaksHammer\"}"));
        // Throws if the rewritten story is no longer valid JSON.
        JsonDocument.Parse(json).Dispose();
    }

    [Fact]
    public void BeginStoryBindsTheHephFunctionsAgainEachTime()
    {
        InkWriter heph = new(Run("Heph", []), StoryJson), other = new(Run("Rector", []), StoryJson);
        heph.BeginStory(new StoryEventData("TrainRoomInstall", 10));
        heph.BeginStory(new StoryEventData("TrainRoomInstall", 10));
        other.BeginStory(new StoryEventData("TrainRoomInstall", 10));
        Assert.Equal([3, true], [heph.CurrentStory.CallExternalFunction("EventTweaks_TrainRoomCount"), heph.CurrentStory.CallExternalFunction("EventTweaks_IsHeph")]);
        Assert.Equal([2, false], [other.CurrentStory.CallExternalFunction("EventTweaks_TrainRoomCount"), other.CurrentStory.CallExternalFunction("EventTweaks_IsHeph")]);
    }

    [Fact]
    public void HammerChoiceIsDroppedOnlyBesideFloorsInHephRuns()
    {
        string[] Texts(List<Choice> kept) => [.. kept.Select(c => c.text)];
        // The hammer is dropped when floors are offered beside it, kept when it is alone, and kept
        // in a non-Heph run.
        Assert.Equal(["UpperFloor", "LowerFloor"], Texts(Offer(Run("Heph", []), "TrainRoomInstall", "UpperFloor", "TakeHammer", "LowerFloor")));
        Assert.Equal(["TakeHammer"], Texts(Offer(Run("Heph", []), "TrainRoomInstall", "TakeHammer")));
        Assert.Equal(["UpperFloor", "TakeHammer"], Texts(Offer(Run("Rector", []), "TrainRoomInstall", "UpperFloor", "TakeHammer")));
    }

    [Fact]
    public void HephRunsGetHephTicketsAndOtherRunsTheGamesCount()
    {
        StoryEventData trainRoom = new("TrainRoomInstall", 10);
        AllGameData gameData = new(trainRoom);
        // The same StoryEventData is used for both runs, so 25 tickets from the Heph run must go
        // back to the game's 10 for the Rector run.
        Run("Heph", [], gameData).GenerateStoryEventsAtDistance();
        Assert.Equal(25, trainRoom.GetPriorityTicketCount());
        Run("Rector", [], gameData).GenerateStoryEventsAtDistance();
        Assert.Equal(10, trainRoom.GetPriorityTicketCount());
    }

    [Fact]
    public void ArchusRewriteAddsTheGiveWingChoiceRollsAndRestoredStitch()
    {
        string json = new Story(StoryJson).Json;
        // The give-wing choice is expected as c-2, after the first choice.
        Assert.Contains("{\"*\":\".^.c-0\",\"flg\":5},\"ev\",\"str\",\"^EventTweaksGiveWing\",\"/str\",\"/ev\",{\"*\":\".^.c-2\",\"flg\":4}", json);
        Assert.Contains("\"c-2\":[\"\\n\",\"^>>>EVENTTWEAKS_GIVE_ARCHUS_WING\"", json);
        for (int k = 1; k <= 4; k++) Assert.Contains($"\"EventTweaksWing{k}\":[\"ev\",1,2,\"rnd\"", json);
        Assert.Contains("{\"->\":\"CorruptedAngels.EventTweaksRestored\"},null]", json);
        Assert.Contains("\"EventTweaksRestored\":[\"^EventTweaks_ArchusRestored\"", json);
        JsonDocument.Parse(json).Dispose();
    }

    [Fact]
    public void GiveWingChoiceNeedsACarrierAndNamesIt()
    {
        Assert.Equal(["Purify"], Offer(Run("Heph", [new CardState("Imp")]), "CorruptedAngels", "Purify", "EventTweaksGiveWing").Select(c => c.text));
        // The carrier is the second deck unit, so the text must name it rather than the first
        // unit.
        Choice giveWing = Offer(Run("Heph", [new CardState("Imp"), Carrier("Seraph")]), "CorruptedAngels", "Purify", "EventTweaksGiveWing")[1];
        Assert.Equal("Seraph loses the wing; four rolls for rare relics follow.", giveWing.optionalText);
    }

    [Fact]
    public void GiveWingCommandTakesTheWingOffTheFirstCarrier()
    {
        CardState first = Carrier("Seraph"), second = Carrier("Imp");
        InkWriter writer = new(Run("Heph", [new CardState("Wyrm"), first, second]), StoryJson);
        Assert.True(writer.HandleCommand(GiveWing));
        // Only the first carrier in deck order loses the wing.
        Assert.Equal([0, 1], [first.GetCardStateModifiers().GetCardUpgrades().Count, second.GetCardStateModifiers().GetCardUpgrades().Count]);
        // Commands that are not the mod's return false, leaving them to the game.
        Assert.False(writer.HandleCommand("GIVE_REWARD: CorruptedAngelRelicReward"));

        writer = new(Run("Heph", [new CardState("Wyrm")]), StoryJson);
        bool handled = false;
        // With no carrier, the command still counts as handled and logs a warning.
        Assert.Contains("[Warning:EventTweaks] Archus' Wing: no deck unit lost the wing.", Captured(() => handled = writer.HandleCommand(GiveWing)));
        Assert.True(handled);
    }

    [Fact]
    public void ArchusTicketsFollowTheQueuedClippedWings()
    {
        StoryEventData angels = new("CorruptedAngels", 10), clippedWings = new("ClippedWings", 10);
        List<StoryEventData> queued = [clippedWings];
        // The queued list is shared with the run, so clearing it changes the next ticket count
        // from 20 back to 10.
        SaveManager save = Run("Heph", [], new AllGameData(angels, clippedWings), queued);
        save.GenerateStoryEventsAtDistance();
        Assert.Equal(20, angels.GetPriorityTicketCount());
        queued.Clear();
        save.GenerateStoryEventsAtDistance();
        Assert.Equal(10, angels.GetPriorityTicketCount());
    }

    /// <summary>
    /// The mod's lines take their text from json/plugin.json, which Awake registers with Trainworks Reloaded.
    /// </summary>
    [Fact]
    public void ModLinesAreLocalizedAndOtherLinesLeftToTheGame()
    {
        Assert.Equal("With the room installed, Heph holds out his hammer as well.", "EventTweaks_HephHammerOffer".LocalizeInk(null!));
        Assert.Equal("EventChoice_TrainRoomInstall_EventTweaksNoHammer", "EventChoice_TrainRoomInstall_EventTweaksNoHammer".LocalizeInk(null!));
    }

    [Fact]
    public void KnotMissingAnAnchorIsLeftAsItIsWithAWarning()
    {
        // Renaming one anchor in each knot must make the rewrite leave the whole story unchanged
        // and log one warning per knot.
        string broken = StoryJson.Replace("Floor3RelicReward", "Floor4Reward").Replace("\"^Purify\"", "\"^Cleanse\"");
        string json = "";
        string log = Captured(() => json = new Story(broken).Json);
        Assert.Equal(broken, json);
        Assert.Contains("[Warning:EventTweaks] TrainRoomInstall changed in the Ink story; Heph's Blueprints left as is.", log);
        Assert.Contains("[Warning:EventTweaks] CorruptedAngels changed in the Ink story; Archus' Wing left as is.", log);
    }
}
