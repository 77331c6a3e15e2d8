using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace FenleDor.Skin;

/// <summary>
/// The launcher's button, drawn as one bitmap rather than <see cref="ButtonRenderer"/>.
///
/// Two modes. <see cref="ThreeSlice"/> stretches the middle of the art while keeping both ends
/// (<see cref="CapWidth"/> px each). Otherwise the whole bitmap is scaled to the control.
/// <see cref="Highlight"/> switches to the <see cref="HighlightSkinName"/> art.
/// </summary>
internal sealed class SkinButton : SkinControl
{
    /// <summary>
    /// _hover tracks whether the pointer is inside the client area, and _pressed tracks whether a
    /// left press began here; the pressed art shows only while both are true.
    /// </summary>
    private bool _hover, _pressed, _highlight;

    /// <summary>The image base name; the _disabled/_hover/_pressed states are derived from it.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string SkinName { get; set; } = "btn_blank";

    /// <summary>The highlighted variant's base name, or null to keep <see cref="SkinName"/>.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? HighlightSkinName { get; set; }

    /// <summary>When true, stretch the middle rather than scaling the whole image; see <see cref="CapWidth"/>.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ThreeSlice { get; set; }

    /// <summary>Px of the source image kept at each end while stretching.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int CapWidth { get; set; } = 90;

    /// <summary>Draw the button's label, since these bitmaps have no text of their own.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool DrawText { get; set; }

    /// <summary>Show <see cref="HighlightSkinName"/> instead of <see cref="SkinName"/>.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Highlight
    {
        get => _highlight;
        set
        {
            // The check skips repainting when the value is unchanged.
            if (_highlight != value)
            {
                _highlight = value;
                Invalidate();
            }
        }
    }

    public SkinButton()
    {
        // AllPaintingInWmPaint keeps the background in the buffered paint, so there is no separate
        // erase before OnPaint blits the bitmap over the whole client area.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    /// <summary>
    /// This does nothing while the button is disabled or hidden, so keyboard clicks follow the same
    /// rule as mouse clicks.
    /// </summary>
    public void PerformClick()
    {
        if (Enabled && Visible)
            OnClick(EventArgs.Empty);
    }

    protected override void OnMouseEnter(EventArgs e)
    { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    /// <summary>
    /// Leaving also clears _pressed, so coming back in after a drag does not show the pressed art
    /// again.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Leaving the button mid-press shows it released, like ButtonState.Pushed cancelling.
        bool within = ClientRectangle.Contains(e.Location);
        // _pressed stays set while the pointer is outside. Moving back in restores the pressed
        // look, because the painted state needs both flags.
        if (within != _hover) { _hover = within; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_pressed) { _pressed = false; Invalidate(); }
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture mid-press, for example to another window, would otherwise leave _pressed
        // set with no mouse-up to clear it.
        if (_pressed && !Capture) { _pressed = false; Invalidate(); }
    }

    protected override void OnClick(EventArgs e)
    {
        // A dialog opened from the click grabs capture itself, so resolve that state first.
        _pressed = false;
        Invalidate();
        // Update forces the released art onto the screen now, before a handler starts a modal loop
        // that could delay the repaint.
        Update();
        base.OnClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // The click fires on key-up rather than key-down, so a held key fires only once.
        if (e.KeyCode is Keys.Enter or Keys.Space)
            PerformClick();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Disabling can happen mid-press or under the pointer. Both flags are cleared here so a
        // re-enabled button starts from the normal art.
        _pressed = false;
        if (!Enabled)
            _hover = false;
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e)
    { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        string baseName = _highlight && HighlightSkinName != null
            ? HighlightSkinName
            : SkinName;
        // The image name is the base plus a suffix. For example, "btn_blank" gives
        // "btn_blank_disabled", "btn_blank_pressed", "btn_blank_hover" or plain "btn_blank".
        // Disabled always wins over the other states.
        string state = !Enabled ? "_disabled" : _pressed && _hover ? "_pressed" : _hover ? "_hover" : "";

        Bitmap image = ThreeSlice
            ? SkinAssets.ThreeSlice(baseName + state, Width, Height, CapWidth)
            : SkinAssets.Scaled(baseName + state, Width, Height);
        Blit(g, image, ClientRectangle);

        if (DrawText && !string.IsNullOrEmpty(Text))
        {
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // A hair right and down when pressed, like the Win32 pushed state.
            int inset = _pressed && _hover ? 1 : 0;
            // The text box is lifted by 3% of the height. On a 40 px button that is 1.2 px up,
            // before the 1 px pressed inset.
            var bounds = new RectangleF(inset, inset - Height * 0.03f, Width, Height);
            using var format = new StringFormat(StringFormatFlags.NoWrap)
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
            };
            Color color = !Enabled ? SkinTheme.TextDim
                : _highlight ? _hover ? Color.White : Color.FromArgb(255, 232, 214)
                : _hover ? SkinTheme.GoldBright : SkinTheme.Gold;
            // The label is drawn upper-case over a dark drop shadow.
            string label = Text.ToUpperInvariant();
            // The shadow sits 1 px right and 2 px down, under the coloured text.
            using (var shadow = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                g.DrawString(label, Font, shadow, new RectangleF(bounds.X + 1, bounds.Y + 2, bounds.Width, bounds.Height), format);
            using var brush = new SolidBrush(color);
            g.DrawString(label, Font, brush, bounds, format);
        }

        if (Focused && ShowFocusCues)
        {
            using var pen = new Pen(Color.FromArgb(110, SkinTheme.GoldBright))
            {
                DashStyle = DashStyle.Dot,
            };
            // The focus rectangle is inset by 18% of the height on the sides and 20% top and
            // bottom. On a 40 px button that is 7 px and 8 px.
            Rectangle cue = Rectangle.Inflate(ClientRectangle, -(int)(Height * 0.18f), -(int)(Height * 0.20f));
            g.DrawRectangle(pen, cue);
        }
    }
}
