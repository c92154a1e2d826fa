/*
 * Builds the controls of the launcher's settings page in code: cards of rows, each with a title
 * and note on the left and a control on the right, plus switches, buttons, a language picker, a
 * speed stepper and the test-code flow. In the test-code flow, the row's button asks the backend
 * for a preview. A failure puts its message in codeNote and calls Render. A success opens an
 * overlay over the window's Root grid, from which the code can be redeemed. The overrides helpers
 * read the table that RefreshOverrides fills from the catalog and env, so that table has to be
 * refreshed after either one changes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Colors = System.Windows.Media.Colors;

namespace IxdeTor {
    /// <summary>The launcher's main window.</summary>
	public partial class ZendetiaWindow : Window {
		/// <summary>
		/// Freezing makes the brush unchangeable, which lets WPF share it across elements and
		/// threads without change tracking.
		/// </summary>
		static Brush Frozen(byte r, byte g, byte b) { var x = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)); x.Freeze(); return x; }

		/// <summary>The test code field and its button, with the answer to say what will happen. The code is checked
		/// before anything, so what is asked after is what is done; a used-up or unknown code says so instead, without a
		/// pop-up in the middle. Greyed when there is no account or no membership.</summary>
		FrameworkElement TestCodeRow() {
			// Counts as a member only when the catalog has a member and the backend holds a token;
			// either one missing gives the logged-out note.
			var member = catalog?.Member != null && launcher.Backend.Token != null;
			// Any access value other than "none" may join, so a logged-in member whose access is
			// "none" gets the become-a-member note.
			var canJoin = member && catalog.Member.Access != "none";
			var taken = catalog?.Tests ?? new List<TestBuild>();
			// A message left by the last preview or redeem takes priority over the computed notes
			// below.
			var note = codeNote;
			// The first matching case wins: not logged in, then no access, then the list of joined
			// tests, then the plain invitation.
			if (note == null) note = !member ? T.S("Log eerst in met Patreon; dan kun je een testcode invullen.", "Log in with Patreon first; then you can enter a test code.")
				: !canJoin ? T.S("Meedoen met een test kan alleen als lid van ZENDETIA op Patreon. Word (gratis) lid; daarna kun je hier een testcode invullen.", "Joining a test is for members of ZENDETIA on Patreon only. Join (for free); then you can enter a test code here.")
				: taken.Count > 0 ? T.S("Je doet mee met: ", "You're in: ") + string.Join(", ", taken.Select(t => t.Title)) + T.S(". Nog een code? Vul hem hier in.", ". Another code? Enter it here.")
				: T.S("Heb je van het ZENDETIA-team een testcode gekregen? Vul hem hier in: de testbuild komt dan in de launcher.", "Got a test code from the ZENDETIA team? Enter it here: the test build then shows in the launcher.");
			// The box and its button are enabled only when the account can join.
			var light = canJoin;
			// Typed letters are upper-cased as they are entered, and the input is capped at 60
			// characters.
			var box = new TextBox { Width = 170, Height = 36, Padding = new Thickness(10, 0, 10, 0), VerticalContentAlignment = VerticalAlignment.Center,
				FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 15, CharacterCasing = CharacterCasing.Upper, MaxLength = 60,
				Background = Raised, Foreground = Text, CaretBrush = Text, BorderBrush = Line, BorderThickness = new Thickness(1), IsEnabled = light, ToolTip = T.S("Bijvoorbeeld K7QX-2M4P", "For example K7QX-2M4P") };
			// The lookup goes through WorkButton, so it runs under Work with the Connecting status
			// text.
			Button use = null; use = WorkButton(T.S("Bekijken", "View"), async () => {
				var typed = box.Text.Trim();
				// Blank or whitespace-only input sends no request and puts the cursor back in the
				// box.
				if (typed.Length == 0) { box.Focus(); return; }
				await ShowCodePreview(typed); // check the code first: she sees what she joins, and a bad code says so there instead of a pop-up here
			}, Connecting, light);
			// enter in the box presses the button
			box.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return && use.IsEnabled) use.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
			// The note gets a custom colour only when it came from codeNote; computed notes use
			// the row's default colour.
			return SettingRow(T.S("Testcode", "Test code"), note, Buttons(box, use), false, codeNote != null ? codeNoteColor : null);
		}
		/// <summary>Looks the code up first and shows what it is for; a used-up or bad code ends up in the note under
		/// the field instead.</summary>
		async Task ShowCodePreview(string code) {
			CodePreview preview;
			// The request cannot be cancelled from here; it runs until the backend answers or
			// throws.
			try { preview = await launcher.Backend.PreviewCode(code, System.Threading.CancellationToken.None); }
			catch (Exception e) { codeNote = e.Message; codeNoteColor = Amber; Render(); return; }
			// The preview is passed as joinPreview, which is what makes the overlay offer the join
			// button.
			ShowTestOverlay(preview.Title, preview.About, preview.Contents, preview);
		}
		/// <summary>The test build as one sees it: what is to be tested, what is in it, and the versions it brings;
		/// Close leaves it, and joining is the definitive step, taken from the preview.</summary>
		void ShowTestOverlay(string title, string aboutRaw, List<(string name, string kind, string version)> contents, CodePreview joinPreview = null) {
			// Removes any overlay already open, so Root holds at most one at a time.
			CloseCodePreview();
			var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = T.S("TESTBUILD", "TEST BUILD"), Foreground = TestText, FontWeight = FontWeights.Bold, FontSize = 12 });
            body.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("D"), FontSize = 34, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) });
			// If formatting leaves nothing, the whole "what to test" block is skipped.
			var about = FormatTestAbout(aboutRaw);
            if (about.Length > 0) {
                body.Children.Add(new TextBlock { Text = T.S("Wat moet je testen", "What to test"), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Muted, Margin = new Thickness(0, 0, 0, 4) });
                body.Children.Add(new Border { Background = Raised, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10),
                    Child = new TextBlock { Text = about, Foreground = Soft, TextWrapping = TextWrapping.Wrap, FontSize = 14 } });
            }
			if (contents != null && contents.Count > 0) {
                body.Children.Add(new TextBlock { Text = T.S("Hierin", "In it"), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Muted, Margin = new Thickness(0, 14, 0, 4) });
				// For name "Pitch", kind "mod", version "1.2" this gives "•  Pitch · mod v1.2"; an
				// empty name drops "Pitch · " and an empty version drops " v1.2".
				foreach (var p in contents) body.Children.Add(new TextBlock { Text = "•  " + (p.name.Length > 0 ? p.name + " · " : "") + p.kind + (p.version.Length > 0 ? " v" + p.version : ""), FontSize = 14, Foreground = Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) });
			}
			// Only shown for a code preview: either it says the user is already in the test, or it
			// explains what joining does.
			if (joinPreview != null) body.Children.Add(new TextBlock { Text = joinPreview.Joined ? T.S("Je doet al mee met deze test.", "You're already in this test.") : T.S("Doe je mee, dan komen deze versies in de launcher en ziet het ZENDETIA-team je Patreon-naam bij deze test. Je kunt daarna gewoon Installeren of Bijwerken.", "If you join, these versions come into the launcher and the ZENDETIA team sees your Patreon name with this test. Then just Install or Update."), Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) });
			var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
			if (joinPreview != null && !joinPreview.Joined) {
                var yes = new Button { Content = T.S("DEFINITIEF MEEDOEN", "JOIN THIS TEST"), Style = (Style)FindResource("Primary"), Height = 46, Padding = new Thickness(26, 0, 26, 0), Margin = new Thickness(0, 0, 10, 0) };
                // The button is disabled at once so a second click cannot redeem twice. On success
                // the note turns green, the join is logged, the overlay closes and RefreshAll is
                // awaited. On failure the error becomes the amber note. Render runs in both cases.
                yes.Click += async (s, e) => { yes.IsEnabled = false; try {
                    var name = await launcher.Backend.RedeemCode(joinPreview.Code, System.Threading.CancellationToken.None);
                    codeNote = T.S("Gelukt: je doet nu mee met " + name + ". De testbuild staat op het startscherm.", "Done: you're now in " + name + ". The test build is on the home screen."); codeNoteColor = Green; LogFile.Write(T.S("Meedoen met test: ", "Joined test: ") + name); CloseCodePreview(); await RefreshAll();
                } catch (Exception ex) { codeNote = ex.Message; codeNoteColor = Amber; CloseCodePreview(); } Render(); };
                row.Children.Add(yes);
            }
            // Labelled Close when there is nothing to join and Cancel when a join is on offer.
            var quit = new Button { Content = joinPreview == null || joinPreview.Joined ? T.S("Sluiten", "Close") : T.S("Annuleren", "Cancel"), Style = (Style)FindResource("Ghost"), Height = 46, Padding = new Thickness(22, 0, 22, 0) };
            quit.Click += (s, e) => CloseCodePreview();
			row.Children.Add(quit);
			body.Children.Add(row);
			// The outer border is a dark backdrop with alpha 179 of 255, about 70% opaque. The
			// inner card is centred, capped at 620 wide, and scrolls when its content is taller
			// than the window.
			codeOverlay = new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(179, 8, 9, 11)), Child = new Border {
				Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(30, 26, 30, 26), MaxWidth = 620, Margin = new Thickness(24),
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } } };
			// Only a click on the backdrop itself closes the overlay, because clicks inside the
			// card have a different OriginalSource.
			codeOverlay.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == codeOverlay) CloseCodePreview(); };
			// A z-index of 100 draws the overlay above the other children of Root.
			System.Windows.Controls.Panel.SetZIndex(codeOverlay, 100);
            // Covers every row from row 1 down. With 3 rows it spans rows 1 and 2, leaving row 0
            // visible; Math.Max keeps the span at least 1 when Root has fewer rows.
            Grid.SetRow(codeOverlay, 1); Grid.SetRowSpan(codeOverlay, Math.Max(1, Root.RowDefinitions.Count - 1));
			Root.Children.Add(codeOverlay);
		}
		/// <summary>
		/// With no overlay open this only sets the field to null.
		/// </summary>
		void CloseCodePreview() { if (codeOverlay != null) Root.Children.Remove(codeOverlay); codeOverlay = null; }
		/// <summary>
		/// Stacks a large title, an optional muted explanation and a rounded card holding the rows.
		/// </summary>
		UIElement Section(string title, string about, params FrameworkElement[] rows) {
			var box = new StackPanel();
            // Without an explanation the title takes the larger bottom gap (12) itself; with one
            // it keeps 2 and the explanation adds 14.
            box.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("D"), FontSize = 34, Margin = new Thickness(0, 34, 0, about == null ? 12 : 2) });
            if (about != null) box.Children.Add(new TextBlock { Text = about, Foreground = Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 720, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) });
			var card = new StackPanel();
			for (int i = 0; i < rows.Length; i++) {
                // Separators go only between rows, so 3 rows get 2 one-pixel lines.
                if (i > 0) card.Children.Add(new Border { Height = 1, Background = Line });
                card.Children.Add(rows[i]);
            }
            box.Children.Add(new Border { Child = card, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 0, 20, 0) });
            return box;
		}
		// Title + note on the left, the setting on the right
		FrameworkElement SettingRow(string title, string note, UIElement control, bool path = false, Brush noteColor = null, Brush dot = null) {
			// The first column takes the leftover width and the second sizes to its control, so
			// the control stays at the right edge.
			var grid = new Grid { Margin = new Thickness(0, 16, 0, 16) };
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
			var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
			// The 9-pixel dot plus its 10-pixel right margin is why the note below is indented by
			// 19, which lines it up with the title text.
			if (dot != null) titleRow.Children.Add(new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = dot, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 10, 0) });
            titleRow.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold });
			left.Children.Add(titleRow);
			var noteMargin = new Thickness(dot != null ? 19 : 0, 4, 0, 0);
			// In path mode the note stays on one line, is trimmed with an ellipsis and shows in
			// full as a tooltip; otherwise it wraps at 720 wide. An empty or null note adds
			// nothing.
			if (!string.IsNullOrEmpty(note)) left.Children.Add(path
				? (UIElement)new TextBlock { Text = note, Foreground = noteColor ?? Soft, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = note, Margin = noteMargin }
				: new TextBlock { Text = note, Foreground = noteColor ?? Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 720, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = noteMargin });
			grid.Children.Add(left);
			// A control that is not a FrameworkElement is not added to the row.
			if (control is FrameworkElement ctrl) { ctrl.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(ctrl, 1); grid.Children.Add(ctrl); }
			return grid;
		}
		/// <summary>
		/// The handler receives the switch itself, so it can read or reset IsChecked after the
		/// click.
		/// </summary>
		CheckBox SettingSwitch(bool on, bool enabled, Func<CheckBox, Task> click) {
			var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = on, IsEnabled = enabled };
			sw.Click += async (s, e) => await click(sw);
			return sw;
		}
		Button SettingButton(string text, Action click) {
			var b = new Button { Content = text, Style = (Style)FindResource("Ghost"), Height = 36, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(8, 0, 0, 0) };
			b.Click += (s, e) => click();
			return b;
		}
		// Like SettingButton, but the work behind it goes through Work; when greyed while the game is running, the
		// tooltip says why
		Button WorkButton(string text, Func<Task> work, string doing, bool enabled = true) {
			// The button starts disabled when enabled is false.
			var b = new Button { Content = text, Style = (Style)FindResource("Ghost"), Height = 36, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(8, 0, 0, 0), IsEnabled = enabled };
			// The "close the game" tooltip appears only when the button is disabled while the game
			// runs. WPF hides tooltips on disabled controls unless ShowOnDisabled is set.
			if (!enabled) { b.ToolTip = running ? T.S("Sluit eerst FC 27", "Close FC 27 first") : null; ToolTipService.SetShowOnDisabled(b, true); }
			b.Click += async (s, e) => await Work(b, work, doing);
			return b;
		}
		static UIElement Buttons(params UIElement[] buttons) {
			var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
			// Null entries are skipped, so callers can pass an optional control as null.
			foreach (var b in buttons) if (b != null) p.Children.Add(b);
			return p;
		}
		// Automatic, Nederlands or English; the current choice is marked
		UIElement LanguageChoice() {
			var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
			var current = BrinemexOptions.Language;
			// A null code stands for the automatic choice. Tag "on" marks the option equal to the
			// stored language, and null equal to null marks Automatic.
			foreach (var option in new[] { (T.S("Automatisch", "Automatic"), (string)null), ("Nederlands", "nl"), ("English", "en") }) {
				var code = option.Item2; var name = option.Item1;
				var b = new Button { Style = (Style)FindResource("Lang"), Width = double.NaN, Height = 32, Tag = current == code ? "on" : null,
					Content = new TextBlock { Text = name, Margin = new Thickness(14, 0, 14, 0) } };
				b.Click += (s, e) => SetLanguage(code);
				row.Children.Add(b);
			}
			return new Border { Child = row, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(3) };
		}
		/// <summary>How fast the game runs, with a step down and a step up; dimmed when the speedhack is off.</summary>
		FrameworkElement SpeedRow(bool le) {
			// When le is true the row is dimmed whatever the speedhack setting is.
			var on = !le && BrinemexOptions.Speedhack; double speed = BrinemexOptions.Speed;
			var val = new TextBlock { Text = BrinemexOptions.SpeedText(speed), FontSize = 16, FontWeight = FontWeights.SemiBold,
				Width = 70, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			var row = SettingRow(T.S("Snelheid", "Speed"), null, Buttons(Step("−", -1), val, Step("+", 1)));
			// Indented 24 to sit under the setting it belongs to, at 40% opacity when the
			// speedhack is off.
			row.Margin = new Thickness(24, 10, 0, 10); row.Opacity = on ? 1 : 0.4;
			return row;

			Button Step(string text, int dir) {
				// The button is narrower when a step would change the speed and wider when
				// StepSpeed returns the current value. It is only enabled while the game runs.
				var b = new Button { Content = text, Style = (Style)FindResource("Ghost"), Height = 36,
					Width = BrinemexOptions.StepSpeed(BrinemexOptions.Speed, dir) != BrinemexOptions.Speed ? 38 : 56, IsEnabled = running };
				b.ToolTip = b.IsEnabled ? null : T.S("Wordt toegepast als je FC 27 start", "Applied when you start FC 27");
				ToolTipService.SetShowOnDisabled(b, true);
				b.Click += async (s, e) => {
					// The next value is computed again at click time from the current speed; if
					// stepping changes nothing, no call is made.
					double next = BrinemexOptions.StepSpeed(BrinemexOptions.Speed, dir); if (next == BrinemexOptions.Speed) return;
					var button = (Button)s; button.IsEnabled = false;
					try {
						// The new speed is applied to the running process first, then saved, then
						// the page is refreshed. A failure logs the full exception, reports only
						// its message, and redraws.
						Speedhack.SetSpeed(ProcessPid(), next);
						await Speedhack.WriteSetting(BrinemexOptions.Speedhack, next);
						await RefreshAll();
					} catch (Exception ex) { LogFile.Write(T.S("Snelheid wijzigen niet gelukt: ", "Changing speed failed: ") + ex); Report(Level.Error, T.S("Snelheid wijzigen niet gelukt: ", "Changing speed failed: ") + ex.Message, false); Render(); }
				};
				return b;
			}
		}
		bool PickLe() {
			// A false result from the picker leaves the settings and env untouched.
			if (!Env.PickLiveEditor(this, launcher.Settings)) return false;
			// The choice is saved before env is rebuilt from the updated settings.
			launcher.Settings.Save(); env = launcher.Env(); return true;
		}
		void OpenFolder(string dir) {
			// a failing Explorer throws, which would otherwise drop a click with nothing behind it
			try { Process.Start("explorer.exe", "\"" + dir + "\""); }
			catch (Exception e) { Report(Level.Warn, T.S("De map openen lukte niet: ", "Opening the folder failed: ") + e.Message, false); }
		}
		/// <summary>
		/// Both message boxes are modal, owned by this window, and use its title as the caption.
		/// </summary>
		void StillBusy() => System.Windows.MessageBox.Show(this, T.S("De launcher is nog bezig; probeer het zo opnieuw.", "The launcher is still busy; try again shortly."), Title);
		void CloseGameFirst() => System.Windows.MessageBox.Show(this, T.S("Sluit FC 27 eerst; daarna kan het.", "Close FC 27 first; then it can be done."), Title);
		/// <summary>Whose file stands where, from the catalog and the game folder; without those, an empty table.</summary>
		void RefreshOverrides() => overrides = env != null && catalog != null ? catalog.OverridesOn(env)
			: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Whose file, by this part's kind: the maker of what stands there, or null.</summary>
		string OwnFile(Part p) => p.Target?.File != null && overrides.TryGetValue(p.Target.File.Kind, out var who) ? who : null;
		/// <summary>Which part's file has this name, or null.</summary>
		string StandsInFor(string name) => overrides.FirstOrDefault(kv => string.Equals(kv.Value, name, StringComparison.OrdinalIgnoreCase)).Key;
		/// <summary>Whether some active mod has been changed since it was last put into the game.</summary>
		bool ModsStale() {
			try {
				// Without a game folder or FMM folder there is nothing to compare, so nothing
				// counts as stale.
				if (env?.GameDir == null || env.FmmDir == null) return false;
				var mods = Setup.GetActiveModPaths(env);
				// No active mods means not stale; otherwise the result is stale when ModExecutor
				// says the game folder is not up to date with them.
				return mods.Count > 0 && !ModExecutor.IsUpToDate(env.GameDir, mods);
			} catch (Exception) { /* an unreadable mods folder is treated as in order */ return false; }
		}
	}
}
