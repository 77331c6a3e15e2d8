/*
 * Incoming text is split at newlines into logical lines, and each line is coloured once by
 * keyword. Lines are then wrapped into display rows at the current column count; an unfinished
 * trailing line waits in `_partial` and is not drawn. `EnsureWrapped` recomputes layout and
 * rebuilds the rows whenever the font, size or trimming has invalidated them. Paint, append,
 * mouse-down, wheel and key handlers call it first. Every scroll then goes through `ScrollTo`,
 * which clamps the first drawn row and moves the thumb.
 */
using System.Text;

namespace FenleDor.Skin;

/// <summary>
/// A native text panel that draws one line per wrapped row, clipped to the text rect so
/// nothing spills into the scrollbar strip. It never selects text. The vertical scrollbar
/// is skinned: two caps, a tiled track and a thumb.
/// </summary>
internal sealed class NotesView : SkinControl
{
    /// <summary>
    /// Cap on logical lines, not on rows. Once it is exceeded the oldest lines are dropped, so one
    /// long line can still wrap into several rows.
    /// </summary>
    private const int MaxLines = 5000;

    private readonly List<Line> _lines = new();     // logical lines, oldest first
    private readonly List<Line> _wrapped = new();   // wrapped rows in display order
    private readonly StringBuilder _partial = new();// text since the last newline
    /// <summary>
    /// True when `_wrapped` no longer matches `_lines` or `_cols`. It starts true so the first
    /// `EnsureWrapped` builds the rows.
    /// </summary>
    private bool _wrapDirty = true;
    /// <summary>
    /// Index into `_wrapped` of the first drawn row, kept within 0..`MaxTop`.
    /// </summary>
    private int _top;
    private float _scale = 1f;
    private float _charW = 8f;    // one monospace glyph's width at the current font
    private int _lineH = 16;      // one wrapped row's height
    private int _cols = 80;       // characters that fit the text rect per row
    private Font? _ownFont;       // replaced on every rescale — ours to dispose

    // Scrollbar geometry; the track is tiled rather than stretched.
    private Rectangle _textRect;
    private Rectangle _sbUp, _sbDown, _sbTrack, _sbThumb;
    /// <summary>
    /// `_hot` is the part under the cursor. `_held` is the part pressed with the left button, kept
    /// until mouse-up or loss of capture.
    /// </summary>
    private Part _hot;
    private Part _held;
    /// <summary>
    /// Distance from the press point to the thumb's top, so a drag moves the thumb without it
    /// jumping to the cursor.
    /// </summary>
    private int _dragOffset;
    /// <summary>
    /// Drives repeated scrolling while a cap or the track is held: 400 ms before the first tick,
    /// then 50 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _repeat = new();

    private enum Part { None, Up, Down, PageUp, PageDown, Thumb }
    private readonly record struct Line(string Text, Color Color);

    public NotesView()
    {
        SetStyle(ControlStyles.Selectable, true);    // wheel/keys work without a click
        TabStop = true;
        _repeat.Tick += (_, _) => RepeatTick();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Copy log", null, (_, _) => CopyAll());
        ContextMenuStrip = menu;
        // Builds the initial font and metrics; `_ownFont` is still null here, so nothing is
        // disposed.
        SetScale(1f);
    }

    /// <summary>Everything the panel holds, newest last — for the Copy log action and tests.</summary>
    public string AllText
    {
        // Complete lines end with `Environment.NewLine`. The unfinished line is appended as is, so
        // a copy includes text not yet drawn.
        get
        {
            var sb = new StringBuilder();
            foreach (var line in _lines) sb.AppendLine(line.Text);
            sb.Append(_partial);
            return sb.ToString();
        }
    }

