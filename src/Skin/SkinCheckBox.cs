using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenleDor.Skin;

/// <summary>
/// The launcher's tick box, drawing the skin's checkbox_checked/_unchecked art rather than the
/// Win32 glyph, with a _hover variant of each while the pointer is over an enabled box.
/// </summary>
internal sealed class SkinCheckBox : SkinControl
{
    /// <summary>
    /// The art's width-to-height ratio is about 44:43. The box takes the full control height and
    /// this width, and the rest of the control is the space beside it.
    /// </summary>
    private const float BoxAspect = 1.0232558f;

    private bool _checked, _hover;

    /// <summary>Raised when <see cref="Checked"/> changes, whether by click or keyboard.</summary>
    public event EventHandler? CheckedChanged;

    public SkinCheckBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the same value raises no event, so a handler that sets Checked does not
            // recurse.
            if (_checked == value)
                return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        // The state flips before base.OnClick, so Click handlers already see the new value.
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Only Space toggles the box. Enter is left for the form's default button.
        if (e.KeyCode == Keys.Space)
            Checked = !Checked;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e)
    { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        int boxSide = Height;
        int boxWidth = (int)Math.Round(boxSide * BoxAspect);
        string baseName = _checked ? "checkbox_checked" : "checkbox_unchecked";
        // The hover art is skipped while disabled, although _hover still follows the pointer.
        string image = baseName + (_hover && Enabled ? "_hover" : "");
        Blit(e.Graphics, SkinAssets.Scaled(image, boxWidth, boxSide), new Rectangle(0, 0, boxWidth, boxSide));

        // The focus marker is drawn beside the box, not over it.
        if (Focused && ShowFocusCues)
        {
            using var pen = new Pen(Color.FromArgb(110, SkinTheme.GoldBright)) { DashStyle = DashStyle.Dot };
            // The focus rectangle spans from 2 px past the box to 2 px before the right edge.
            e.Graphics.DrawRectangle(pen, boxWidth + 2, 1, Width - boxWidth - 4, Height - 3);
        }
    }
}
