using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Logging;
using Xunit;

/// <summary>
/// The bundle's rules: the eating frames are required, and every other set loads complete or not
/// at all, so an expression never plays with a missing frame.
/// </summary>
[Collection("In-process")]
public class AssetBundleTests
{
    private static readonly string Placeholder = Path.Combine(AppContext.BaseDirectory, "scoutslivingfaces.peakbundle");

    private static bool LoadWithout(params string[] missing)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, File.ReadAllLines(Placeholder).Where(line => !missing.Any(name => line == "Texture2D " + name)));
        return MouthAnimationAssets.Load(path, new ManualLogSource("AssetBundleTests"));
    }

    [Fact]
    public void IncompleteSetsAreDroppedWhole()
    {
        Assert.True(LoadWithout("DrinkMouthEnd_5", "ReadMouth_4", "ScoutmasterMouth_1.2", "HitEyes_0"));

        Assert.Empty(MouthAnimationAssets.DrinkingFrames);
        Assert.False(MouthAnimationAssets.IsDrinkReady);
        Assert.Empty(MouthAnimationAssets.ReadMouthFrames);
        Assert.Empty(MouthAnimationAssets.ScoutmasterLoopFrames);
        Assert.NotNull(MouthAnimationAssets.ScoutmasterMouth0Texture);
        Assert.Null(MouthAnimationAssets.HitMouthTexture);
        Assert.Equal(2, MouthAnimationAssets.SighFrames.Length);
    }

    [Fact]
    public void MissingEatingFrameOrBundleFailsTheLoad()
    {
        Assert.False(LoadWithout("EatMouth_3"));
        Assert.False(MouthAnimationAssets.Load(Path.Combine(AppContext.BaseDirectory, "absent.peakbundle"), new ManualLogSource("AssetBundleTests")));

        string notABundle = Path.GetTempFileName();
        File.WriteAllText(notABundle, "\u0089PNG binary data");
        Assert.False(MouthAnimationAssets.Load(notABundle, new ManualLogSource("AssetBundleTests")));
    }

    [Fact]
    public void AnotherPlayersDrinkIsRefusedWhenTheDrinkSetIsDisabledHere()
    {
        Assert.True(LoadWithout("DrinkMouthEnd_5"));
        Character friend = ScoutPrefab.Spawn("Friend", false, 2002);
        ScoutMouthAnimationDriver driver = friend.gameObject.AddComponent<ScoutMouthAnimationDriver>();

        // Photon delivers the owner's state to the remote copy; an empty hold sequence must not
        // be started, since its loop would never yield.
        Task delivered = Task.Run(() => driver.RPC_ReceiveMouthAnimationState(4));

        Assert.True(delivered.Wait(TimeSpan.FromSeconds(5)));
    }
}