    /// <summary>Refit to the shell's scale: the font, the column width and the row
    /// height follow, and the text re-wraps.</summary>
    public void SetScale(float scale)
    {
        _scale = scale;
        var old = _ownFont;
        // The new font is assigned to `Font` before the old one is disposed, so the control never
        // holds a disposed font.
        _ownFont = SkinTheme.Mono(19f * scale);
        Font = _ownFont;
        old?.Dispose();
        // Twenty glyphs are measured and divided by 20 so rounding averages out. For example, 230
        // px measured gives 11.5 px per column; the floor is 4.
        _charW = Math.Max(4, TextRenderer.MeasureText(new string('M', 20), Font,
            Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width / 20f);
        // Rows are 1.32 times the font height, so a font 25 px high gives rows of 33 px, with a
        // minimum of 8.
        _lineH = Math.Max(8, (int)Math.Round(Font.Height * 1.32f));
        // Nothing is re-wrapped here; the next `EnsureWrapped` recomputes `_cols` and rebuilds the
        // rows.
        _wrapDirty = true;
        Invalidate();
    }

    /// <summary>Append log text. Complete lines wrap immediately; the growing last
    /// line is held back until its newline arrives.</summary>
    public void AppendText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;

        // Rows must be current before `MaxTop` is read, or the pinned test would use a stale row
        // count.
        EnsureWrapped();                              // bring _wrapped current first
        // Within one row of the bottom counts as pinned. If the user has scrolled further up, the
        // view stays put as rows arrive.
        bool pinned = _top >= MaxTop - 1;             // was the view at the bottom?

        var completed = new List<Line>();
        foreach (char c in text)
        {
            switch (c)
            {
                // Dropping `\r` lets CRLF and LF both end a line at `\n`; a lone `\r` simply
                // vanishes.
                case '\r': break;
                case '\n':
                    // The colour is decided once, when the line completes, and never recomputed.
                    completed.Add(Classify(_partial.ToString()));
                    _partial.Clear();
                    break;
                case '\t':
                    // Tabs become four spaces so `Wrap` and the column count treat them as
                    // ordinary characters.
                    _partial.Append("    ");
                    break;
                default:
                    _partial.Append(c);
                    break;
            }
        }
        _lines.AddRange(completed);

        // For example, 4998 lines plus 5 completed gives 5003, so the first 3 are removed.
        if (_lines.Count > MaxLines)
        {
            _lines.RemoveRange(0, _lines.Count - MaxLines);
            _wrapDirty = true;                         // _wrapped rebuilt below
        }
        // While the rows are still valid, only the new lines are wrapped and appended. Otherwise
        // the full rebuild below replaces them.
        if (!_wrapDirty)
            foreach (var line in completed)
                Wrap(line, _wrapped);
        EnsureWrapped();                               // rebuild if trimming or a resize dirtied it

        // Jumps to the new bottom and recomputes the thumb so it sits at the end of the track.
        if (pinned)                                    // stay at the bottom, like a log tail
        {
            _top = MaxTop;
            ComputeGeometry();
        }
        Invalidate();
    }

    /// <summary>
    /// Copies everything, including the unfinished line, and does nothing when the panel is empty.
    /// `Clipboard.SetText` can throw when another process holds the clipboard; any exception is
    /// swallowed.
    /// </summary>
    public void CopyAll()
    {
        try
        {
            string all = AllText;
            if (!string.IsNullOrEmpty(all)) Clipboard.SetText(all);
        }
        catch { /* clipboard busy */ }
    }

    // --- Scrolling -----------------------------------------------------------

    private int VisibleLines => Math.Max(1, _textRect.Height / Math.Max(1, _lineH));
    /// <summary>
    /// The last `_top` that still fills the view: 100 rows with 20 visible gives 80.
    /// </summary>
    private int MaxTop => Math.Max(0, _wrapped.Count - VisibleLines);
    private bool CanScroll => MaxTop > 0;

