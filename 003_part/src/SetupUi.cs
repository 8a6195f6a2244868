/*
 * Carries installer progress to the UI. SetupProgress turns fractional progress from nested setup
 * steps into whole percentages and passes each change to a sink as a SetupUpdate. SetupBar draws
 * either a filled bar or a sweeping marquee band. All views created by Range share one locked
 * State, so reported progress never goes backwards and stays at most 99 until Complete sets 100.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class SetupUpdate
{
    internal readonly int Percent;
    internal readonly string Message;

    internal SetupUpdate(int percent, string message)
    {
        Percent = percent;
        Message = message;
    }
}

internal sealed class SetupProgress
{
    /// <summary>
    /// Shared by the root progress and every view derived from it through Range.
    /// </summary>
    private sealed class State
    {
        internal readonly Action<SetupUpdate> Sink;
        internal readonly object Gate = new object();
        internal int Percent;
        internal string Message = "";
        internal bool Completed, CanCancel = true;

        internal State(Action<SetupUpdate> sink)
        {
            Sink = sink;
        }
    }

    private readonly State state;
    /// <summary>
    /// This view's span on the overall 0 to 100 scale.
    /// </summary>
    private readonly double first, last;

    internal SetupProgress(Action<SetupUpdate> sink)
        : this(new State(sink), 0, 100)
    {
    }

    private SetupProgress(State shared, double start, double end)
    {
        state = shared;
        first = start;
        last = end;
    }

    internal SetupProgress Range(double start, double end)
    {
        if (start < 0 || end > 1 || end < start) throw new ArgumentOutOfRangeException("range");
        // Maps fractions of this view onto its span. From the root 0–100, Range(0.5, 1) covers
        // 50–100, and Range(0, 0.5) of that covers 50–75, where Report(0.5, ...) gives floor(62.5)
        // = 62.
        return new SetupProgress(state, first + (last - first) * start, first + (last - first) * end);
    }

    internal bool CanCancel { get { lock (state.Gate) return state.CanCancel; } }

    internal void DisableCancellation()
    {
        // One-way: nothing here sets it back to true.
        lock (state.Gate) state.CanCancel = false;
    }

    internal void Report(double fraction, string message)
    {
        int p = (int)Math.Floor(first + (last - first) * Math.Max(0, Math.Min(1, fraction)));
        // Only Complete can report 100.
        p = Math.Min(99, p);
        lock (state.Gate)
        {
            // Drops lower percentages, exact repeats, and anything after completion; the sink runs
            // while the lock is held.
            if (state.Completed || p < state.Percent || (p == state.Percent && message == state.Message)) return;
            state.Percent = p;
            state.Message = message;
            state.Sink(new SetupUpdate(p, message));
        }
    }

    internal void ReportText(string message)
    {
        lock (state.Gate)
        {
            // Changes only the message and keeps the current percentage.
            if (state.Completed || message == state.Message) return;
            state.Message = message;
            state.Sink(new SetupUpdate(state.Percent, message));
        }
    }

    internal void Complete()
    {
        lock (state.Gate)
        {
            // Repeated calls are ignored.
            if (state.Completed) return;
            state.Completed = true;
            state.Percent = 100;
            state.Message = "Your game is ready.";
            state.Sink(new SetupUpdate(100, state.Message));
        }
    }
}

internal sealed class SetupBar : Control
{
    /// <summary>
    /// WinForms timer that advances the marquee every 40 ms while Marquee is on.
    /// </summary>
    private readonly Timer animation = new Timer { Interval = 40 };
    private int value, offset;
    private bool marquee;

    internal bool Marquee
    {
        get { return marquee; }
        set
        {
            marquee = value;
            animation.Enabled = value;
            Invalidate();
        }
    }

    internal int Value
    {
        get { return value; }
        set
        {
            // Clamps the value to 0–100 and keeps the accessible description in step with it.
            this.value = Math.Max(0, Math.Min(100, value));
            AccessibleDescription = this.value + " percent";
            Invalidate();
        }
    }

    internal SetupBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "Installation progress";
        animation.Tick += delegate
        {
            // Moves the band 8 pixels per tick and wraps at Width + 120, so the 120-pixel band
            // fully leaves the right edge before starting again. Math.Max(1, ...) keeps the
            // modulus nonzero when the width is negative enough.
            offset = (offset + 8) % Math.Max(1, Width + 120);
            Invalidate();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
        using (SolidBrush back = new SolidBrush(Color.FromArgb(22, 42, 67)))
            e.Graphics.FillRectangle(back, outer);
        // Fill width inside a 2-pixel inset: a Width of 204 at 50 percent gives round(200 * 0.5) =
        // 100 pixels.
        int filled = (int)Math.Round((Width - 4) * value / 100.0);
        if (marquee)
        {
            // The band runs from offset - 120 to offset, clipped to the inset.
            int left = Math.Max(2, offset - 120), right = Math.Min(Width - 2, offset);
            if (right > left)
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(230, 184, 92)))
                    e.Graphics.FillRectangle(b, left, 2, right - left, Height - 4);
            }
        }
        else if (filled > 0)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(230, 184, 92)))
                e.Graphics.FillRectangle(b, 2, 2, filled, Height - 4);
        }
        using (Pen p = new Pen(Color.FromArgb(96, 130, 164)))
            e.Graphics.DrawRectangle(p, outer);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) animation.Dispose();
        base.Dispose(disposing);
    }
}
