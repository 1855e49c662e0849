using BepInEx.Configuration;
using HarmonyLib;
using Ink.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EventTweaks.patches;

/// <summary>
/// Adds a choice to the Archus event that hands back the wing upgrade from Clipped Wings: the wing is taken off the
/// deck unit carrying it, four rolls for rare relics follow, and Archus then offers his artifact.
/// </summary>
internal static class ArchusWing
{
    internal static ConfigEntry<int> ArchusTicketCount = null!;

    private const string Knot = "CorruptedAngels";
    private const string WingUpgrade = "ClippedWingsWing2RewardUpgrade";
    private const string GiveWingCommand = "EVENTTWEAKS_GIVE_ARCHUS_WING";

    /// <summary>
    /// Exact compiled text of the Purify choice; the new choice is inserted right after it, so any
    /// change to the game's Ink leaves the knot untouched.
    /// </summary>
    private const string PurifyChoice = "\"^Purify\",\"/str\",{\"x()\":\"GetTrainHealth\"},10,\">\",\"/ev\",{\"*\":\".^.c-0\",\"flg\":5},";
    private const string GiveWingChoice = "\"ev\",\"str\",\"^EventTweaksGiveWing\",\"/str\",\"/ev\",{\"*\":\".^.c-2\",\"flg\":4},";
    /// <summary>
    /// Uses index c-2 because the knot's existing choices take c-0 and c-1; the command line runs
    /// before the first roll.
    /// </summary>
    private const string GiveWingBranch = "\"c-2\":[\"\\n\",\"^>>>EVENTTWEAKS_GIVE_ARCHUS_WING\",\"\\n\",{\"->\":\"CorruptedAngels.EventTweaksWing1\"},{\"#f\":7}],";
    private const string BranchEnd = "\"g-0\":[\"end\",{\"#f\":7}]}],{";
    /// <summary>
    /// The roll and restored stitches are spliced in just before the round2 stitch, after the
    /// knot's g-0 gather.
    /// </summary>
    private const string StitchAnchor = BranchEnd + "\"round2\":";
    private const string FelFarewell = "\"^<style=\\\"Body\\\"><darkangel>\\\"Now, Seraph will learn to kneel before me. Heaven's throne will be mine...\\\"</darkangel>\",\"\\n\",\"^With an eruption of shadow, <darkangel><shake>ARCHUS</darkangel></shake> disappears into the darkness. </style>\",\"\\n\",";
    private const string Declined = "\"^<style=\\\"Body\\\">You decline the artifact. Before you have a chance to look up, you see <darkangel><shake>ARCHUS</darkangel></shake> trudging down the path alone.</style>\",\"\\n\",";
    private const string Restored = "\"EventTweaksRestored\":[\"^EventTweaks_ArchusRestored\",\"\\n\","
        + "\"ev\",\"str\",\"^GainArtifact\",\"/str\",\"/ev\",{\"*\":\".^.c-0\",\"flg\":4},"
        + "\"ev\",\"str\",\"^Leave\",\"/str\",\"/ev\",{\"*\":\".^.c-1\",\"flg\":4},"
        + "{\"c-0\":[\"\\n\",\"^>>>GIVE_REWARD: CorruptedAngelRelicReward\",\"\\n\"," + FelFarewell + "\"end\",{\"#f\":7}],"
        + "\"c-1\":[\"\\n\"," + Declined + "\"end\",{\"#f\":7}],\"#f\":3}],";

    /// <summary>
    /// Four even rolls in a row: each win hands out that roll's rare relic reward, and after the last roll the
    /// restored knot follows.
    /// </summary>
    private static readonly string Rolls = string.Concat(Enumerable.Range(1, 4).Select(k =>
    {
        // Rolls 1 to 3 lead to the next roll and roll 4 leads to the restored knot, whether or not
        // the roll was won.
        string next = $"{Knot}.{(k < 4 ? $"EventTweaksWing{k + 1}" : "EventTweaksRestored")}";
        // Ink's rnd draws from 1 to 2 inclusive, so each roll wins with a one in two chance,
        // giving on average two rare relic rewards over four rolls.
        return $"\"EventTweaksWing{k}\":[\"ev\",1,2,\"rnd\",1,\"==\",\"/ev\",{{\"->\":\"{Knot}.EventTweaksWing{k}.win\",\"c\":true}},"
            + $"{{\"->\":\"{next}\"}},{{\"win\":[\"^>>>GIVE_REWARD: CorruptedAngelRareRelicReward{k}\",\"\\n\","
            + $"{{\"->\":\"{next}\"}},null],\"#f\":3}}],";
    }));

    public static void Init(ConfigFile config)
    {
        ArchusTicketCount = config.Bind("Archus Wing", "ArchusTicketCount", 20,
            new ConfigDescription("Lottery tickets of the Archus event once Clipped Wings is on an earlier ring of the map; otherwise it keeps the game's 10. Events at a distance are drawn in proportion to their tickets.",
                new AcceptableValueRange<int>(1, 1000)));
    }

