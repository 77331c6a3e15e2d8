using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace FenleDor.Skin;

/// <summary>
/// A label in the skin's style. The text is drawn twice: a dark offset first, then the
/// <see cref="Control.ForeColor"/> on top, so light text stays readable over the art.
/// </summary>
internal sealed class SkinLabel : SkinControl
{
    /// <summary>Upper-case the text.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Uppercase { get; set; }

    /// <summary>Horizontal alignment; <see cref="Label.TextAlign"/> is unavailable on this base class.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public StringAlignment Alignment { get; set; }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // ToUpperInvariant keeps the result independent of the user's culture.
        string text = Uppercase ? Text.ToUpperInvariant() : Text;
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = Alignment,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
        };
        var bounds = new RectangleF(0, 0, Width, Height);

        // The shadow is offset 1 px right and 2 px down. Its rectangle is still the full size, so
        // trimming matches the top text.
        using (var shadow = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
            g.DrawString(text, Font, shadow, new RectangleF(1, 2, Width, Height), format);
        using var fill = new SolidBrush(ForeColor);
        g.DrawString(text, Font, fill, bounds, format);
    }
}
