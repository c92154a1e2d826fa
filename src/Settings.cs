/*
 * Keeps chosen paths in IxdeTor\settings.json under the roaming AppData folder and drops entries
 * that point at the other game when loading. Any read or write failure is swallowed, so Load then
 * returns empty settings and Save does nothing.
 */
using System;
using System.IO;

namespace IxdeTor;

/// <summary>Paden die bij een vorige keer gekozen of gevonden zijn.</summary>
public sealed class Settings
{
    public string FmmDir, GameExe, LeDataDir, LeDir;

    static string File_ => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        "IxdeTor", "settings.json");

    public static Settings Load()
    {
        var s = new Settings();
        try
        {
            if (Json.Parse(System.IO.File.ReadAllText(File_)) is JObject j)
            {
                var g = j["GameExe"] as string;
                // A saved game path is kept only if its file name is FC27.exe; whether the file
                // exists is not checked here.
                if (!string.IsNullOrEmpty(g)
                    && string.Equals(Path.GetFileName(g), "FC27.exe", StringComparison.OrdinalIgnoreCase))
                    s.GameExe = g;
                var p = j["LeDataDir"] as string;
                // A data folder whose path mentions FC 26 is dropped.
                if (!string.IsNullOrEmpty(p) && p.IndexOf("FC 26", StringComparison.OrdinalIgnoreCase) < 0)
                    s.LeDataDir = p;
                s.LeDir = j["LeDir"] as string;
            }
        }
        catch { }
        return s;
    }

    public void Save()
    {
        try
        {
            var j = new JObject { ["GameExe"] = GameExe, ["LeDataDir"] = LeDataDir, ["LeDir"] = LeDir };
            Directory.CreateDirectory(Path.GetDirectoryName(File_));
            System.IO.File.WriteAllText(File_, Json.Write(j));
        }
        catch { }
    }
}
