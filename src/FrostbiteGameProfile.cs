using System;

namespace IxdeTor;

/// <summary>
/// Spelgegevens (code, exe, mapnaam, ChunkMeta-veldnaam) voor FC 26 en FC 27.
/// </summary>
public sealed class FrostbiteGameProfile
{
    public string GameCode;
    public string ExeName;
    public string SettingsFolderName;
    public string ChunkMetaHashFieldName;
    /// <summary>FC 27; anders FC 26.</summary>
    public bool IsFC27;

    /// <summary>
    /// These shared instances have public mutable fields, so assigning to one changes it for every
    /// caller.
    /// </summary>
    public static readonly FrostbiteGameProfile FC26 = new()
    {
        GameCode = "FC26",
        ExeName = "FC26.exe",
        SettingsFolderName = "EA SPORTS FC 26",
        ChunkMetaHashFieldName = "h32",
        IsFC27 = false,
    };

    public static readonly FrostbiteGameProfile FC27 = new()
    {
        GameCode = "FC27",
        ExeName = "FC27.exe",
        SettingsFolderName = "EA SPORTS FC 27",
        ChunkMetaHashFieldName = "h64",
        IsFC27 = true,
    };

    public string DisplayName => SettingsFolderName;

    /// <summary>Live Editor 26 heeft zijn eigen registersleutel; 27 gebruikt FC 27.</summary>
    public string LiveEditorRegistryName => IsFC27 ? "FC 27" : "FC 26";

    /// <summary><paramref name="gameCodeOrExePath"/>: FC27 of een pad naar FC27.exe, anders FC26.</summary>
    public static FrostbiteGameProfile ForGame(string gameCodeOrExePath)
    {
        // Null, empty or any text without "FC27" or "FC 27" in any case yields FC26.
        // "D:\Games\fc27.exe" yields FC27.
        bool fc27 = false;
        if (!string.IsNullOrEmpty(gameCodeOrExePath))
        {
            var p = gameCodeOrExePath.ToUpperInvariant();
            if (p.Contains("FC27") || p.Contains("FC 27")) fc27 = true;
        }
        return fc27 ? FC27 : FC26;
    }
}