    /// <summary>
    /// Lays out the scrollbar strip at the right edge, the padded text rect, the column count and
    /// the thumb. `_textRect` is assigned before `MaxTop` is read, so the thumb uses this call's
    /// visible-row count. At scale 1 the strip is 35 px wide, with caps 40 and 44 px tall.
    /// </summary>
    private void ComputeGeometry()
    {
        int w = Math.Max(10, (int)Math.Round(35f * _scale));
        int sbL = Width - w;
        int btnTop = (int)Math.Round(40f * _scale);
        int btnBot = (int)Math.Round(44f * _scale);
        _sbUp = new Rectangle(sbL, 0, w, btnTop);
        _sbDown = new Rectangle(sbL, Height - btnBot, w, btnBot);
        // The track's bottom is clamped so a control too short for both caps gets a zero-height
        // track rather than a negative one.
        _sbTrack = Rectangle.FromLTRB(sbL, _sbUp.Bottom, sbL + w, Math.Max(_sbUp.Bottom, _sbDown.Top));
        int pad = (int)Math.Round(30f * _scale);
        int padT = (int)Math.Round(20f * _scale);
        int padRight = (int)Math.Round(16f * _scale);
        int padBottom = (int)Math.Round(14f * _scale);
        _textRect = Rectangle.FromLTRB(pad, padT, Math.Max(pad + 10, sbL - padRight),
            Math.Max(padT + 10, Height - padBottom));
        // For example, a 600 px text rect at 11.5 px per glyph gives 52 columns, with a minimum of
        // 10.
        _cols = Math.Max(10, (int)(_textRect.Width / _charW));
        int thumbW = (int)Math.Round(28f * _scale);
        // The thumb has a fixed height that does not follow the content length, but it is never
        // taller than the track.
        int thumbH = Math.Min((int)Math.Round(63f * _scale), Math.Max(8, _sbTrack.Height));
        int thumbX = sbL + (w - thumbW) / 2;
        int span = Math.Max(0, _sbTrack.Height - thumbH);
        // For example, a span of 200 with `_top` 40 and `MaxTop` 80 puts the thumb 100 px below
        // the track top.
        int thumbY = _sbTrack.Top + (MaxTop == 0 ? 0 : (int)Math.Round(span * (_top / (float)MaxTop)));
        _sbThumb = new Rectangle(thumbX, thumbY, thumbW, thumbH);
    }

    /// <summary>
    /// Geometry is recomputed first to detect a column change. Rows are rebuilt only when dirty,
    /// `_top` is clamped to the new `MaxTop`, and the geometry is computed again because the thumb
    /// depends on the row count.
    /// </summary>
    private void EnsureWrapped()
    {
        int oldCols = _cols;
        ComputeGeometry();
        if (_cols != oldCols) _wrapDirty = true;
        if (!_wrapDirty) return;
        _wrapDirty = false;
        _wrapped.Clear();
        foreach (var line in _lines) Wrap(line, _wrapped);
        _top = Math.Clamp(_top, 0, MaxTop);
        ComputeGeometry();
    }

    /// <summary>Wrap one logical line at spaces, preserving leading whitespace and
    /// giving continuations a hanging indent — the patch-notes contract.</summary>
    private void Wrap(Line line, List<Line> output)
    {
        string rest = line.Text;
        int cols = _cols;
        // A line that fits passes through unchanged, keeping its colour and leading spaces.
        if (rest.Length <= cols) { output.Add(line); return; }
        int lead = 0;
        while (lead < rest.Length && rest[lead] == ' ') lead++;
        // Continuations indent two past the line's own leading spaces, capped at a third of the
        // width. Leading spaces 2 with 80 columns gives 4.
        string hang = new(' ', Math.Min(lead + 2, cols / 3));
        bool first = true;
        // Example at 20 columns: "alpha beta gamma delta epsilon" cuts at the space at 16 into
        // "alpha beta gamma". The remaining "delta epsilon" then fits the 18 columns left after a
        // 2-space hang.
        while (rest.Length > 0)
        {
            string prefix = first ? "" : hang;
            int room = Math.Max(4, cols - prefix.Length);
            if (rest.Length <= room) { output.Add(line with { Text = prefix + rest }); break; }
            // The backward search starts at index `room`, so a space exactly there is allowed and
            // the head never exceeds `room` characters.
            int cut = rest.LastIndexOf(' ', room);
            // This also covers -1, when there is no space at all. The result is a hard split at
            // `room`.
            if (cut < room / 3) cut = room;            // one word longer than the room
            output.Add(line with { Text = prefix + rest[..cut].TrimEnd() });
            rest = rest[cut..].TrimStart(' ');         // tabs are already 4 spaces here
            first = false;
        }
    }

    /// <summary>Severity by eye, the log contract's keywords first: neutral text,
    /// gold section/bullet headings, good-green status, warm amber availability,
    /// error-red failures. Amber means available, never failed.</summary>
    private static Line Classify(string text)
    {
        // Order decides ties: failure words win over "complete", so "could not complete" is red. A
        // heading is gold only when unindented and ending in a colon. Blank lines get the plain
        // colour.
        string t = text.Trim();
        string l = t.ToLowerInvariant();
        Color c =
            t.Length == 0 ? SkinTheme.Text :
            l.Contains("failed") || l.Contains("error") || l.Contains("blocked") ||
                l.Contains("denied") || l.Contains("could not") || l.Contains("cannot") ? SkinTheme.Bad :
            l.Contains("update available") ? SkinTheme.Warn :
            l.StartsWith("up to date") || l.Contains("finished") || l.Contains("complete") ? SkinTheme.Good :
            !text.StartsWith(' ') && t.EndsWith(':') ? SkinTheme.Gold :
            SkinTheme.Text;
        return new Line(text, c);
    }

