using HarmonyLib;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace EventTweaks;

/// <summary>
/// Story events are drawn in proportion to their ticket counts. This sets an event's count and remembers the game's
/// own value so it can be put back.
/// </summary>
internal static class EventTickets
{
    /// <summary>
    /// The field is private to the game, so a by-ref accessor lets the count be read and written in
    /// place.
    /// </summary>
    private static readonly AccessTools.FieldRef<StoryEventData, int> TicketsRef = AccessTools.FieldRefAccess<StoryEventData, int>("priorityTicketCount");
    private static readonly Dictionary<StoryEventData, int> originals = [];

    /// <summary>
    /// Sets an event's ticket count, or back to the game's value.
    /// </summary>
    internal static void Set(StoryEventData story, bool boosted, int count)
    {
        ref int tickets = ref TicketsRef(story);
        // Only the first call records the original, so repeated boosts never overwrite the game's
        // value with a boosted one.
        if (!originals.TryGetValue(story, out int original)) originals[story] = original = tickets;
        tickets = boosted ? count : original;
    }
}
