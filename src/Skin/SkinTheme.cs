using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace FenleDor.Skin;

/// <summary>
/// The skin's colours and its two font families, a serif and a monospace face, each the first
/// installed of a list of candidates, falling back to the generic family.
/// </summary>
internal static class SkinTheme
{
    public static readonly Color Text = Color.FromArgb(216, 205, 182);
    public static readonly Color TextDim = Color.FromArgb(138, 130, 114);
    public static readonly Color Gold = Color.FromArgb(226, 190, 116);
    public static readonly Color GoldBright = Color.FromArgb(244, 214, 148);
    public static readonly Color GoldDim = Color.FromArgb(120, 96, 52);
    public static readonly Color Good = Color.FromArgb(134, 202, 112);
    public static readonly Color Warn = Color.FromArgb(236, 178, 76);
    public static readonly Color Bad = Color.FromArgb(234, 98, 82);
    public static readonly Color BadBright = Color.FromArgb(255, 130, 112);

    /// <summary>The dark plate that edits and list boxes sit against.</summary>
    public static readonly Color Panel = Color.FromArgb(9, 13, 19);
    public static readonly Color Field = Color.FromArgb(7, 10, 15);

    private static string? _serif, _mono;

    /// <summary>First of the installed serif faces in the candidate list.</summary>
    public static string SerifFamily => _serif ??= FirstInstalled(FontFamily.GenericSerif.Name,
        "Palatino Linotype", "Book Antiqua", "Constantia", "Georgia", "Cambria", "Times New Roman");

    /// <summary>First of the installed monospace faces in the candidate list.</summary>
    public static string MonoFamily => _mono ??= FirstInstalled(FontFamily.GenericMonospace.Name,
        "Consolas", "Cascadia Mono", "Lucida Console", "Courier New");

    /// <summary>A serif pixel-size font in the skin's voice.</summary>
    public static Font Serif(float pixels, FontStyle style = FontStyle.Regular) =>
        new(SerifFamily, Math.Max(7f, pixels), style, GraphicsUnit.Pixel);

    public static Font Mono(float pixels) => new(MonoFamily, Math.Max(7f, pixels), FontStyle.Regular, GraphicsUnit.Pixel);

    private static string FirstInstalled(string fallback, params string[] names)
    {
        try
        {
            using var collection = new InstalledFontCollection();
            // Family names are compared ignoring case, so differences in capitalisation still
            // match.
            var installed = new HashSet<string>(collection.Families.Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);
            // Candidates are tried in order, and the first one installed wins.
            foreach (string name in names)
                if (installed.Contains(name))
                    return name;
        }
        catch
        {
            // Enumeration can fail in an unusual session; the generic family still resolves.
        }
        // This is reached when no candidate is installed or enumeration failed.
        return fallback;
    }
}
