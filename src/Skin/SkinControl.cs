namespace FenleDor.Skin;

/// <summary>
/// A control that paints its parent's skin background under itself, so the real
/// controls float over the skinned panel art instead of sitting in gray boxes.
/// </summary>
internal abstract class SkinControl : Control
{
    protected SkinControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = SkinTheme.Panel;
        ForeColor = SkinTheme.Text;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (Parent is ISkinSurface surface && surface.SkinBackground is { } background)
        {
            // The clip rect is offset by this control's position to pick the matching part of the
            // parent's background.
            var src = new Rectangle(Left + e.ClipRectangle.X, Top + e.ClipRectangle.Y,
                e.ClipRectangle.Width, e.ClipRectangle.Height);
            // Drawn one to one in pixels, so the background must be sized to the parent's client
            // area.
            e.Graphics.DrawImage(background, e.ClipRectangle, src, GraphicsUnit.Pixel);
        }
        else
        {
            e.Graphics.Clear(BackColor);
        }
    }

    protected static void Blit(Graphics g, Image? img, Rectangle dest)
    {
        // A null image is skipped, so missing skin parts draw nothing instead of throwing.
        if (img != null) g.DrawImage(img, dest, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
    }
}
