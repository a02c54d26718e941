using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// Hits, injuries, kicks and zombie bites on the local scout, run through the host: the paired
/// mouth and eyes each one shows, for how long, and what the plug-in lets through.
/// </summary>
public class HitInjuryTests
{
    [Fact]
    public void DroppedItemsAndDartsShowTheHitFaceForAboutASecond()
    {
        HostSession session = HostSession.Run("scout Scout local\n" +
            Dropped("Rock", "Bonkable", "0,1,1") +
            Dropped("Jar", "Breakable", "-0.2,0.4,1") +
            Dropped("Club", "KnockOutPlayerOnImpact", "0.2,0.4,1") + """
            new Dart
            add Dart Item
            add Dart Action_RaycastDart
            wait 0.1
            set Rock:Rigidbody.velocity 0,0,-6
            wait 0.3
            face Scout
            wait 0.6
            face Scout
            wait 0.3
            face Scout
            set Jar:Rigidbody.velocity 0,0,-8
            wait 0.3
            face Scout
            wait 1
            set Club:Rigidbody.velocity 0,0,-6
            wait 0.3
            face Scout
            wait 1
            call Dart:Action_RaycastDart RPC_DartImpact 1001 0,0,0 0,1,1
            wait 0.05
            face Scout
            quit
            """);

        // The rock lands about 0.11 s after its throw, so the face is on 0.79 s later and off 1.09 s later.
        const string hit = "HitMouth_0 HitEyes_0,HitEyes_0";
        Assert.Equal(new[] { hit, hit, "native native,native", hit, hit, hit }, Faces(session));
    }

    [Fact]
    public void HitGatesNeedAGroundItemAboveItsSpeedLimitExceptKnockoutAtItsLimit()
    {
        // Separate lanes, so that no item stops another before it reaches the scout.
        HostSession session = HostSession.Run("scout Scout local\n" +
            Dropped("HeldRock", "Bonkable", "-0.2,0.4,1") + "set HeldRock:Item.itemState Held\n" +
            Dropped("SlowRock", "Bonkable", "0,0.4,1") +
            Dropped("Jar", "Breakable", "0.2,0.4,1") +
            Dropped("Vase", "Breakable", "-0.2,1.2,1") + "set Vase:Breakable.breakOnCollision false\n" +
            Dropped("Club", "KnockOutPlayerOnImpact", "0.2,1.2,1") + """
            wait 0.1
            set HeldRock:Rigidbody.velocity 0,0,-6
            set SlowRock:Rigidbody.velocity 0,0,-3
            set Jar:Rigidbody.velocity 0,0,-5
            set Vase:Rigidbody.velocity 0,0,-8
            wait 0.5
            face Scout
            get HeldRock:Rigidbody.velocity
            get SlowRock:Rigidbody.velocity
            get Jar:Rigidbody.velocity
            get Vase:Rigidbody.velocity
            set Club:Rigidbody.velocity 0,0,-5
            wait 0.3
            face Scout
            quit
            """);

        // A stopped body hit the scout, so the missing faces come from the gates, not from a miss.
        Assert.Equal(4, session.Lines.Count(line => line.EndsWith(":Rigidbody.velocity = (0.00, 0.00, 0.00)")));
        Assert.Equal(new[] { "native native,native", "HitMouth_0 HitEyes_0,HitEyes_0" }, Faces(session));
    }

    [Fact]
    public void InjuryShowsTheInjuryFaceForAboutASecondFromAddStatusOrAFall()
    {
        HostSession session = HostSession.Run("""
            scout Scout local
            wait 0.1
            call Scout:CharacterAfflictions AddStatus Injury 0.2
            wait 1.1
            face Scout
            wait 0.1
            face Scout
            wait 0.2
            call Scout:CharacterMovement CheckFallDamage 20
            wait 0.05
            face Scout
            quit
            """);

        // A 20 m fall is 0.75 of a bar of Injury, the strong tier.
        Assert.Equal(new[] { "InjuriMouth_0 InjuriEyes_0,InjuriEyes_0", "native native,native", "InjuriMouth_2 InjuriEyes_1,InjuriEyes_1" }, Faces(session));
    }

