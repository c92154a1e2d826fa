/*
 * View model for one row in a WPF list: a section header or an entry with an icon or dot, a
 * version, badge, up to two action buttons, up/down reordering, an on/off switch and expandable
 * details. The Visibility properties are derived from other properties, so an element appears only
 * when its backing value or action is set. Only On and Expanded raise PropertyChanged; the other
 * setters notify nothing, so they must be filled in before the row is bound. Init sets the switch
 * state without firing the change event or the Switched callback.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace IxdeTor
{
    public sealed class Row : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name { get; set; }
        public string Note { get; set; }
        public bool Header { get; set; }                                            // volledige breedte: sectiekop, geen kolommen
        public Visibility HeaderVisibility => Header ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Exactly one of the header layout and the row layout is visible, depending on Header.
        /// </summary>
        public Visibility RowVisibility => Header ? Visibility.Collapsed : Visibility.Visible;
        public string VersionText { get; set; }                                     // huidige versie
        public Visibility VersionVisibility => string.IsNullOrEmpty(VersionText) ? Visibility.Collapsed : Visibility.Visible;
        public ImageSource Icon { get; set; }
        public Visibility IconVisibility => Icon == null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// The dot is the fallback marker: it shows only when no icon is set.
        /// </summary>
        public Visibility DotVisibility => Icon != null ? Visibility.Collapsed : Visibility.Visible;
        public string Mark { get; set; }
        public Brush Dot { get; set; }
        public Brush Fore { get; set; }
        public string ActionText { get; set; }
        public System.Action Act { get; set; }
        /// <summary>
        /// A button appears only once its action is assigned; the text alone does not show it.
        /// </summary>
        public Visibility ActionVisibility => Act != null ? Visibility.Visible : Visibility.Collapsed;
        public string Action2Text { get; set; }
        public System.Action Act2 { get; set; }
        public Visibility Action2Visibility => Act2 != null ? Visibility.Visible : Visibility.Collapsed;
        public bool Reorderable { get; set; }                                       // iets om omhoog/omlaag te verplaatsen
        public Visibility ReorderVisibility => Reorderable ? Visibility.Visible : Visibility.Collapsed;
        public System.Action MoveUp { get; set; }
        public System.Action MoveDown { get; set; }
        /// <summary>
        /// Whether a row can move depends only on whether an up or down action was assigned.
        /// </summary>
        public bool CanMoveUp => MoveUp != null;
        public bool CanMoveDown => MoveDown != null;
        public string MoveUpTip => T.S("Omhoog verplaatsen (lagere prioriteit)", "Move up (lower priority)");
        public string MoveDownTip => T.S("Omlaag verplaatsen (hogere prioriteit)", "Move down (higher priority)");
        public bool Switchable { get; set; }                                        // schakelaar rechts
        public bool Locked { get; set; }                                            // verplicht onderdeel
        /// <summary>
        /// Inverse of Locked, for a binding that needs the switch enabled exactly when the part is
        /// not required.
        /// </summary>
        public bool Unlocked => !Locked;
        public string SwitchTip => Locked ? T.S("Verplicht onderdeel", "Required part") : T.S("Aan- of uitzetten", "Switch on or off");
        public Visibility SwitchVisibility => Switchable ? Visibility.Visible : Visibility.Collapsed;
        public System.Action<bool> Switched { get; set; }
        private bool on;
        public bool On
        {
            get => on;
            // Setting the same value returns early, so there is no event and no Switched call;
            // otherwise the field is stored, bindings are told first and then Switched receives
            // the new value.
            set { if (on == value) return; on = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(On))); Switched?.Invoke(value); }
        }
        /// <summary>
        /// Sets the initial state without notifying bindings or calling Switched, so filling a row
        /// does not act as if the user flipped it.
        /// </summary>
        public void Init(bool value) { on = value; }
        public string Details { get; set; }                                         // uitklapbare toelichting
        private bool expanded;
        public bool Expanded
        {
            get => expanded;
            // There is no equality check here; each set raises change events for Expanded and for
            // the two properties derived from it, so the details and chevron update together.
            set { expanded = value; foreach (var p in new[] { nameof(Expanded), nameof(DetailsVisibility), nameof(Chevron) }) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }
        }
        public Visibility DetailsVisibility => expanded && !string.IsNullOrEmpty(Details) ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Without details the chevron is empty, so a row with nothing to expand shows no toggle
        /// glyph.
        /// </summary>
        public string Chevron => string.IsNullOrEmpty(Details) ? "" : (expanded ? "\uE70E" : "\uE70D");
        public string Badge { get; set; }                                           // kleine aanduiding achter de naam
        public Brush BadgeFore { get; set; }
        public Brush BadgeBack { get; set; }
        public Visibility BadgeVisibility => string.IsNullOrEmpty(Badge) ? Visibility.Collapsed : Visibility.Visible;
    }
}
