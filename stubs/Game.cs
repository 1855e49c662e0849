// Stand-in for the game: one run's state (main champion, deck, story events and the events queued on the map), its
// term table, and the InkWriter that plays story events. It draws no events and shows nothing.
using System;
using System.Collections.Generic;
using Ink.Runtime;

public class StoryEventData(string knotName, int priorityTicketCount)
{
    private int priorityTicketCount = priorityTicketCount;

    public string KnotName { get; } = knotName;

    public int GetPriorityTicketCount() => priorityTicketCount;
}

public class AllGameData(params StoryEventData[] storyEvents)
{
    public StoryEventData? FindStoryEventDataByName(string name) => Array.Find(storyEvents, s => s.KnotName == name);
}

public class CardData(string name)
{
    public string GetName() => name;
}

public class ChampionData
{
    public CardData? championCardData;
}

public class SaveManager(AllGameData allGameData, ChampionData mainChampion, List<CardState> deck, List<StoryEventData> queuedEvents)
{
    public AllGameData GetAllGameData() => allGameData;
    public ChampionData? GetMainChampionData() => mainChampion;
    public List<CardState> GetDeckState() => deck;

    private bool IsEventQueued(StoryEventData storyEvent) => queuedEvents.Contains(storyEvent);

    /// <summary>
    /// Where the game draws the events of the map's next rings in proportion to their tickets; the stand-in draws none.
    /// </summary>
    public void GenerateStoryEventsAtDistance() { }
}

public class CardUpgradeState(string assetName)
{
    public string GetAssetName() => assetName;
}

public class CardStateModifiers(List<CardUpgradeState> upgrades)
{
    public List<CardUpgradeState> GetCardUpgrades() => upgrades;
}

public class CardState(string title, params CardUpgradeState[] upgrades)
{
    private readonly CardStateModifiers modifiers = new([.. upgrades]);

    public CardStateModifiers GetCardStateModifiers() => modifiers;
    public string GetTitle() => title;
    public bool RemoveUpgrade(CardUpgradeState upgrade, CardStateModifiers modifiers) => modifiers.GetCardUpgrades().Remove(upgrade);

    /// <summary>
    /// Where the game rewrites the card's text after its upgrades change; the stand-in shows no text.
    /// </summary>
    public void UpdateCardBodyText(SaveManager saveManager) { }
}

public class StoryChoiceData
{
    public Choice choice = new();
}

public interface ILocalizationParameterContext;

public static class LocalizationExtensions
{
    /// <summary>
    /// The game's term table: English text by key.
    /// </summary>
    internal static readonly Dictionary<string, string> Terms = [];

    public static string LocalizeInk(this string englishText, ILocalizationParameterContext context) => englishText;
    public static string Localize(this string key, ILocalizationParameterContext context) => Terms.TryGetValue(key, out string? text) ? text : key;
}

/// <summary>
/// Plays one story event at a time from a compiled story.
/// </summary>
public class InkWriter : ILocalizationParameterContext
{
    private readonly SaveManager _saveManager;
    private readonly Story _currentStory;
    private StoryEventData? _currentStoryEventData;

    public InkWriter(SaveManager saveManager, string storyJson)
    {
        _saveManager = saveManager;
        _currentStory = new Story(storyJson);
    }

    public Story CurrentStory => _currentStory;

    public void BeginStory(StoryEventData storyEventData) => _currentStoryEventData = storyEventData;

    /// <summary>
    /// Runs a story line's >>> command; the game knows none of the mod's.
    /// </summary>
    public bool HandleCommand(string command) => false;

    public List<StoryChoiceData> GetStoryChoiceData(List<Choice> choices) => choices.ConvertAll(c => new StoryChoiceData
    {
        choice = new Choice { text = c.text, choiceId = c.text, optionalText = $"EventChoice_{_currentStoryEventData?.KnotName}_{c.text}_Optional".Localize(this) },
    });
}