    // --- Paint & input -------------------------------------------------------

    protected override void OnResize(EventArgs e)
    {
        // Only marks the rows dirty; the re-wrap happens in the next paint.
        base.OnResize(e);
        _wrapDirty = true;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        EnsureWrapped();
        var g = e.Graphics;
        var state = g.Save();
        g.SetClip(_textRect);           // the text never writes into the scrollbar strip
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping |
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        // One extra row draws the partly visible bottom row, clipped by `_textRect`. The minimum
        // stops the index running past the last row.
        int visible = Math.Min(_wrapped.Count - _top, VisibleLines + 1);
        for (int i = 0; i < visible; i++)
        {
            var line = _wrapped[_top + i];
            // Empty rows are skipped but still take their height, because `i` advances.
            if (line.Text.Length == 0) continue;
            // Centres the glyphs in the row: a 33 px row with a 25 px font gives a 4 px offset.
            int y = _textRect.Top + i * _lineH + (_lineH - Font.Height) / 2;
            TextRenderer.DrawText(g, line.Text, Font, new Point(_textRect.Left, y), line.Color, flags);
        }
        // The clip is restored here because the scrollbar lies outside `_textRect`.
        g.Restore(state);
        var track = SkinAssets.Get("scrollbar_track");
        if (track != null && _sbTrack.Height > 0)
        {
            // The tile keeps the track image's aspect at the strip's width; a 20×60 image in a 35
            // px track tiles every 105 px.
            int tileH = Math.Max(4, (int)Math.Round(track.Height * (_sbTrack.Width / (float)track.Width)));
            Bitmap tile = SkinAssets.Scaled("scrollbar_track", _sbTrack.Width, tileH)!;
            var prior = g.Save();
            // Clipping to the track keeps the last, partial tile off the down cap.
            g.SetClip(_sbTrack);
            for (int y = _sbTrack.Top; y < _sbTrack.Bottom; y += tileH)
                Blit(g, tile, new Rectangle(_sbTrack.Left, y, _sbTrack.Width, tileH));
            g.Restore(prior);
        }
        // A pressed cap stays lit while held even after the pointer slides off it.
        Blit(g, SkinAssets.Scaled(_hot == Part.Up || _held == Part.Up ? "scrollbar_up_hover" : "scrollbar_up", _sbUp.Width, _sbUp.Height), _sbUp);
        Blit(g, SkinAssets.Scaled(_hot == Part.Down || _held == Part.Down ? "scrollbar_down_hover" : "scrollbar_down", _sbDown.Width, _sbDown.Height), _sbDown);
        // The thumb is drawn only when there is something to scroll.
        if (CanScroll)
            Blit(g, SkinAssets.Scaled(_hot == Part.Thumb || _held == Part.Thumb ? "scrollbar_thumb_hover" : "scrollbar_thumb", _sbThumb.Width, _sbThumb.Height), _sbThumb);
    }

    /// <summary>
    /// An unchanged position returns without repainting. Otherwise the thumb is repositioned before
    /// the repaint.
    /// </summary>
    private void ScrollTo(int top)
    {
        top = Math.Clamp(top, 0, MaxTop);
        if (top == _top) return;
        _top = top;
        ComputeGeometry();
        Invalidate();
    }

    private void ScrollBy(int delta) => ScrollTo(_top + delta);

    /// <summary>
    /// Caps are tested first. The thumb and track count only when scrollable, and a track click
    /// above the thumb pages up, any other pages down.
    /// </summary>
    private Part HitTest(Point p)
    {
        if (_sbUp.Contains(p)) return Part.Up;
        if (_sbDown.Contains(p)) return Part.Down;
        if (CanScroll && _sbThumb.Contains(p)) return Part.Thumb;
        if (CanScroll && _sbTrack.Contains(p))
            return p.Y < _sbThumb.Top ? Part.PageUp : Part.PageDown;
        return Part.None;
    }

