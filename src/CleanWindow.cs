/*
 * The dialog behind a mod group's clean button: it names the group's mods and, when asked, builds
 * the mod data again from the load order as it stands now, so files that an earlier version of
 * those mods left in the mod data are gone (ModExecutor.BuildModData writes the folder anew).
 */
using System.Windows.Controls;

namespace IxdeTor;

sealed class CleanWindow : Window
{
    public CleanWindow(Window owner, List<string> names)
    {
        Owner = owner; Title = T.S("Groep opschonen", "Clean up group");
        Width = 520; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = owner.Background; Foreground = owner.Foreground; FontFamily = owner.FontFamily; Resources = owner.Resources;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        var clean = new Button { Content = T.S("OPSCHONEN", "CLEAN UP"), Style = (Style)FindResource("Primary"), MinWidth = 140, Margin = new Thickness(0, 0, 10, 0) };
        var close = new Button { Content = T.S("Sluiten", "Close"), Style = (Style)FindResource("Ghost"), MinWidth = 110 };
        close.Click += (_, _) => Close();
        clean.Click += async (_, _) =>
        {
            clean.IsEnabled = false;
            status.Text = T.S("Bezig met opschonen…", "Cleaning up…");
            var env = new Launcher().Env();
            try
            {
                await Task.Run(() => ModExecutor.BuildModData(env.GameDir, Setup.GetActiveModPaths(env), LogFile.Write));
                status.Text = T.S("Klaar: de oude bestanden zijn weg.", "Done: the old files are gone.");
            }
            catch (Exception ex) { status.Text = ex.Message; LogFile.Write(ex); }
        };
        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = T.S("Oude bestanden van een eerdere versie van deze mods gaan uit de mod-data:", "Old files of an earlier version of these mods leave the mod data:"), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = string.Join("\n", names.Select(n => "•  " + n)), Margin = new Thickness(0, 8, 0, 0) },
                status,
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0), Children = { clean, close } },
            },
        };
    }
}
