namespace VelriFen.Setup;

/// <summary>The WatchObs celebration: a capsule that pops in with a spring once the watcher finds a recorder.
/// It reads the watcher's `recorder-found` as an achievement, not a log line.
/// Self-owned mini timer drives it; no animator/spring library.</summary>
/// <remarks>
/// WHY self-timed: the effect must run while the panel repaints for other reasons, and registering it on
/// the panel coordinator would tie a one-off celebration to the steady shell lifecycle. A private timer
/// stops itself after the short settle, so an idle card costs nothing.
/// </remarks>
internal sealed class FoundCard : Control
{
    /// <summary>What was found, for the banner text (the recorder executable).</summary>
    public string Detail { get; set; } = "";

    /// <summary>The spring-eased scale, 0.94 to 1.0.</summary>
    private float _scale = 1f;

    /// <summary>The fade-in alpha.</summary>
    private float _alpha = 1f;

    /// <summary>The settle timer, disposed once the pop finishes.</summary>
    private System.Windows.Forms.Timer? _timer;

    /// <summary>Creates the hidden card; it is made visible only by a pop.</summary>
    public FoundCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(440, 88);
        Visible = false;
    }

    /// <summary>Starts the pop once the watcher has confirmed a recorder, no earlier. The spring is
    /// reduced to gentle easing under reduced motion (Ui.AnimationDuration).</summary>
    /// <param name="detail">The validated executable name shown in the banner.</param>
    public void Pop(string detail)
    {
        Detail = detail;
        AccessibleName = string.IsNullOrWhiteSpace(detail) ? "Found OBS" : "Found OBS, " + detail;
        Visible = true;
        // Each pop restarts from 94% size and fully transparent, so a repeated pop replays the
        // whole effect rather than continuing from where it was.
        _scale = 0.94f;
        _alpha = 0f;
        var start = Environment.TickCount;
        // A pop before the last one settles replaces its timer, so two tick handlers never write
        // _scale and _alpha at once.
        _timer?.Stop();
        _timer?.Dispose();
        _timer = new System.Windows.Forms.Timer { Interval = 16 };
        _timer.Tick += (_, _) =>
        {
            // Progress is real elapsed time over the duration, clamped to 0..1, so a late tick
            // jumps ahead instead of stretching the pop; with 260 ms, 130 ms elapsed gives t =
            // 0.5.
            float t = Math.Min(Math.Max((Environment.TickCount - start) / (float)Ui.AnimationDuration(260), 0f), 1f);
            float e = Ui.EaseOut(t);
            // Scale goes from 0.94 at e = 0 to 1.0 at e = 1; at e = 0.5 it is 0.97.
            _scale = 0.94f + 0.06f * e;
            _alpha = e;
            Invalidate();
            // The timer ends itself once progress reaches 1, so a settled card runs no ticks.
            if (t >= 1f)
            {
                _timer?.Stop();
                _timer?.Dispose();
                _timer = null;
            }
        };
        _timer.Start();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Ui.FillWash(g, this);
        // The card sits in a 4-pixel margin and shrinks around the centre; at 440 by 88 and scale
        // 0.94 it is 406 by 75, and the floor of 8 keeps the rounded shape drawable.
        int w = Math.Max(8, (int)((Width - 8) * _scale));
        int h = Math.Max(8, (int)((Height - 8) * _scale));
        var r = new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        int alpha = (int)(Math.Min(Math.Max(_alpha, 0f), 1f) * 255);

        // A soft expanding ring behind the card while it pops.
        if (_alpha < 0.85f)
        {
            // The ring is widest and strongest at the start: grow 26 and alpha 48 at _alpha 0,
            // about grow 12 and alpha 7 at 0.85, after which it is not drawn.
            int grow = (int)(10f + (1f - _alpha) * 16f);
            using var ring = new Pen(Color.FromArgb((int)((1f - _alpha) * 48f), Ui.Accent), 1f);
            g.DrawEllipse(ring, r.X + 18 - grow / 4, r.Y + 16, 22 + grow, 22 + grow);
        }

        using var path = OptionChip.Round(r, 16);
        using (var fill = new SolidBrush(Color.FromArgb((int)(158f * _alpha), Ui.Panel)))  // ~62% panel
        using (var border = new Pen(Color.FromArgb((int)(70f * _alpha), Ui.Accent), 1.15f))
        {
            g.FillPath(fill, path);
            g.DrawPath(border, path);
            Ui.DrawCheck(g, new Rectangle(r.X + 16, r.Y + 18, 22, 22), _alpha);
            TextRenderer.DrawText(g, "Found OBS", Ui.ButtonFont, new Rectangle(r.X + 46, r.Y + 10, r.Width - 58, 26),
                Color.FromArgb(alpha, Ui.Text), TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Detail, Ui.SmallFont, new Rectangle(r.X + 46, r.Y + 38, r.Width - 58, 28),
                Color.FromArgb(alpha, Ui.Muted), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