    /// <summary>Cap arrows and track pages repeat while held — slow-start cadence,
    /// re-checking the cursor so a page stops when the thumb is reached.</summary>
    private void RepeatTick()
    {
        // The first tick comes after the 400 ms set on press; from here on the cadence is 50 ms.
        _repeat.Interval = 50;
        var p = PointToClient(Cursor.Position);
        switch (_held)
        {
            case Part.Up: ScrollBy(-1); break;
            case Part.Down: ScrollBy(1); break;
            // Paging stops once the thumb has reached the cursor.
            case Part.PageUp: if (p.Y < _sbThumb.Top) ScrollBy(-VisibleLines); break;
            case Part.PageDown: if (p.Y > _sbThumb.Bottom) ScrollBy(VisibleLines); break;
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus lets the keys and wheel reach this control after a click.
        Focus();
        if (e.Button != MouseButtons.Left) return;
        // Rows and thumb rects must be current before hit-testing the press.
        EnsureWrapped();
        _held = HitTest(e.Location);
        switch (_held)
        {
            case Part.Up: ScrollBy(-1); break;
            case Part.Down: ScrollBy(1); break;
            case Part.PageUp: ScrollBy(-VisibleLines); break;
            case Part.PageDown: ScrollBy(VisibleLines); break;
            // A thumb press only records the grab offset; `OnMouseMove` does the scrolling.
            case Part.Thumb: _dragOffset = e.Y - _sbThumb.Top; break;
        }
        if (_held is Part.Up or Part.Down or Part.PageUp or Part.PageDown)
        {
            _repeat.Interval = 400;
            _repeat.Start();
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_held == Part.Thumb)
        {
            // Inverse of the thumb placement: a span of 200, y of 100 and `MaxTop` of 80 gives row
            // 40. `ScrollTo` clamps drags past either end.
            int span = Math.Max(1, _sbTrack.Height - _sbThumb.Height);
            int y = e.Y - _dragOffset - _sbTrack.Top;
            ScrollTo((int)Math.Round((float)y / span * MaxTop));
            return;
        }
        var hot = HitTest(e.Location);
        if (hot != _hot)
        {
            _hot = hot;
            // Hover only changes the scrollbar art, so only the strip from the caps' left edge is
            // repainted.
            Invalidate(Rectangle.FromLTRB(_sbUp.Left, 0, Width, Height));
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _repeat.Stop();
        if (_held != Part.None) { _held = Part.None; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot != Part.None) { _hot = Part.None; Invalidate(); }
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture without a mouse-up also stops the repeat and releases the hold.
        if (!Capture) { _repeat.Stop(); _held = Part.None; }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        EnsureWrapped();
        int notch = SystemInformation.MouseWheelScrollLines;
        // One notch (`Delta` 120) scrolls the system's lines-per-notch, and a non-positive setting
        // falls back to one page. A negative delta scrolls down.
        ScrollBy(-(int)Math.Round(e.Delta / 120f * (notch > 0 ? notch : VisibleLines)));
        // Marking the event handled keeps the wheel from also reaching the parent.
        if (e is HandledMouseEventArgs h) h.Handled = true;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Without this, arrow, page, Home and End keys would be treated as navigation keys and not
        // reach `OnKeyDown`. Modifier bits are masked off first.
        return (keyData & Keys.KeyCode) switch
        {
            Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End => true,
            _ => base.IsInputKey(keyData),
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        EnsureWrapped();
        switch (e.KeyCode)
        {
            case Keys.Up: ScrollBy(-1); break;
            case Keys.Down: ScrollBy(1); break;
            case Keys.PageUp: ScrollBy(-VisibleLines); break;
            case Keys.PageDown: ScrollBy(VisibleLines); break;
            case Keys.Home: ScrollTo(0); break;
            case Keys.End: ScrollTo(MaxTop); break;
            // With nothing selectable, Ctrl+C copies the whole log.
            case Keys.C when e.Control: CopyAll(); break;
            case Keys.Left: case Keys.Right: break;   // nothing selectable to move
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the repeat timer, the context menu and the font this control created.
            _repeat.Dispose();
            ContextMenuStrip?.Dispose();
            _ownFont?.Dispose();
            _ownFont = null;
        }
        base.Dispose(disposing);
    }
}
