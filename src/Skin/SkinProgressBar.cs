using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace FenleDor.Skin;

/// <summary>
/// The progress control: the track image underneath and the fill image laid along it for the
/// completed part, with the percentage drawn as text to the right of the track.
///
/// <para/>
/// <see cref="TrackFraction"/> is the share of the control's width given to the track; the
/// percentage sits in the rest.
///
/// <para/>
/// <see cref="FillRightInset"/> is how many px of the track art's right side the fill never covers.
/// </summary>
internal sealed class SkinProgressBar : SkinControl
{
    /// <summary>
    /// The range always holds _min &lt;= _value &lt;= _max. Each setter below restores that order.
    /// </summary>
    private int _min, _value, _max = 100;

    /// <summary>The fraction of this control's width given to the track; the percentage then sits beyond it.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float TrackFraction { get; set; } = 0.84390247f;

    /// <summary>The overlay's left start, in px of the track image.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int FillLeft { get; set; } = 8;

    /// <summary>The overlay's top, in px of the track image.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int FillTop { get; set; } = 7;

    /// <summary>Px of the track image left uncovered at the overlay's right end.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int FillRightInset { get; set; } = 8;

    /// <summary>Px of the fill image's right end drawn unstretched at the fill's head.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int FillCap { get; set; } = 8;

    public SkinProgressBar(string trackName, string fillName)
    {
        TrackName = trackName;
        FillName = fillName;
    }

    public string TrackName { get; }
    public string FillName { get; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Minimum
    {
        get => _min;
        // Raising Minimum past Maximum drags Maximum up with it. Reassigning Value then re-clamps
        // the current value into the new range.
        set { _min = value; _max = Math.Max(_max, _min); Value = _value; Invalidate(); }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Maximum
    {
        get => _max;
        // A Maximum below Minimum is raised to Minimum instead of being rejected.
        set { _max = Math.Max(value, _min); Value = _value; Invalidate(); }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value
    {
        get => _value;
        set
        {
            int clamped = Math.Clamp(value, _min, _max);
            if (clamped != _value)
            {
                _value = clamped;
                Invalidate();
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // These raw images give the overlay's source pixel sizes. If either is null, only the
        // track and the percentage are drawn.
        Bitmap track = SkinAssets.Get(TrackName), fill = SkinAssets.Get(FillName);

        // The track scales to its share of the control's width; the rest holds the percentage.
        int trackWidth = (int)Math.Round(Width * TrackFraction);
        var trackArea = new Rectangle(0, 0, trackWidth, Height);
        Blit(g, SkinAssets.Scaled(TrackName, trackWidth, Height), trackArea);

        // An empty range such as 0..0 is treated as width 1, which avoids dividing by zero and
        // yields 0%.
        int range = Math.Max(1, _max - _min);
        float fraction = (_value - _min) / (float)range;

        if (track != null && fill != null && fraction > 0f)
        {
            // Overlay geometry in track-art px, converted to control px by the track image's own
            // ratio against trackArea.
            float sx = (float)trackWidth / track.Width, sy = (float)Height / track.Height;
            float left = FillLeft * sx, top = FillTop * sy;
            float fillArtHeight = fill.Height * sy;
            // floor is the overlay's full length in control px. For example, a 410 px track art
            // scaled to 346 px gives sx of about 0.844, so floor = (410 - 8 - 8) * 0.844, about
            // 332 px.
            float floor = (track.Width - FillLeft - FillRightInset) * sx;
            // The cap never exceeds the filled length, so at small fractions only a shrunken cap
            // is drawn and body is 0.
            float cap = Math.Min(FillCap * sx, floor * fraction);
            float body = floor * fraction - cap;

            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using var attributes = new ImageAttributes();
            // TileFlipXY stops bilinear sampling from pulling in transparent edge pixels at the
            // ends of the stretched slices.
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            int capSource = fill.Width - FillCap;

            if (body > 0.5f)
            {
                // The body is widened by half a pixel so it overlaps the cap and no seam shows
                // after rounding.
                g.DrawImage(fill,
                    Rectangle.Round(new RectangleF(left, top, body + 0.5f, fillArtHeight)),
                    0, 0, capSource, fill.Height, GraphicsUnit.Pixel, attributes);
            }
            g.DrawImage(fill,
                Rectangle.Round(new RectangleF(left + body, top, cap, fillArtHeight)),
                capSource, 0, FillCap, fill.Height, GraphicsUnit.Pixel, attributes);
        }

        var textArea = new Rectangle(trackWidth, 0, Width - trackWidth, Height);
        // The percentage is rounded, so it can read 100% slightly before the fill reaches the end.
        int percent = (int)Math.Round(fraction * 100);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        using var brush = new SolidBrush(ForeColor);
        g.DrawString(percent + "%", Font, brush, textArea, format);
    }
}
