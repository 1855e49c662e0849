// Does the host's part for EventTweaks on the stand-ins: BepInEx loads the plug-in, then the game plays one run's
// two events. Usage: dotnet run --project example -- <compiled story .json> <main champion> [<unit carrying the wing>]
using EventTweaks;
using Ink.Runtime;

if (args.Length < 2)
{
    Console.WriteLine("Usage: dotnet run --project example -- <compiled story .json> <main champion> [<unit carrying the wing>]");
    return 1;
}

// BepInEx's part.
new Plugin().Awake();

// The game's part: a run with that main champion and a deck of one unit, carrying the wing when one is named.
CardState unit = args.Length > 2 ? new(args[2], new CardUpgradeState("ClippedWingsWing2RewardUpgrade")) : new("Train Steward");
StoryEventData trainRoom = new("TrainRoomInstall", 10), angels = new("CorruptedAngels", 10), clippedWings = new("ClippedWings", 10);
SaveManager save = new(new AllGameData(trainRoom, angels, clippedWings), new ChampionData { championCardData = new CardData(args[1]) }, [unit], [clippedWings]);

save.GenerateStoryEventsAtDistance();
foreach (StoryEventData story in new[] { trainRoom, angels, clippedWings })
    Console.WriteLine($"{story.KnotName} tickets: {story.GetPriorityTicketCount()}");

InkWriter writer = new(save, File.ReadAllText(args[0]));
List<Choice> Offer(params string[] texts) => writer.GetStoryChoiceData([.. texts.Select(text => new Choice { text = text })]).ConvertAll(d => d.choice);

writer.BeginStory(trainRoom);
Console.WriteLine($"EventTweaks_TrainRoomCount: {writer.CurrentStory.CallExternalFunction("EventTweaks_TrainRoomCount")}, EventTweaks_IsHeph: {writer.CurrentStory.CallExternalFunction("EventTweaks_IsHeph")}");
Console.WriteLine($"TrainRoomInstall choices kept: {string.Join(", ", Offer("UpperFloor", "MiddleFloor", "LowerFloor", "TakeHammer").Select(c => c.text))}");
Console.WriteLine("EventTweaks_HephHammerOffer".LocalizeInk(writer));

writer.BeginStory(angels);
List<Choice> kept = Offer("Purify", "EventTweaksGiveWing");
Console.WriteLine($"CorruptedAngels choices kept: {string.Join(", ", kept.Select(c => c.text))}");
foreach (Choice choice in kept.Where(c => c.text == "EventTweaksGiveWing"))
    Console.WriteLine($"  {choice.text}: {choice.optionalText}");
// The game runs a story line that starts with >>> as a command.
bool handled = writer.HandleCommand(">>>EVENTTWEAKS_GIVE_ARCHUS_WING"[3..]);
Console.WriteLine($"Command handled: {handled}; {unit.GetTitle()}'s upgrades left: [{string.Join(", ", unit.GetCardStateModifiers().GetCardUpgrades().Select(u => u.GetAssetName()))}]");
Console.WriteLine("EventTweaks_ArchusRestored".LocalizeInk(writer));
return 0;
