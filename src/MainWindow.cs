/*
 * Part of the main window: shared colour brushes, a case-insensitive cache of mod metadata and a
 * pattern for mod file names, plus the handlers for sending or copying the log and picking tool
 * and game locations. Each picker writes its choice into launcher.Settings and ends in
 * FoldersChanged, which saves the settings, rebuilds env and refreshes the view.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace IxdeTor;

public partial class MainWindow
{
    static readonly Brush Green = Frozen(43, 212, 125), Red = Frozen(219, 12, 35),
        Amber = Frozen(242, 169, 59), Grey = Frozen(85, 85, 95),
        Text = Frozen(237, 237, 240), Muted = Frozen(154, 154, 165);

    /// <summary>
    /// Static, so every window shares it. Keys differing only in letter case map to one entry.
    /// </summary>
    static readonly Dictionary<string, (DateTime Time, long Length, ModFile Mod, ImageSource? Logo)> _modMetaCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: "BRINEMEX27-Stadium Pack-1.2.0-rc3.fifamod" gives name "Stadium Pack" and version
    /// "1.2.0-rc3". The "27" and "-rcN" parts are optional.
    /// </summary>
    static readonly Regex ModName = new(@"^BRINEMEX(?:27)?-(.+?)-(\d+(?:\.\d+)*(?:-rc\d+)?)\.fifamod$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Needs a backend token and a Yes from the user. The button stays disabled from the start of
    /// the upload until the finally block, so a second upload cannot start while one is running.
    /// </summary>
    async Task SendLogs()
    {
        if (launcher.Backend.Token == null)
        {
            MessageBox.Show(this, T.S("Log eerst in met Patreon; dan kun je je logs versturen.",
                "Log in with Patreon first; then you can send your logs."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, T.S("Je logs naar het BRINEMEX-team sturen?\n\n", "Send your logs to the BRINEMEX team?\n\n") + LogUpload.What,
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        LogSend.IsEnabled = false;
        LogSend.Content = T.S("Versturen…", "Sending…");
        // Snapshots logLines on the UI thread before any await, so the background build gets a
        // fixed list.
        var lines = logLines.Select(r => $"{r.Mark} {r.Name}").ToList();
        try
        {
            var env = launcher.Env();
            // Building the zip runs on the thread pool; only the upload and the UI updates
            // continue on the window's thread.
            byte[] zip = await Task.Run(() => LogUpload.Build(env, lines));
            string reference = await launcher.Backend.UploadLogs(zip, CancellationToken.None);
            // Size uses integer division, so 1500 bytes shows as 1 kB and anything under 1024
            // bytes as 0 kB.
            Report(Level.Ok, T.S($"Logs verstuurd ({zip.Length / 1024} kB). " +
                $"Code: {reference}. Noem deze code in de BRINEMEX-Discord.", $"Logs sent ({zip.Length / 1024} kB). " +
                $"Code: {reference}. Mention this code in the BRINEMEX Discord."));
            // A clipboard failure must not turn a successful upload into an error.
            try { Clipboard.SetDataObject(reference, true); } catch { }
            MessageBox.Show(this, T.S($"Je logs zijn verstuurd.\n\nCode: {reference}\n\n" +
                "De code staat op je klembord: plak hem in de BRINEMEX-Discord bij je vraag.",
                $"Your logs have been sent.\n\nCode: {reference}\n\n" +
                "The code is on your clipboard: paste it in the BRINEMEX Discord with your question."),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception x)
        {
            Report(Level.Error, T.S("Logs versturen niet gelukt: ", "Sending logs failed: ") + x.Message);
        }
        finally
        {
            LogSend.IsEnabled = true;
            LogSend.Content = T.S("Logs versturen", "Send logs");
        }
    }

    void CopyLog(Button button)
    {
        try
        {
            if (logLines.Count == 0) button.Content = T.S("Logboek is leeg", "Log is empty");
            else
            {
                string text = string.Join(Environment.NewLine, logLines.Select(r => $"{r.Mark} {r.Name}"));
                // Attempts 0 to 4 catch a COMException and wait 100 ms before retrying. On attempt
                // 5 the filter no longer matches, so a sixth failure reaches the outer catch and
                // shows the failure text.
                for (int attempt = 0; ; attempt++)
                {
                    try { Clipboard.SetDataObject(text, true); break; }
                    catch (COMException) when (attempt < 5) { System.Threading.Thread.Sleep(100); }
                }
                button.Content = T.S("Gekopieerd", "Copied");
            }
        }
        catch (Exception) { button.Content = T.S("Niet gelukt", "Failed"); }

        // Runs for the empty, copied and failed cases alike, putting the button text back after
        // two seconds.
        var reset = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        reset.Tick += (_, _) => { reset.Stop(); button.Content = T.S("Kopiëren", "Copy"); };
        reset.Start();
    }

    void PickFmm()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
            { Description = T.S("Kies de map met FIFA Mod Manager.exe", "Pick the folder with FIFA Mod Manager.exe") };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Rejects a folder before anything is saved, so Settings.FmmDir only changes to a folder
        // that passes Env.IsFmm.
        if (!Env.IsFmm(dialog.SelectedPath))
        {
            MessageBox.Show(this, T.S("In die map staat geen FIFA Mod Manager.exe.", "That folder has no FIFA Mod Manager.exe."), Title);
            return;
        }
        launcher.Settings.FmmDir = dialog.SelectedPath;
        FoldersChanged();
    }

    void PickGame()
    {
        // The filter only offers files named exactly FC27.exe.
        var dialog = new OpenFileDialog { Filter = "FC27.exe|FC27.exe", Title = T.S("Kies FC27.exe", "Pick FC27.exe") };
        if (dialog.ShowDialog(this) != true) return;
        launcher.Settings.GameExe = dialog.FileName;
        FoldersChanged();
    }

    bool PickLe()
    {
        // When the picker returns false, nothing is saved and the caller gets false.
        if (!Env.PickLiveEditor(this, launcher.Settings)) return false;
        FoldersChanged();
        return true;
    }

    void FoldersChanged()
    {
        // Order matters: settings are saved, env is rebuilt from them, and only then is the view
        // redrawn against the new env.
        launcher.Settings.Save();
        env = launcher.Env();
        UpdateView();
    }

}
