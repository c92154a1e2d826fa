/*
 * Holds the window's shared look and glyph data, the primary-action setter and the caches behind
 * mod tiles and part photos. A mod's kind maps through IconOfKind to a glyph key, and free-form
 * names fold onto the same keys through IconNames. That key then gives vector path data from
 * IconPaths and a photo file name from PictureOfIcon. SetAction and the Working records share the
 * primary button: while the button is listed as working, its label is left alone. The picture
 * cache, the in-flight set, the HTTP client and the URL pattern together serve fetching of part
 * photos.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IxdeTor
{
    public partial class ZendetiaWindow : Window
    {
        // A spinning ring in the given colour: a short arc on a round cap, turning once every 0.9 s
        // where the system allows animation.
        private static FrameworkElement Spinner(Brush color, double size)
        {
            // The dash array counts in stroke thicknesses, so with thickness 2 the dash is 24 px
            // and the gap 200 px. For a 16 px ring the circumference is about 50 px, so only the
            // single short arc is ever visible.
            var ring = new Ellipse
            {
                Width = size, Height = size, Stroke = color, StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 12, 100 }, StrokeDashCap = PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // The transform is kept in a local so its AngleProperty can be animated directly. The
            // 0.5, 0.5 origin set above makes it turn about the ring's centre rather than its
            // top-left corner.
            var spin = new RotateTransform(0);
            ring.RenderTransform = spin;
            // When Motion is false the ring is still returned, but it stays at angle 0 as a fixed
            // arc.
            if (Motion) spin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
            return ring;
        }

        /// <summary>
        /// Path markup for each glyph key; this lookup is case-sensitive. Every value in IconNames
        /// and IconOfKind, and every key of PictureOfIcon, appears here, so a folded key always
        /// finds both a glyph and a photo.
        /// </summary>
        private static readonly Dictionary<string, string> IconPaths = new Dictionary<string, string>
        {
            { "clubs", "M5 7.5 a4 4 0 1 0 8 0 a4 4 0 1 0 -8 0 M2 21 v-1.5 a5 5 0 0 1 5 -5 h4 a5 5 0 0 1 5 5 v1.5 M16 3.6 a4 4 0 0 1 0 7.8 M19 14.8 a4.5 4.5 0 0 1 3 4.2 v2" },
            { "tenue", "M8.5 3 L3 5.8 L4.8 10.2 L7 9.4 V21 H17 V9.4 L19.2 10.2 L21 5.8 L15.5 3 C14.8 5.2 9.2 5.2 8.5 3 Z" },
            { "scorebord", "M4 5 H20 A2 2 0 0 1 22 7 V17 A2 2 0 0 1 20 19 H4 A2 2 0 0 1 2 17 V7 A2 2 0 0 1 4 5 Z M7 9.5 V14.5 M17 9.5 V14.5 M12 10 V10.4 M12 13.6 V14" },
            { "spreekkoren", "M3 9.5 H7 L17 4.5 V19.5 L7 14.5 H3 Z M7 14.5 L8.5 20 H11 L10.2 15.6 M20.5 9.5 V14.5" },
            { "muziek", "M9 18 V6 L20 3.5 V15.5 M3.5 18 a2.75 2.75 0 1 0 5.5 0 a2.75 2.75 0 1 0 -5.5 0 M14.5 15.5 a2.75 2.75 0 1 0 5.5 0 a2.75 2.75 0 1 0 -5.5 0" },
            { "mic", "M9 5.5 a3 3 0 0 1 6 0 V11.5 a3 3 0 0 1 -6 0 Z M5 11 a7 7 0 0 0 14 0 M12 18 V21 M8.5 21 H15.5" },
            { "stadion", "M2 12 a10 7.5 0 1 0 20 0 a10 7.5 0 1 0 -20 0 M6.5 8.5 H17.5 V15.5 H6.5 Z M12 8.5 V15.5" },
            { "carriere", "M5 5 H19 A2 2 0 0 1 21 7 V19 A2 2 0 0 1 19 21 H5 A2 2 0 0 1 3 19 V7 A2 2 0 0 1 5 5 Z M3 10 H21 M8 3 V7 M16 3 V7" },
            { "gezicht", "M3 12 a9 9 0 1 0 18 0 a9 9 0 1 0 -18 0 M8.5 14.5 Q12 17.5 15.5 14.5 M9 9.5 V10 M15 9.5 V10" },
            { "vlag", "M5 21 V3.5 M5 4 H18 L15.5 8 L18 12 H5" },
            { "audio", "M3.5 9.5 H7.5 L12 5.5 V18.5 L7.5 14.5 H3.5 Z M15.5 9 a4.2 4.2 0 0 1 0 6 M18.5 6.5 a7.8 7.8 0 0 1 0 11" },
            { "onderdeel", "M12 3 L20 7.5 V16.5 L12 21 L4 16.5 V7.5 Z M4 7.5 L12 12 L20 7.5 M12 12 V21" }
        };
        /// <summary>
        /// Folds aliases in Dutch and English onto glyph keys, ignoring case. For example "Kits"
        /// and "SHIRT" both give "tenue", and "carrière" and "Kalender" both give "carriere". A
        /// name not listed here gets no entry, so callers need a fallback of their own.
        /// </summary>
        private static readonly Dictionary<string, string> IconNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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
        // Which part-type glyph stands for a mod, keyed by what it changes (the manifest's "kind").
        private static readonly Dictionary<string, string> IconOfKind = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "data", "clubs" }, { "assets", "tenue" }, { "scoreboard", "scorebord" }, { "chants", "spreekkoren" },
            { "goaltunes", "muziek" }, { "commentary", "mic" }, { "career", "carriere" }, { "faces", "gezicht" },
            { "supporters", "vlag" }, { "crowd", "vlag" }
        };

        // Which picture stands for an icon.
        private static readonly Dictionary<string, string> PictureOfIcon = new Dictionary<string, string>
        {
            { "clubs", "part_clubs.jpg" }, { "tenue", "part_tenue.jpg" }, { "scorebord", "part_scorebord.jpg" },
            { "spreekkoren", "part_spreekkoren.jpg" }, { "muziek", "part_goaltunes.jpg" }, { "mic", "part_commentaar.jpg" },
            { "carriere", "part_carriere.jpg" }, { "gezicht", "part_gezichten.jpg" }, { "vlag", "part_supporters.jpg" },
            { "stadion", "stadions.jpg" }, { "audio", "sfeer.jpg" }, { "onderdeel", "brinemex.jpg" }
        };

        /// <summary>
        /// A fresh object whose only use can be its identity, since no other value equals it.
        /// </summary>
        private static readonly object StripMark = new object();
        private static readonly Brush StripBg = Frozen(30, 34, 39);
        private static readonly Brush LogBg = Frozen(23, 25, 28);
        private static readonly Brush Rim = Frozen(58, 63, 70);
        private static readonly Brush PhotoBg = Frozen(30, 37, 48);
        /// <summary>
        /// Alpha 0x29 is 41 of 255, about 16% opacity, so the orange only tints whatever lies
        /// beneath. MutedWash uses 0x14, about 8%.
        /// </summary>
        private static readonly Brush OrangeWash = new SolidColorBrush(Color.FromArgb(0x29, 0xFF, 0x7A, 0x1A));
        private static readonly Brush MutedWash = new SolidColorBrush(Color.FromArgb(0x14, 0xEE, 0xF0, 0xF2));
        // Each installed mod, read once and kept with the stamp and size it was read at, so it is read
        // again only when those change.
        private static readonly Dictionary<string, (DateTime Stamp, long Size, ModMeta Meta)> metas =
            new Dictionary<string, (DateTime Stamp, long Size, ModMeta Meta)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Like metas, keyed without regard to case and holding the stamp and size seen at read
        /// time. The entry records only whether something was present.
        /// </summary>
        private static readonly Dictionary<string, (DateTime Stamp, long Size, bool Present)> stadiumMods =
            new Dictionary<string, (DateTime Stamp, long Size, bool Present)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches a name-to-name map per key, under the same stamp-and-size rule as metas.
        /// </summary>
        private static readonly Dictionary<string, (DateTime Stamp, long Size, Dictionary<string, string> Names)> touched =
            new Dictionary<string, (DateTime Stamp, long Size, Dictionary<string, string> Names)>(StringComparer.OrdinalIgnoreCase);
        private static readonly Brush Edge = Frozen(58, 63, 70);
        private static readonly Brush Orange = Frozen(255, 122, 26);
        private static readonly Brush OrangeText = Frozen(255, 138, 51);
        private static readonly Brush Green = Frozen(63, 168, 101);
        private static readonly Brush Red = Frozen(255, 107, 114);
        private static readonly Brush Amber = Frozen(242, 169, 59);
        private static readonly Brush Muted = Frozen(154, 161, 170);
        private static readonly Brush Soft = Frozen(201, 206, 212);
        private static readonly Brush Panel = Frozen(26, 29, 33);
        private static readonly Brush Raised = Frozen(34, 38, 43);
        private static readonly Brush Line = Frozen(42, 46, 52);
        private static readonly Brush Text = Frozen(238, 240, 242);
        private static readonly Brush Dark = Frozen(18, 20, 23);
        private static readonly Brush TestText = Frozen(165, 176, 255);
        /// <summary>
        /// An exponent of 5 makes the motion cover most of its distance early and then settle
        /// slowly. InOut eases both ends evenly.
        /// </summary>
        private static readonly IEasingFunction Out = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 };
        private static readonly IEasingFunction InOut = new CubicEase { EasingMode = EasingMode.EaseInOut };
        private static readonly Brush Info = Frozen(180, 186, 194);

        // Runs a command against the engine on the Dispatcher, since the command touches WPF objects.
        private Task<JObject> CommandOnDispatcher(string verb, List<string> items)
            => Dispatcher.InvokeAsync(() => RemoteCommand(verb, items)).Task.Unwrap();
        /// <summary>
        /// Matches by Id against the openStadium field, so two Part objects with the same Id both
        /// count as open.
        /// </summary>
        private bool IsOpenStadium(Part p) => p.Id == openStadium;
        /// <summary>
        /// Sets the status title and text and makes act the handler for the primary button. doing
        /// is kept alongside act, with an empty string when not given. Passing a null act hides the
        /// button, while the texts are still updated.
        /// </summary>
        private void SetAction(string title, string text, string button, Func<Task> act, string doing = "")
        {
            StatusTitle.Text = title; StatusText.Text = text;
            // A button in the working list is showing progress for a running job. Changing its
            // Content here would overwrite that progress, so the label is only changed when the
            // button is idle. The label is upper-cased, so "install" shows as "INSTALL".
            if (!working.Exists(w => w.Button == PrimaryBtn)) PrimaryBtn.Content = button.ToUpperInvariant();
            primary = act;
            primaryDoing = doing;
            PrimaryBtn.Visibility = act != null ? Visibility.Visible : Visibility.Collapsed;
        }
        // An installed mod, read for the mod tile: its title, version, author, description, the game
        // executable's changelist it asks for, its size and its icon.
        private sealed class ModMeta
        {
            public string Title;
            public string Version;
            public string Author;
            public string Description;
            /// <summary>
            /// An unsigned changelist number taken from the mod's own data, for comparison with the
            /// game executable's.
            /// </summary>
            public uint ExeChangelist;
            /// <summary>
            /// The size in bytes used for display, separate from the Size kept in the metas stamp.
            /// </summary>
            public long Size;
            // The mod's own icon; null where there is none.
            public ImageSource Icon;
        }

        // A button whose label is serving something running now; Content keeps what the button showed
        // before, so it can be put back.
        private sealed class Working
        {
            public Button Button;
            public TextBlock Label;
            /// <summary>
            /// The two gradient stops of the button's edge, held so they can be changed while the
            /// job runs.
            /// </summary>
            public GradientStop Edge1, Edge2;
            /// <summary>
            /// Whatever the button showed before the job, whether text or an element, so it can be
            /// put back afterwards.
            /// </summary>
            public object Content;
        }

        // The parts' photos once loaded, and the ones being fetched.
        private static readonly Dictionary<string, ImageSource> pictures = new Dictionary<string, ImageSource>();
        /// <summary>
        /// Names currently being downloaded, so a second request for the same picture does not
        /// start a second download.
        /// </summary>
        private static readonly HashSet<string> fetching = new HashSet<string>();
        /// <summary>
        /// One client is shared by every fetch. A download that stalls is cancelled after 30
        /// seconds instead of waiting indefinitely.
        /// </summary>
        private static readonly HttpClient artHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Only art/ names of 32 hex digits and .jpg or .png are ever taken up, so a response can say
        // nothing about where it lands.
        private static readonly Regex ArtUrl = new Regex(@"^https?://[^/]+/art/([0-9a-f]{32}\.(?:jpg|png))$", RegexOptions.IgnoreCase);
    }
}
