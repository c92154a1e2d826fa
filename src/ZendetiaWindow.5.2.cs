/*
 * Builds the window's shared visual pieces and the helpers beside them. It makes a rotating arc
 * spinner and holds lookup tables that map group names and part kinds to outline icons and
 * thumbnails. It keeps caches of mod metadata and touched files, frozen brushes and easing curves,
 * and an HTTP client for fetching art. SetAction points the status area and the primary button at
 * a callback, and leaves the button's caption alone while an entry in working refers to that
 * button. RunRemoteCommand lets code on any thread run RemoteCommand on the UI thread and await
 * its result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsDragDropEffects = System.Windows.Forms.DragDropEffects;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        /// <summary>
        /// Returns a circle whose stroke shows as one rounded arc, spinning once every 0.9 seconds
        /// when Motion is on and standing still otherwise.
        /// </summary>
        static FrameworkElement Spinner(Brush color, double size)
        {
            // Dash and gap lengths count in stroke thicknesses, so with thickness 2 the dash is 24
            // px and the gap 200 px. Since the gap is longer than the circle's perimeter for any
            // size below roughly 60 px, only one arc is visible.
            var dot = new Ellipse
            {
                Width = size, Height = size,
                Stroke = color, StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 12, 100 },
                StrokeDashCap = PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            // Each spinner gets its own transform, so spinners turn independently of one another.
            var spin = new RotateTransform(0);
            dot.RenderTransform = spin;
            // The animation runs forever and is never stopped here; it ends only when the element
            // and its transform are dropped.
            if (Motion) spin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
            return dot;
        }
        // ===================================================================== group art
        // • Each group tile carries an outline icon of the category it installs.
        // • Paths are 24px-viewbox geometry.
        static readonly Dictionary<string, string> IconPaths = new Dictionary<string, string>
        {
            { "clubs",        "M5 7.5 a4 4 0 1 0 8 0 a4 4 0 1 0 -8 0 M2 21 v-1.5 a5 5 0 0 1 5 -5 h4 a5 5 0 0 1 5 5 v1.5 M16 3.6 a4 4 0 0 1 0 7.8 M19 14.8 a4.5 4.5 0 0 1 3 4.2 v2" },
            { "tenue",        "M8.5 3 L3 5.8 L4.8 10.2 L7 9.4 V21 H17 V9.4 L19.2 10.2 L21 5.8 L15.5 3 C14.8 5.2 9.2 5.2 8.5 3 Z" },
            { "scorebord",    "M4 5 H20 A2 2 0 0 1 22 7 V17 A2 2 0 0 1 20 19 H4 A2 2 0 0 1 2 17 V7 A2 2 0 0 1 4 5 Z M7 9.5 V14.5 M17 9.5 V14.5 M12 10 V10.4 M12 13.6 V14" },
            { "spreekkoren",  "M3 9.5 H7 L17 4.5 V19.5 L7 14.5 H3 Z M7 14.5 L8.5 20 H11 L10.2 15.6 M20.5 9.5 V14.5" },
            { "muziek",       "M9 18 V6 L20 3.5 V15.5 M3.5 18 a2.75 2.75 0 1 0 5.5 0 a2.75 2.75 0 1 0 -5.5 0 M14.5 15.5 a2.75 2.75 0 1 0 5.5 0 a2.75 2.75 0 1 0 -5.5 0" },
            { "mic",          "M9 5.5 a3 3 0 0 1 6 0 V11.5 a3 3 0 0 1 -6 0 Z M5 11 a7 7 0 0 0 14 0 M12 18 V21 M8.5 21 H15.5" },
            { "stadion",      "M2 12 a10 7.5 0 1 0 20 0 a10 7.5 0 1 0 -20 0 M6.5 8.5 H17.5 V15.5 H6.5 Z M12 8.5 V15.5" },
            { "carriere",     "M5 5 H19 A2 2 0 0 1 21 7 V19 A2 2 0 0 1 19 21 H5 A2 2 0 0 1 3 19 V7 A2 2 0 0 1 5 5 Z M3 10 H21 M8 3 V7 M16 3 V7" },
            { "gezicht",      "M3 12 a9 9 0 1 0 18 0 a9 9 0 1 0 -18 0 M8.5 14.5 Q12 17.5 15.5 14.5 M9 9.5 V10 M15 9.5 V10" },
            { "vlag",         "M5 21 V3.5 M5 4 H18 L15.5 8 L18 12 H5" },
            { "audio",        "M3.5 9.5 H7.5 L12 5.5 V18.5 L7.5 14.5 H3.5 Z M15.5 9 a4.2 4.2 0 0 1 0 6 M18.5 6.5 a7.8 7.8 0 0 1 0 11" },
            { "onderdeel",    "M12 3 L20 7.5 V16.5 L12 21 L4 16.5 V7.5 Z M4 7.5 L12 12 L20 7.5 M12 12 V21" }
        };

        // A group's icon name → its icon, plus a few synonyms so a renamed group still matches.
        static readonly Dictionary<string, string> IconNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "clubs", "clubs" }, { "spelers", "clubs" }, { "selecties", "clubs" },
                { "tenue", "tenue" }, { "tenues", "tenue" }, { "shirt", "tenue" }, { "kits", "tenue" },
                { "scorebord", "scorebord" }, { "scoreboard", "scorebord" },
                { "spreekkoren", "spreekkoren" }, { "megafoon", "spreekkoren" },
                { "muziek", "muziek" }, { "goaltunes", "muziek" }, { "music", "muziek" },
                { "mic", "mic" }, { "commentaar", "mic" }, { "commentary", "mic" },
                { "stadion", "stadion" }, { "stadium", "stadion" },
                { "carriere", "carriere" }, { "carrière", "carriere" }, { "career", "carriere" }, { "kalender", "carriere" },
                { "gezicht", "gezicht" }, { "gezichten", "gezicht" }, { "faces", "gezicht" },
                { "vlag", "vlag" }, { "supporters", "vlag" },
                { "audio", "audio" }, { "sfeer", "audio" },
                { "onderdeel", "onderdeel" }
            };

        // part kind → icon, for parts that come without one.
        static readonly Dictionary<string, string> IconOfKind =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "data", "clubs" }, { "assets", "tenue" }, { "scoreboard", "scorebord" },
                { "chants", "spreekkoren" }, { "goaltunes", "muziek" }, { "commentary", "mic" },
                { "career", "carriere" }, { "faces", "gezicht" }, { "supporters", "vlag" }, { "crowd", "vlag" }
            };

        // icon → thumbnail.
        static readonly Dictionary<string, string> PictureOfIcon =
            new Dictionary<string, string>
            {
                { "clubs", "part_clubs.jpg" }, { "tenue", "part_tenue.jpg" },
                { "scorebord", "part_scorebord.jpg" }, { "spreekkoren", "part_spreekkoren.jpg" },
                { "muziek", "part_goaltunes.jpg" }, { "mic", "part_commentaar.jpg" },
                { "carriere", "part_carriere.jpg" }, { "gezicht", "part_gezichten.jpg" },
                { "vlag", "part_supporters.jpg" }, { "stadion", "stadions.jpg" },
                { "audio", "sfeer.jpg" }, { "onderdeel", "brinemex.jpg" }
            };

        // ============================================================= mod scanner
        static readonly Brush Edge = Frozen(0x3A, 0x3F, 0x46);

        // Mod metadata, cached per path together with the time and size it was read at.
        static readonly Dictionary<string, System.ValueTuple<DateTime, long, ModMeta>> metas =
            new Dictionary<string, System.ValueTuple<DateTime, long, ModMeta>>(StringComparer.OrdinalIgnoreCase);

        // Files a mod touches, cached per path together with the time and size they were read at.
        static readonly Dictionary<string, System.ValueTuple<DateTime, long, HashSet<string>>> touched =
            new Dictionary<string, System.ValueTuple<DateTime, long, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
        // Frozen brushes, shared by every tile.
        static readonly Brush Orange = Frozen(0xFF, 0x7A, 0x1A);
        /// <summary>
        /// Colours for tile text, borders and status, made once and reused for every tile.
        /// </summary>
        static readonly Brush OrangeText = Frozen(0xFF, 0x8A, 0x33);
        static readonly Brush Green = Frozen(0x3F, 0xA8, 0x65);
        static readonly Brush Red = Frozen(0xFF, 0x6B, 0x72);
        static readonly Brush Amber = Frozen(0xF2, 0xA9, 0x3B);
        static readonly Brush Muted = Frozen(0x9A, 0xA1, 0xAA);
        static readonly Brush Soft = Frozen(0xC9, 0xCE, 0xD4);
        static readonly Brush Panel = Frozen(0x1A, 0x1D, 0x21);
        static readonly Brush Raised = Frozen(0x22, 0x26, 0x2B);
        static readonly Brush Line = Frozen(0x2A, 0x2E, 0x34);
        static readonly Brush Text = Frozen(0xEE, 0xF0, 0xF2);
        static readonly Brush Dark = Frozen(0x12, 0x14, 0x17);
        static readonly Brush TestText = Frozen(0xA5, 0xB0, 0xFF);
        // Easing curves for the window's animations.
        static readonly System.Windows.Media.Animation.IEasingFunction Out =
            new System.Windows.Media.Animation.ExponentialEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Exponent = 5 };
        /// <summary>
        /// Eases both into and out of a change, while Out decelerates sharply toward the end.
        /// </summary>
        static readonly System.Windows.Media.Animation.IEasingFunction InOut =
            new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        static readonly Brush Info = Frozen(0xB4, 0xBA, 0xC2);


        /// <summary>
        /// Static, so every window shares the cache of image sources, keyed by string.
        /// </summary>
        static readonly Dictionary<string, ImageSource> pictures = new Dictionary<string, ImageSource>();
        /// <summary>
        /// Static like pictures, so every window shares this set of strings.
        /// </summary>
        static readonly HashSet<string> fetching = new HashSet<string>();
        /// <summary>
        /// One client reused for every art request; a request taking longer than 30 seconds fails
        /// with a timeout instead of hanging.
        /// </summary>
        static readonly System.Net.Http.HttpClient artHttp =
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Only art files under the server's art/ path, named by a 32-digit hex hash, are accepted.
        static readonly Regex ArtUrl = new Regex(@"^https?://[^/]+/art/([0-9a-f]{32}\.(?:jpg|png))$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Can be called from any thread. The command itself always runs on this window's
        /// dispatcher.
        /// </summary>
        Task<JObject> RunRemoteCommand(string verb, List<string> items)
        {
            // InvokeAsync wraps the returned task in another task, and Unwrap flattens it. Without
            // this, awaiting would finish when RemoteCommand starts instead of when its JObject
            // result arrives.
            return Dispatcher.InvokeAsync(delegate { return RemoteCommand(verb, items); }).Task.Unwrap();
        }

        /// <summary>
        /// Fields read for one mod, kept in the metas cache together with the file time and size
        /// they came from.
        /// </summary>
        sealed class ModMeta
        {
            public string Title, Version, Author, Description;
            /// <summary>
            /// Unsigned, so it cannot hold negative values.
            /// </summary>
            public uint ExeChangelist;
            public long Size;
            /// <summary>
            /// Its type is ImageSource, so any loaded or drawn picture can be used here.
            /// </summary>
            public ImageSource Icon;
        }

        /// <summary>
        /// Ties a button to the label, gradient stops and content object used with it; SetAction
        /// matches entries to a button by reference.
        /// </summary>
        sealed class Working
        {
            public Button Button;
            public TextBlock Label;
            public GradientStop Edge1;
            public GradientStop Edge2;
            /// <summary>
            /// Typed as object, so it can hold any button content, whether a string or an element.
            /// </summary>
            public object Content;
        }

        /// <summary>
        /// The primary button shows only when act is non-null. For example, passing "install" with
        /// a callback sets the caption to "INSTALL" and makes the button visible, while passing
        /// null hides it.
        /// </summary>
        void SetAction(string title, string text, string button, Func<Task> act, string doing = "")
        {
            StatusTitle.Text = title;
            StatusText.Text = text;
            // This is a linear scan by reference, so cost grows with the number of working
            // entries, and any entry pointing at PrimaryBtn counts.
            bool buttonIsWorking = false;
            for (int i = 0; i < working.Count; i++) if (working[i].Button == PrimaryBtn) { buttonIsWorking = true; break; }
            // Do not stomp an in-flight button's text; only set it when the button is idle.
            if (!buttonIsWorking) PrimaryBtn.Content = button.ToUpperInvariant();
            // The callback and doing text are replaced even when the caption was left untouched,
            // so a click during work runs the newest action.
            primary = act;
            primaryDoing = doing;
            // This runs last, so the status texts and callback are already updated when the button
            // shows or hides.
            PrimaryBtn.Visibility = act != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
