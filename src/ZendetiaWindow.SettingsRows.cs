/*
 * The settings page's rows that RenderSettings asks for, written from their callers: the in-game
 * switches for the Live Editor limits, the menus that do not wait for EA and the speedhack, the
 * installation rows (the Live Editor's version and the squad files, which LookForSquads reads off
 * the UI thread into their own slot), the virus-scanner exclusion for the Live Editor's folders,
 * and the log: ShowLog opens the newest launcher log, SendLogs uploads the support zip. ProcessPid
 * finds the running game for the speed step.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace IxdeTor;

public partial class ZendetiaWindow
{
    /// <summary>The limits switch for the FC 27 Live Editor; only while that editor is used, else null.</summary>
    FrameworkElement? LeLimitsRow(bool live) => !live ? null
        : SettingRow(T.S("Competitielimieten met de Live Editor", "Competition limits with Live Editor"),
            T.S("Ook met de FC 27 Live Editor krijgen je competitie-mods de limieten die ze nodig hebben.", "With FC 27 Live Editor too, your league mods get the limits they need."),
            SettingSwitch(BrinemexOptions.LeLimits, true, async sw => { BrinemexOptions.LeLimits = sw.IsChecked == true; await AfterSwitch(sw); }));

    /// <summary>The built-in menu mod (MenuFlow): the menus do not wait for EA's servers.</summary>
    FrameworkElement NoConnectRow() =>
        SettingRow(T.S("Menu's zonder EA-servers", "Menus without EA's servers"),
            T.S("De menu's wachten niet op de servers van EA.", "The menus do not wait for EA's servers."),
            SettingSwitch(BrinemexOptions.NoConnect, true, async sw => { BrinemexOptions.NoConnect = sw.IsChecked == true; await AfterSwitch(sw); }));

    /// <summary>The speedhack switch; like the messages, off and greyed while the external editor is used.</summary>
    FrameworkElement SpeedhackRow(bool live) =>
        SettingRow("Speedhack",
            live ? T.S("Werkt niet met de FC 27 Live Editor (FC 27 Live Editor gebruiken staat aan).", "Doesn't work with FC 27 Live Editor (Use FC 27 Live Editor is on).")
                 : T.S("Het spel sneller of langzamer, op de snelheid hieronder. In het spel ook met F9.", "The game faster or slower, at the speed below. In the game with F9 too."),
            SettingSwitch(!live && BrinemexOptions.Speedhack, !live, async sw => { BrinemexOptions.Speedhack = sw.IsChecked == true; await AfterSwitch(sw); }));

    /// <summary>The running game's pid (the process Env looks for), or 0 when none runs.</summary>
    static int ProcessPid() => Process.GetProcessesByName(Env.Game).Select(p => p.Id).FirstOrDefault();

    /// <summary>What the launcher knows about the PC: the Live Editor (while used) and the squad files.</summary>
    IEnumerable<FrameworkElement> InstallationRows(bool live)
    {
        if (live)
        {
            // Env clears LeInstallDir when the folder holds no Live Editor.
            bool found = env?.LeInstallDir != null;
            yield return SettingRow("FC 27 Live Editor",
                !found ? T.S("Niet gevonden: kies zijn map hierboven bij Mappen.", "Not found: pick its folder above under Folders.")
                : env.LeTooOld ? T.S("Versie " + env.LeVersion + ": minimaal " + Env.MinLiveEditor + " nodig.", "Version " + env.LeVersion + ": " + Env.MinLiveEditor + " or newer needed.")
                : !env.LeFindsGame ? T.S("Hij vindt FC 27 niet: zet de map van het spel in de Live Editor.", "It doesn't find FC 27: set the game's folder in Live Editor.")
                : T.S("Versie ", "Version ") + (env.LeVersion?.ToString() ?? "?"),
                null, false, null, !found || env.LeTooOld ? Red : !env.LeFindsGame ? Amber : Green);
        }
        // LookForSquads puts a fresh row in this slot when its look is done.
        squadsSlot = new Border { Child = SquadsRow() };
        yield return squadsSlot;
    }

    /// <summary>The squad files from the last look; before any look, just the folder.</summary>
    FrameworkElement SquadsRow()
    {
        var title = T.S("Squad-bestanden", "Squad files");
        var open = Directory.Exists(Squads.Folder) ? RowButton("\uED25", T.S("Open de map", "Open the folder"), true, () => OpenFolder(Squads.Folder), 34) : null;
        if (squadFiles == null) return SettingRow(title, squadsLooking ? T.S("Even kijken…", "Looking…") : Squads.Folder, open);
        int with = squadFiles.Count(s => s.HasBrinemex);
        var note = T.S(squadFiles.Count + " in de map van FC 27, " + with + " met de BRINEMEX.", squadFiles.Count + " in FC 27's folder, " + with + " with the BRINEMEX.");
        if (squadsAside > 0) note += T.S(" " + squadsAside + " opzij gezet in \"" + Squads.BackupFolder + "\".", " " + squadsAside + " set aside in \"" + Squads.BackupFolder + "\".");
        return SettingRow(title, note, open);
    }

    /// <summary>Reads the squad folder again off the UI thread; one look at a time.</summary>
    async void LookForSquads()
    {
        if (squadsLooking) return;
        squadsLooking = true;
        try { (squadFiles, squadsAside) = await Task.Run(() => (Squads.Scan(), Squads.SetAsideFiles().Count)); }
        catch (Exception e) { LogFile.Write(e); }
        finally { squadsLooking = false; }
        if (squadsSlot != null) squadsSlot.Child = SquadsRow();
    }

    /// <summary>Asks Microsoft Defender (as administrator, so Windows asks first) to exclude the Live Editor's folders.</summary>
    async void VirusScanner()
    {
        var dirs = new[] { launcher.Settings.LeDir, env?.LeDataDir }
            .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (dirs.Count == 0) { Report(Level.Warn, T.S("Kies eerst de map van de Live Editor.", "Pick Live Editor's folder first."), true); return; }
        // Each path as a PowerShell string in single quotes, a quote in it doubled.
        var paths = string.Join(",", dirs.Select(d => "'" + d.Replace("'", "''") + "'"));
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Add-MpPreference -ExclusionPath " + paths + "\"")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            await Task.Run(() => p!.WaitForExit());
            if (p!.ExitCode == 0) Report(Level.Ok, T.S("Uitzondering toegevoegd voor ", "Exclusion added for ") + string.Join(", ", dirs), true);
            else Report(Level.Error, T.S("De uitzondering toevoegen lukte niet (code " + p.ExitCode + ").", "Adding the exclusion failed (code " + p.ExitCode + ")."), true);
        }
        // 1223: the Windows question was answered No.
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { }
        catch (Exception e) { Report(Level.Error, T.S("De uitzondering toevoegen lukte niet: ", "Adding the exclusion failed: ") + e.Message, true); }
    }

    /// <summary>Opens the newest launcher log in the program Windows has for it.</summary>
    void ShowLog()
    {
        try
        {
            var newest = Directory.Exists(LogFile.Dir)
                ? new DirectoryInfo(LogFile.Dir).GetFiles("launcher_*.log").OrderByDescending(f => f.LastWriteTime).FirstOrDefault() : null;
            if (newest == null) { Report(Level.Info, T.S("Het logboek is nog leeg.", "The log is still empty."), true); return; }
            Process.Start(new ProcessStartInfo(newest.FullName) { UseShellExecute = true });
        }
        catch (Exception e) { Report(Level.Warn, T.S("Het logboek openen lukte niet: ", "Opening the log failed: ") + e.Message, false); }
    }

    /// <summary>After a yes, uploads the support zip (LogUpload) and gives the code, also on the clipboard.</summary>
    async Task SendLogs()
    {
        if (launcher.Backend.Token == null)
        {
            MessageBox.Show(this, T.S("Log eerst in met Patreon; dan kun je je logs versturen.", "Log in with Patreon first; then you can send your logs."),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, T.S("Je logs naar het team sturen?\n\n", "Send your logs to the team?\n\n") + LogUpload.What,
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Taken on the UI thread before any await, so lines logged during the upload are not sent.
        var lines = log.Select(l => l.Level + ": " + l.Text).ToList();
        try
        {
            var now = launcher.Env();
            byte[] zip = await Task.Run(() => LogUpload.Build(now, lines));
            string code = await launcher.Backend.UploadLogs(zip, CancellationToken.None);
            Report(Level.Ok, T.S("Logs verstuurd (" + zip.Length / 1024 + " kB). Code: " + code + ". Noem deze code in de Discord.",
                "Logs sent (" + zip.Length / 1024 + " kB). Code: " + code + ". Mention this code in the Discord."), true);
            // A clipboard failure must not turn a sent log into an error.
            try { Clipboard.SetDataObject(code, true); } catch { }
        }
        catch (Exception x) { Report(Level.Error, T.S("Logs versturen niet gelukt: ", "Sending logs failed: ") + x.Message, true); }
    }
}
