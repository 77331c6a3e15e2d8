/*
 * Gives access to a form's skin bitmap, which may be null.
 */
using System.Drawing;

namespace FenleDor.Skin;

/// <summary>
/// Implemented by forms that expose a skin background bitmap.
/// </summary>
internal interface ISkinSurface
{
    Bitmap? SkinBackground { get; }
}