    [Fact]
    public void InjuryTierFollowsTheAmountAndASecondInjuryInsideTheCooldownShowsNothing()
    {
        // A negative amount is ignored by the plug-in and empties the bar, so each amount is the
        // whole change that the next AddStatus makes.
        HostSession session = HostSession.Run("""
            scout Scout local
            wait 0.1
            call Scout:CharacterAfflictions AddStatus Injury 0.005
            wait 0.05
            face Scout
            call Scout:CharacterAfflictions AddStatus Injury 0.29
            wait 0.05
            face Scout
            wait 0.55
            call Scout:CharacterAfflictions AddStatus Injury 0.5
            wait 0.05
            face Scout
            wait 0.55
            face Scout
            call Scout:CharacterAfflictions AddStatus Injury -1
            call Scout:CharacterAfflictions AddStatus Injury 0.3
            wait 0.05
            face Scout
            wait 0.1
            call Scout:CharacterAfflictions AddStatus Injury -1
            call Scout:CharacterAfflictions AddStatus Injury 0.3
            wait 0.05
            face Scout
            wait 1.3
            call Scout:CharacterAfflictions AddStatus Injury -1
            call Scout:CharacterAfflictions AddStatus Injury 0.7
            wait 0.05
            face Scout
            quit
            """);

        // The 1.2 s probe falls after the 1.15 s face and inside the 1.25 s cooldown, so neither a
        // restart at 0.6 s nor an injury at 1.2 s may show; at 1.35 s the cooldown is over.
        Assert.Equal(new[]
        {
            "native native,native",
            "InjuriMouth_0 InjuriEyes_0,InjuriEyes_0",
            "InjuriMouth_0 InjuriEyes_0,InjuriEyes_0",
            "native native,native",
            "native native,native",
            "InjuriMouth_1 InjuriEyes_0,InjuriEyes_0",
            "InjuriMouth_2 InjuriEyes_1,InjuriEyes_1"
        }, Faces(session));
    }

    [Fact]
    public void KickShowsTheWindupFaceAndTheImpactSwitchesTheEyes()
    {
        HostSession session = HostSession.Run("""
            scout Scout local
            wait 0.1
            call Scout:CharacterGrabbing KickCast
            wait 0.05
            face Scout
            call Scout:CharacterGrabbing RPCA_KickImpact
            wait 0.05
            face Scout
            wait 1.1
            face Scout
            call Scout:CharacterGrabbing RPCA_Kick
            wait 0.05
            face Scout
            quit
            """);

        Assert.Equal(new[]
        {
            "KickMouth_0 KickEyes_0,KickEyes_0",
            "KickMouth_0 KickEyes_1,KickEyes_1",
            "native native,native",
            "KickMouth_0 KickEyes_0,KickEyes_0"
        }, Faces(session));
    }

    [Fact]
    public void ZombieBiteShowsItsTwoPhasesAndNotTheInjuryFace()
    {
        HostSession session = HostSession.Run(Zombie() + """
            call Jaw:MushroomZombieBiteCollider OnTriggerEnter Scout
            wait 0.05
            face Scout
            wait 0.3
            face Scout
            wait 0.8
            face Scout
            get Scout:CharacterAfflictions.currentStatuses
            quit
            """);

        // The bite did injure the scout; its face is the bite's, not the injury's.
        Assert.Contains("Scout:CharacterAfflictions.currentStatuses = [0.25, 0, 0]", session.Lines);
        Assert.Equal(new[] { "ZomBiteMouth_0 ZomBiteEyes_0,ZomBiteEyes_0", "ZomBiteMouth_1 native,native", "native native,native" }, Faces(session));
    }

    [Fact]
    public void ZombieBitesAreFiveSecondsApartAndLeaveLaterInjuriesVisible()
    {
        HostSession session = HostSession.Run(Zombie() + """
            call Jaw:MushroomZombieBiteCollider OnTriggerEnter Scout
            wait 1.2
            call Jaw:MushroomZombieBiteCollider OnTriggerEnter Scout
            wait 0.05
            face Scout
            call Scout:CharacterAfflictions AddStatus Injury 0.2
            wait 0.05
            face Scout
            wait 3.9
            call Jaw:MushroomZombieBiteCollider OnTriggerEnter Scout
            wait 0.05
            face Scout
            quit
            """);

        // The second bite is 1.2 s after the first and the third 5.2 s after it; the injury between
        // them shows because the first bite's injury scope has closed.
        Assert.Equal(new[] { "native native,native", "InjuriMouth_0 InjuriEyes_0,InjuriEyes_0", "ZomBiteMouth_0 ZomBiteEyes_0,ZomBiteEyes_0" }, Faces(session));
    }

    /// <summary>
    /// Scout's face lines as "MOUTH EYES": the mouth frame while talk sprites are on, else native
    /// (the last frame stays set on the material after an expression ends).
    /// </summary>
    private static List<string> Faces(HostSession session)
    {
        return session.Faces("Scout").Select(line =>
        {
            string[] fields = line.Split(' ');
            string mouth = fields[2] == "use=1" ? fields[1].Substring("mouth=".Length) : "native";
            return mouth + " " + fields[3].Substring("eyes=".Length);
        }).ToList();
    }

    /// <summary>
    /// An item lying on the ground 1 m in front of the scout, a 0.1 m box with a body and a script
    /// that reacts to its collisions.
    /// </summary>
    private static string Dropped(string name, string script, string position)
    {
        return $"new {name}\nadd {name} Item\nadd {name} Rigidbody\nadd {name} BoxCollider\nadd {name} {script}\n" +
            $"set {name}.transform.position {position}\nset {name}:BoxCollider.size 0.1,0.1,0.1\n";
    }

    private static string Zombie()
    {
        return "scout Scout local\nnew Zombie\nadd Zombie MushroomZombie\nnew Jaw Zombie\nadd Jaw MushroomZombieBiteCollider\n" +
            "add Jaw BoxCollider\nset Jaw:BoxCollider.isTrigger true\nwait 0.1\n";
    }
}