    /// <summary>
    /// First deck unit carrying the wing upgrade, or null.
    /// </summary>
    private static CardState? WingBearer(SaveManager saveManager)
        => saveManager.GetDeckState().Find(card => card.GetCardStateModifiers().GetCardUpgrades()
            .Exists(u => u.GetAssetName() == WingUpgrade));

    /// <summary>
    /// Adds the give-wing choice with its branch, the rolls and the restored knot to the compiled story text.
    /// </summary>
    [HarmonyPatch(typeof(Story), MethodType.Constructor, new Type[] { typeof(string) })]
    private static class RewriteKnot
    {
        private static void Prefix(ref string __0)
        {
            if (!__0.Contains($"\"{Knot}\":")) return;
            // All four anchors must be present; a partial rewrite would leave diverts pointing at
            // stitches that were never added.
            if (!__0.Contains(PurifyChoice) || !__0.Contains(StitchAnchor) || !__0.Contains(FelFarewell) || !__0.Contains(Declined))
            {
                Plugin.Logger.LogWarning($"{Knot} changed in the Ink story; Archus' Wing left as is.");
                return;
            }
            __0 = __0.Replace(PurifyChoice, PurifyChoice + GiveWingChoice)
                .Replace(StitchAnchor, GiveWingBranch + BranchEnd + Rolls + Restored + "\"round2\":");
        }
    }

    /// <summary>
    /// Handles the give-wing command: takes the wing upgrade off its carrier and refreshes the card text.
    /// </summary>
    [HarmonyPatch(typeof(InkWriter), nameof(InkWriter.HandleCommand))]
    private static class Commands
    {
        private static bool Prefix(string command, SaveManager ____saveManager, ref bool __result)
        {
            if (command != GiveWingCommand) return true;
            CardState? carrier = WingBearer(____saveManager);
            CardUpgradeState? wing = carrier?.GetCardStateModifiers().GetCardUpgrades().Find(u => u.GetAssetName() == WingUpgrade);
            // A warning is logged both when no wing is found and when removal fails, but the
            // command is still treated as handled.
            if (wing == null || !carrier!.RemoveUpgrade(wing, carrier.GetCardStateModifiers()))
                Plugin.Logger.LogWarning("Archus' Wing: no deck unit lost the wing.");
            carrier?.UpdateCardBodyText(____saveManager);
            // Reporting the command as handled and skipping the original stops the game from
            // treating the mod's command as unknown.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Hides the give-wing choice when no deck unit carries the wing, and names the carrier in the choice's text.
    /// </summary>
    [HarmonyPatch(typeof(InkWriter), nameof(InkWriter.GetStoryChoiceData))]
    private static class Choices
    {
        private static void Prefix(List<Choice> choices, StoryEventData ____currentStoryEventData, SaveManager ____saveManager)
        {
            // Runs before the choices are turned into data, so a hidden choice never reaches the
            // screen.
            if (____currentStoryEventData?.KnotName != Knot || WingBearer(____saveManager) != null) return;
            choices.RemoveAll(c => c.text == "EventTweaksGiveWing");
        }

        private static void Postfix(List<StoryChoiceData> __result, StoryEventData ____currentStoryEventData, SaveManager ____saveManager)
        {
            if (____currentStoryEventData?.KnotName != Knot) return;
            foreach (Choice choice in __result.Select(d => d.choice).Where(c => c.choiceId == "EventTweaksGiveWing"))
                choice.optionalText = choice.optionalText?.Replace("{unit}", WingBearer(____saveManager)?.GetTitle());
        }
    }

    /// <summary>
    /// Boosts the Archus event's tickets while Clipped Wings is queued on the map; otherwise the game's count stays.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.GenerateStoryEventsAtDistance))]
    private static class ArchusTickets
    {
        /// <summary>
        /// IsEventQueued is private, so it is bound once as a delegate instead of being reflected
        /// on every call.
        /// </summary>
        private static readonly Func<SaveManager, StoryEventData, bool> IsEventQueued = AccessTools.MethodDelegate<Func<SaveManager, StoryEventData, bool>>(
            AccessTools.Method(typeof(SaveManager), "IsEventQueued"));

        /// <summary>
        /// Runs before each draw so the ticket count matches the current map; once the event is no
        /// longer queued, the game's count comes back.
        /// </summary>
        private static void Prefix(SaveManager __instance)
        {
            AllGameData gameData = __instance.GetAllGameData();
            StoryEventData? story = gameData.FindStoryEventDataByName(Knot);
            StoryEventData? map = gameData.FindStoryEventDataByName("ClippedWings");
            if (story != null && map != null)
                EventTickets.Set(story, IsEventQueued(__instance, map), ArchusTicketCount.Value);
        }
    }
}
