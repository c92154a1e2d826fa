using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace IxdeTor
{
    // Zachte scroll voor een ScrollViewer: het wiel zet alleen een doelhoogte. Per beeld
    // (rendering-tick) loopt de werkelijke scroll daar exponentieel naartoe. Een muisklik,
    // een toets of Unloaded stopt het glijden.
    internal static class SmoothScroll
    {
        /// <summary>
        /// At 60 frames per second each tick covers 1 - exp(-(1/60)/0.07), about 21% of the
        /// remaining distance.
        /// </summary>
        const double PixelsPerNotch = 64, Settle = 0.07;   // tijdconstante in seconden

        public static void Attach(ScrollViewer sv)
        {
            double target = 0; bool gliding = false; TimeSpan last = TimeSpan.Zero;
            // Declared first because render calls it; it is assigned below.
            Action settle = null;
            EventHandler render = (s, e) =>
            {
                var now = ((RenderingEventArgs)e).RenderingTime;
                // Rendering can fire more than once per frame with the same time; only a new frame
                // moves.
                if (now == last) return;
                // The first tick of a glide assumes one 60 Hz frame. A longer gap counts as at
                // most 0.1 s, so a stall doesn't leap.
                double dt = last == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - last).TotalSeconds, 0.1);
                last = now;
                double y = sv.VerticalOffset, dy = target - y;
                // Within half a pixel, snap to the target and unhook from Rendering.
                if (Math.Abs(dy) < 0.5) { sv.ScrollToVerticalOffset(target); settle(); }
                else sv.ScrollToVerticalOffset(y + dy * (1 - Math.Exp(-dt / Settle)));
            };
            settle = () =>
            {
                if (!gliding) return;
                gliding = false;
                CompositionTarget.Rendering -= render;
            };
            sv.PreviewMouseWheel += (s, e) =>
            {
                if (e.Handled || sv.ScrollableHeight <= 0) return;
                if (NestedTakes(sv, e)) return;                 // binnenliggende lijst scrollt eerst
                // A new glide starts from the real offset, so a drag or key scroll in between
                // counts. During a glide, notches add to the target.
                if (!gliding) target = sv.VerticalOffset;
                // One 120-unit notch is 64 px. Wheel up (positive Delta) lowers the offset,
                // clamped to 0..ScrollableHeight.
                target = Math.Max(0, Math.Min(sv.ScrollableHeight,
                                              target - e.Delta * PixelsPerNotch / 120));
                e.Handled = true;
                if (!gliding) { gliding = true; last = TimeSpan.Zero; CompositionTarget.Rendering += render; }
            };
            sv.PreviewMouseDown += (s, e) => settle();           // slepen pakt het stil in de hand
            sv.PreviewKeyDown += (s, e) => settle();             // idem pijltjes/Page Up&Down
            sv.Unloaded += (s, e) => settle();
        }

        // Een binnenliggende ScrollViewer tussen de bron van het wiel en sv neemt het wiel als
        // hij in die richting nog kan scrollen.
        static bool NestedTakes(ScrollViewer sv, MouseWheelEventArgs e)
        {
            // The first inner viewer that can scroll at all decides, even when it is at its edge
            // and declines. A Delta of 0 counts as up.
            for (var d = e.OriginalSource as DependencyObject; d != null && !ReferenceEquals(d, sv); d = Parent(d))
                if (d is ScrollViewer inner && inner.ScrollableHeight > 0)
                    return e.Delta >= 0 ? inner.VerticalOffset > .5 :
                                          inner.VerticalOffset < inner.ScrollableHeight - .5;
            return false;
        }

        /// <summary>
        /// VisualTreeHelper takes only Visual or Visual3D; other elements, such as text content, go
        /// up the logical tree.
        /// </summary>
        static DependencyObject Parent(DependencyObject d) =>
            (d is Visual || d is Visual3D) ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
    }
}
