using BepInEx.Configuration;
using HarmonyLib;
using Ink.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EventTweaks.patches;

/// <summary>
/// At the Trainyard event, Heph runs are offered three install options instead of two, and after a floor reward a
/// hammer offer follows. The event is also drawn more often in Heph runs.
/// </summary>
/// <remarks>
/// The compiled story text is patched when a story is created; the functions it calls are bound by this mod.
/// </remarks>
internal static class HephsBlueprints
{
    internal static ConfigEntry<int> HephTicketCount = null!;

    private const string Knot = "TrainRoomInstall";
    private const string CountFunction = "EventTweaks_TrainRoomCount";
    private const string IsHephFunction = "EventTweaks_IsHeph";
    private const string TermPrefix = "EventTweaks_";

    private const string InkOffer = "\"TrainRoomInstall\":[[\"ev\",2,{\"f()\":\"GetTrainRoomInstallList\"}";
    /// <summary>
    /// The fixed count of 2 becomes a call to the mod's function, which returns 3 in Heph runs and
    /// 2 otherwise.
    /// </summary>
    private const string PatchedOffer = "\"TrainRoomInstall\":[[\"ev\",{\"x()\":\"EventTweaks_TrainRoomCount\"},{\"f()\":\"GetTrainRoomInstallList\"}";
    private const string HammerDivert = "{\"->\":\"TrainRoomInstall.EventTweaksHammer\"}";
    private const string StitchAnchor = "{\"HephOffer\":";
    /// <summary>
    /// Non-Heph runs fall through straight to the ending, so only Heph runs see the hammer offer;
    /// taking the hammer goes on to the game's HephOffer stitch, which gives it, and leaving it ends the event.
    /// </summary>
    private const string HammerStitches = "{\"EventTweaksHammer\":[[\"ev\",{\"x()\":\"EventTweaks_IsHeph\"},\"/ev\",{\"->\":\".^.b\",\"c\":true},{\"b\":[{\"->\":\"TrainRoomInstall.EventTweaksHammerOffer\"},null]}],"
        + "{\"->\":\"TrainRoomInstall.ending\"},{\"#f\":3}],\"EventTweaksHammerOffer\":[\"^EventTweaks_HephHammerOffer\",\"\\n\","
        + "\"ev\",\"str\",\"^EventTweaksTakeHammer\",\"/str\",\"/ev\",{\"*\":\".^.c-0\",\"flg\":4},"
        + "\"ev\",\"str\",\"^EventTweaksNoHammer\",\"/str\",\"/ev\",{\"*\":\".^.c-1\",\"flg\":4},"
        + "{\"c-0\":[\"\\n\",{\"->\":\"TrainRoomInstall.HephOffer\"},{\"#f\":7}],"
        + "\"c-1\":[\"\\n\",{\"->\":\"TrainRoomInstall.ending\"},{\"#f\":7}],\"#f\":3}],\"HephOffer\":";

    public static void Init(ConfigFile config)
    {
        HephTicketCount = config.Bind("Hephs Blueprints", "HephTicketCount", 25,
            new ConfigDescription("Lottery tickets of the Trainyard event in Heph runs; other runs keep the game's 10. Events at a distance are drawn in proportion to their tickets.",
                new AcceptableValueRange<int>(1, 1000)));
    }

    /// <summary>
    /// Whether the run's main champion is Heph.
    /// </summary>
    private static bool IsHeph(SaveManager saveManager) => saveManager.GetMainChampionData()?.championCardData?.GetName() == "Heph";

    /// <summary>
    /// A floor reward followed by its divert to the ending; the reward part is kept as group 1.
    /// </summary>
    private static readonly Regex FloorDivert = new(@"(>>>GIVE_REWARD: TrainRoomInstallFloor\dRelicReward"",""\\n"",)" + Regex.Escape(@"{""->"":"".^.^.^.^.^.ending""}"));

    /// <summary>
    /// Lets the offer count come from the mod's function, adds the hammer stitches and sends the three floor rewards
    /// to the hammer stitch instead of the ending. Left untouched unless all anchors are found.
    /// </summary>
    [HarmonyPatch(typeof(Story), MethodType.Constructor, new Type[] { typeof(string) })]
    private static class RewriteKnot
    {
        private static void Prefix(ref string __0)
        {
            if (!__0.Contains($"\"{Knot}\":")) return;
            // Exactly three floor rewards are expected; any other count means the knot differs
            // from the one this rewrite targets.
            if (!__0.Contains(InkOffer) || !__0.Contains(StitchAnchor) || FloorDivert.Matches(__0).Count != 3)
            {
                Plugin.Logger.LogWarning($"{Knot} changed in the Ink story; Heph's Blueprints left as is.");
                return;
            }
            // The floor diverts are rewritten last, after the other anchors have been replaced.
            __0 = FloorDivert.Replace(__0.Replace(InkOffer, PatchedOffer).Replace(StitchAnchor, HammerStitches), "$1" + HammerDivert);
        }
    }

    /// <summary>
    /// Binds the two functions the rewritten knot calls, replacing any earlier binding.
    /// </summary>
    [HarmonyPatch(typeof(InkWriter), nameof(InkWriter.BeginStory))]
    private static class BindFunctions
    {
        private static void Prefix(Story ____currentStory, SaveManager ____saveManager)
        {
            if (____currentStory == null) return;
            // A story whose functions are already bound would throw on a second bind, so any
            // earlier binding is removed first.
            ____currentStory.TryUnbindExternalFunction(CountFunction);
            // The lambdas capture this save manager, which is why they are bound again for each
            // story that begins.
            ____currentStory.BindExternalFunction(CountFunction, () => IsHeph(____saveManager) ? 3 : 2);
            ____currentStory.TryUnbindExternalFunction(IsHephFunction);
            ____currentStory.BindExternalFunction(IsHephFunction, () => IsHeph(____saveManager));
        }
    }

    /// <summary>
    /// In Heph runs, drops a hammer choice offered alongside floor choices.
    /// </summary>
    [HarmonyPatch(typeof(InkWriter), nameof(InkWriter.GetStoryChoiceData))]
    private static class DropHammerChoice
    {
        private static void Prefix(List<Choice> choices, StoryEventData ____currentStoryEventData, SaveManager ____saveManager)
        {
            if (____currentStoryEventData?.KnotName != Knot || !IsHeph(____saveManager)) return;
            // The drop only applies while floor choices are on offer; at the mod's own hammer
            // offer the game's TakeHammer choice is not present.
            if (!choices.Exists(c => c.text.EndsWith("Floor"))) return;
            choices.RemoveAll(c => c.text == "TakeHammer");
        }
    }

    /// <summary>
    /// Heph runs draw this event more often.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.GenerateStoryEventsAtDistance))]
    private static class HephTickets
    {
        private static void Prefix(SaveManager __instance)
        {
            StoryEventData? story = __instance.GetAllGameData().FindStoryEventDataByName(Knot);
            if (story != null) EventTickets.Set(story, IsHeph(__instance), HephTicketCount.Value);
        }
    }

    /// <summary>
    /// Ink lines starting with the mod's prefix are looked up as localization keys.
    /// </summary>
    [HarmonyPatch(typeof(LocalizationExtensions), nameof(LocalizationExtensions.LocalizeInk))]
    private static class TermLines
    {
        private static bool Prefix(string? englishText, ILocalizationParameterContext context, ref string __result)
        {
            // Lines without the prefix go on to the game's own handling unchanged.
            if (englishText?.StartsWith(TermPrefix) != true) return true;
            __result = englishText.Localize(context);
            return false;
        }
    }
}
