/*
 * The members the part cards and the stadium page call, written from their callers. A part card
 * opens (OpenPart) and closes (ClosePart) through openPart; its switch stores the choice
 * (StorePartChoice) and the open card, the part's detail, is drawn again (FillDetail). On the
 * stadium page a filter chip runs StadiumTransition (the sections fade out for TabHoldMs, are
 * filled again and fade in, while posing ignores clicks) and HighlightTabs then marks the chip of
 * stadFilter. Download-all collects its parts with Add and queues them with QueueAll.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace IxdeTor;

public partial class ZendetiaWindow
{
    /// <summary>Set while the stadium sections change over; chip clicks wait for it.</summary>
    bool posing;
    /// <summary>The stadium page's filter chips, each with its filter key in Tag.</summary>
    WrapPanel stadTabs;

    /// <summary>The part whose detail shows: the open card with its version column.</summary>
    Part detailPart => openPart;

    void OpenPart(Part p)
    {
        openPart = p;
        RenderGroups();
    }

    /// <summary>Closes the open card; instant is not used yet.</summary>
    void ClosePart(bool instant)
    {
        openPart = null;
        RenderGroups();
    }

    void StorePartChoice(Part p, bool on) => Catalog.Choices.SetPart(p, on);

    /// <summary>Draws the open card of p again, with the choice just stored.</summary>
    void FillDetail(Part p) => RenderGroups();

    /// <summary>How long a change is held before the view is drawn again; none without motion.</summary>
    static int TabHoldMs() => Motion ? (int)(200 * Pace) : 0;

    /// <summary>The sections fade out, are filled for stadFilter and fade in again.</summary>
    async Task StadiumTransition()
    {
        posing = true;
        if (Motion)
        {
            stadSections.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(TabHoldMs())));
            await Task.Delay(TabHoldMs());
        }
        FillStadiums();
        FadeIn(stadSections, 0, 8, 0, 0.35);
        posing = false;
    }

    /// <summary>The chip of stadFilter in orange, the others plain.</summary>
    void HighlightTabs()
    {
        foreach (var c in stadTabs.Children.OfType<Border>())
        {
            bool on = c.Tag as string == stadFilter;
            c.Background = on ? Orange : Panel;
            c.BorderBrush = on ? Orange : Rim;
            c.BorderThickness = new Thickness(1);
            c.Cursor = on ? null : Cursors.Hand;
            ((TextBlock)c.Child).Foreground = on ? Dark : Text;
        }
    }

    /// <summary>Adds p to the parts to queue, to be switched on when its turn comes.</summary>
    static void Add(List<(Part, bool)> to, Part p) => to.Add((p, true));

    /// <summary>Queues every part and starts the queue when no job runs.</summary>
    void QueueAll(List<(Part, bool)> parts)
    {
        foreach (var (p, add) in parts) Enqueue(partButtons.GetValueOrDefault(p.Id), p, add);
        if (!busy) RunQueueSoon();
    }
}
