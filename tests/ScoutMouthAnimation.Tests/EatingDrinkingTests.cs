using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// Eating, drinking and feeding a friend, run through the host: the mouth frames a held food or
/// drink shows, and which items and calls the plug-in lets animate.
/// </summary>
public class EatingDrinkingTests
{
    /// <summary>
    /// Intervals of whole frames (6 and 12) so that every frame of a sequence falls on a known
    /// frame, and different for eating and drinking so that a swapped setting shows.
    /// </summary>
    private const string Intervals = "[Eating]\nFrameInterval = 0.1\n[Drinking]\nFrameInterval = 0.2\n";

    [Fact]
    public void HeldFoodLoopsBitesStopsOnCancelAndChewsThreePassesOnConsume()
    {
        HostSession session = HostSession.Run("""
            scout Scout local
            new Berrynana
            add Berrynana Item
            set Berrynana:Item.holderCharacter Scout
            wait 0.1
            call Berrynana:Item StartUsePrimary
            wait 0.05
            face Scout
            wait 0.4
            face Scout
            wait 0.5
            face Scout
            call Berrynana:Item CancelUsePrimary
            wait 0.05
            face Scout
            call Berrynana:Item StartUsePrimary
            call Berrynana:Item Consume 1001
            call Berrynana:Item CancelUsePrimary
            wait 0.05
            face Scout
            wait 0.7
            face Scout
            wait 1.45
            face Scout
            quit
            """, Intervals);

        // Nine bite frames 0.1 s apart, so 0.95 s into the loop it is back at the first. Chewing
        // is three passes of seven frames (2.1 s); a cancel after the consume does not cut it.
        Assert.Equal(new[] { "EatMouth_0", "EatMouth_4", "EatMouth_0", "native", "EatMouthEnd_0", "EatMouthEnd_0", "native" }, Mouths(session, "Scout"));
    }

    [Fact]
    public void HeldDrinkLoopsAtTheDrinkingIntervalAndPlaysTheEndOnceOnConsume()
    {
        HostSession session = HostSession.Run("""
            scout Scout local
            new Antidote
            add Antidote Item
            set Antidote:Item.holderCharacter Scout
            wait 0.1
            call Antidote:Item StartUsePrimary
            wait 0.05
            face Scout
            wait 0.2
            face Scout
            wait 0.6
            face Scout
            call Antidote:Item CancelUsePrimary
            wait 0.05
            face Scout
            call Antidote:Item StartUsePrimary
            call Antidote:Item Consume 1001
            wait 0.05
            face Scout
            wait 0.5
            face Scout
            wait 0.15
            face Scout
            quit
            """, Intervals);

        // Four drink frames 0.2 s apart; the six end frames follow the eating interval, once.
        Assert.Equal(new[] { "DrinkMouth_0", "DrinkMouth_1", "DrinkMouth_0", "native", "DrinkMouthEnd_0", "DrinkMouthEnd_5", "native" }, Mouths(session, "Scout"));
    }

    [Fact]
    public void MultiUseItemsAnimateEachPortionButNotTheirConsume()
    {
        HostSession session = HostSession.Run("""
            scout Scout local
            new "Trail Mix"
            add "Trail Mix" Item
            add "Trail Mix" Action_ReduceUses
            add "Trail Mix" ItemUseFeedback
            set "Trail Mix:ItemUseFeedback.useAnimation" Eat
            set "Trail Mix:Item.holderCharacter" Scout
            new "Cure Tonic"
            add "Cure Tonic" Item
            add "Cure Tonic" Action_ReduceUses
            set "Cure Tonic:Item.holderCharacter" Scout
            wait 0.1
            call "Trail Mix:Action_ReduceUses" ReduceUsesRPC
            wait 0.05
            face Scout
            wait 2.2
            face Scout
            call "Trail Mix:Action_ReduceUses" ReduceUsesRPC
            wait 0.05
            face Scout
            wait 2.2
            call "Trail Mix:Item" Consume 1001
            wait 0.05
            face Scout
            call "Cure Tonic:Action_ReduceUses" ReduceUsesRPC
            wait 0.05
            face Scout
            wait 0.7
            face Scout
            call "Cure Tonic:Action_ReduceUses" ReduceUsesRPC
            wait 0.05
            face Scout
            wait 0.7
            call "Cure Tonic:Item" Consume 1001
            wait 0.05
            face Scout
            quit
            """, Intervals);

        // The portions already animated, so the final consume of each item starts nothing more.
        Assert.Equal(new[] { "EatMouthEnd_0", "native", "EatMouthEnd_0", "native", "DrinkMouthEnd_0", "native", "DrinkMouthEnd_0", "native" }, Mouths(session, "Scout"));
    }

    [Fact]
    public void FoodIsKnownByNameOrByAConsumeWithEatOrHungerButNotByOneAlone()
    {
        HostSession session = HostSession.Run("scout Scout local\n" +
            Items("Ration", "Action_Consume", "Eat") +
            Items("Stew", "Action_Consume", "Action_RestoreHunger") +
            Items("Flare", "Action_Consume") +
            Items("Prop", "Eat") +
            Items("Banana Peel") +
            Items("Pandora's Lunchbox", "Action_Consume", "Eat") +
            UseEach("Ration", "Stew", "Flare", "Prop", "Banana Peel", "Pandora's Lunchbox"));

        Assert.Equal(new[] { "EatMouth_0", "EatMouth_0", "native", "native", "native", "native" }, Mouths(session, "Scout"));
    }

