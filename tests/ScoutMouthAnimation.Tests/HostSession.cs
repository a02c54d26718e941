using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Runs the example host in its own process and working folder, as a user would, with a script of
/// commands on its standard input, and keeps what it printed.
/// </summary>
internal sealed class HostSession
{
    private HostSession(string folder, string[] lines)
    {
        Folder = folder;
        Lines = lines;
    }

    internal string Folder { get; }

    internal string[] Lines { get; }

    /// <summary>
    /// Runs the script; settings, when given, are written to the plug-in's .cfg file first.
    /// </summary>
    internal static HostSession Run(string script, string settings = null, string folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("host-").FullName;
        if (settings != null)
        {
            string configFolder = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(Path.Combine(configFolder, "com.mivaro.expressivescouts.cfg"), settings);
        }
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\"")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        using Process process = Process.Start(start);
        process.StandardInput.Write(script.Replace("\r", ""));
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new HostSession(folder, output.Split('\n').Select(line => line.TrimEnd('\r')).ToArray());
    }

    /// <summary>
    /// The face lines printed for one scout, in order.
    /// </summary>
    internal List<string> Faces(string scout)
    {
        return Lines.Where(line => line.StartsWith(scout + " mouth=", StringComparison.Ordinal)).ToList();
    }

    internal bool Has(string text)
    {
        return Lines.Any(line => line.Contains(text));
    }
}
