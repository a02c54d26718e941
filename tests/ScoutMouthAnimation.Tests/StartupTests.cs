/*
 * Runs the plug-in through scripted host sessions and checks the log lines and settings file they
 * leave behind. The second test runs twice in one folder, so the second start reads the file the
 * first start wrote.
 */
using System.IO;
using Xunit;

/// <summary>
/// The plug-in's start as the host loads it: its settings file, its bundle, every patch class
/// registered, and the teardown that removes them again.
/// </summary>
public class StartupTests
{
    [Fact]
    public void StartRegistersEveryPatchAndTeardownRemovesThem()
    {
        HostSession session = HostSession.Run("scout Scout local\nwait 1\nface Scout\nquit\n");

        Assert.Contains("[Info   :Expressive Scouts] [Harmony] Patch registration finished. Successful classes=56, failed classes=0.", session.Lines);
        // Any "not found" text, warning or error line fails the test, even when registration
        // reports no failed classes.
        Assert.DoesNotContain(session.Lines, line => line.Contains("not found") || line.StartsWith("[Warning") || line.StartsWith("[Error"));
        Assert.Contains("Scout mouth=none use=0 eyes=native,native sweat=0.00 seen-by=none", session.Lines);
        Assert.Contains("[Host] Plug-in destroyed; methods still patched: 0.", session.Lines);
        // The first start must write the default 0.16 into the settings file.
        Assert.Contains("FrameInterval = 0.16", File.ReadAllText(Path.Combine(session.Folder, "BepInEx", "config", "com.mivaro.expressivescouts.cfg")));
    }

    [Fact]
    public void EditedSettingIsReadClampedAtTheNextStart()
    {
        string folder = HostSession.Run("quit\n").Folder;
        string path = Path.Combine(folder, "BepInEx", "config", "com.mivaro.expressivescouts.cfg");
        // Writing 5 pushes the value above its range, so the next start must report it clamped to
        // 1.00.
        File.WriteAllText(path, File.ReadAllText(path).Replace("FrameInterval = 0.16", "FrameInterval = 5"));

        // Reusing the folder makes this start find the edited file rather than a fresh default.
        HostSession session = HostSession.Run("quit\n", folder: folder);

        Assert.True(session.Has("DrinkingFrameInterval=1.00"));
    }
}