    [Fact]
    public void DrinkIsKnownByNameDoseOrDrinkAnimationAndIsNeverAlsoFood()
    {
        HostSession session = HostSession.Run("scout Scout local\n" +
            Items("Antidote", "Action_Consume", "Eat") +
            Items("Canteen", "Drink") +
            Items("Flask") + "new \"Energy Drink\" Flask\n" +
            Items("Cure Tonic", "Action_ReduceUses") +
            Items("Cure Salve") +
            UseEach("Antidote", "Canteen", "Flask", "Cure Tonic", "Cure Salve"));

        Assert.Equal(new[] { "DrinkMouth_0", "DrinkMouth_0", "DrinkMouth_0", "DrinkMouth_0", "native" }, Mouths(session, "Scout"));
        Assert.False(session.Has("Bite animation started"));
    }

    [Fact]
    public void FeedingAFriendAnimatesOnlyTheFriend()
    {
        HostSession session = HostSession.Run(Feedables() + """
            call Berry:Item StartUseSecondary
            wait 0.3
            call Berry:Item FinishCastSecondary
            call Friend:Character FeedItem Berry
            wait 0.05
            face Scout
            face Friend
            call Antidote:Item StartUseSecondary
            call Antidote:Item FinishCastSecondary
            call Friend:Character FeedItem Antidote
            wait 0.05
            face Scout
            face Friend
            quit
            """, Intervals);

        Assert.Equal(new[] { "native", "native" }, Mouths(session, "Scout"));
        Assert.Equal(new[] { "EatMouthEnd_0", "DrinkMouthEnd_0" }, Mouths(session, "Friend"));
    }

    [Fact]
    public void FeedInteractionAndItsCompletionWindowKeepTheHolderStill()
    {
        // The game may run the item's own uses around a feed; those must not animate the feeder.
        HostSession session = HostSession.Run(Feedables() + """
            call Berry:Item StartUseSecondary
            call Berry:Item StartUsePrimary
            wait 0.05
            face Scout
            call Berry:Item CancelUseSecondary
            call Berry:Item StartUsePrimary
            wait 0.05
            face Scout
            call Berry:Item CancelUsePrimary
            call Berry:Item StartUseSecondary
            call Berry:Item FinishCastSecondary
            call Friend:Character FeedItem Berry
            call Berry:Item Consume 1001
            wait 0.05
            face Scout
            call Antidote:Item StartUseSecondary
            call Antidote:Item FinishCastSecondary
            call Friend:Character FeedItem Antidote
            call Antidote:Item Consume 1001
            wait 0.05
            face Scout
            quit
            """, Intervals);

        // Only the primary use after the cancelled secondary use is the holder's own bite.
        Assert.Equal(new[] { "native", "EatMouth_0", "native", "native" }, Mouths(session, "Scout"));
    }

    /// <summary>
    /// The mouth each face line shows: its frame while talk sprites are on, else the native mouth
    /// (the last frame stays set on the material after an animation ends).
    /// </summary>
    private static List<string> Mouths(HostSession session, string scout)
    {
        return session.Faces(scout).Select(line =>
        {
            string[] fields = line.Split(' ');
            return fields[2] == "use=1" ? fields[1].Substring("mouth=".Length) : "native";
        }).ToList();
    }

    /// <summary>
    /// A script line set for an item held by Scout; a part is a component type, or the item's use
    /// animation ("Eat" or "Drink").
    /// </summary>
    private static string Items(string name, params string[] parts)
    {
        string script = $"new \"{name}\"\nadd \"{name}\" Item\nset \"{name}:Item.holderCharacter\" Scout\n";
        foreach (string part in parts)
        {
            script += part is "Eat" or "Drink"
                ? $"add \"{name}\" ItemUseFeedback\nset \"{name}:ItemUseFeedback.useAnimation\" {part}\n"
                : $"add \"{name}\" {part}\n";
        }
        return script;
    }

    /// <summary>
    /// Starts and cancels a primary use of each item in turn, with a face line during each use.
    /// </summary>
    private static string UseEach(params string[] names)
    {
        return "wait 0.1\n" + string.Concat(names.Select(name =>
            $"call \"{name}:Item\" StartUsePrimary\nwait 0.05\nface Scout\ncall \"{name}:Item\" CancelUsePrimary\nwait 0.05\n")) + "quit\n";
    }

    /// <summary>
    /// Scout holds a food and a drink that can be used on a friend. The friend is local too: only
    /// the recipient's own client animates it.
    /// </summary>
    private static string Feedables()
    {
        return "scout Scout local\nscout Friend local 2002\n" +
            Items("Berry") + "set Berry:Item.canUseOnFriend true\nset Berry:Item.UIData.itemName Berrynana\n" +
            Items("Antidote") + "set Antidote:Item.canUseOnFriend true\nwait 0.1\n";
    }
}
