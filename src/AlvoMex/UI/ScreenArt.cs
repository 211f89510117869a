using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlvoMex.UI;

/// <summary>
/// The lit screen of a drawn phone (a gradient with the Android version and model on it) and the
/// colour pairs phones are tinted with.
/// </summary>
public static class ScreenArt
{
    /// <summary>Top/bottom screen colours; [0] is the brand pair (cyan → purple).</summary>
    public static readonly IReadOnlyList<(Color Top, Color Bottom)> Palettes = new[]
    {
        (Rgb(0x00E5FF), Rgb(0x8B5CF6)),   // brand: cyan → purple
        (Rgb(0x22E39A), Rgb(0x0EA5E9)),   // mint → blue
        (Rgb(0xFF4D6D), Rgb(0x7C3AED)),   // coral → violet
        (Rgb(0xFFB020), Rgb(0xE11D48)),   // amber → rose
        (Rgb(0x38BDF8), Rgb(0x4338CA)),   // sky → indigo
        (Rgb(0xF472B6), Rgb(0x6D28D9)),   // pink → purple
        (Rgb(0x2DD4BF), Rgb(0x1D4ED8)),   // teal → royal blue
        (Rgb(0xA3E635), Rgb(0x047857)),   // lime → emerald
    };

    /// <summary>The pair for a phone id; the same id always gets the same pair, on every run.</summary>
    public static (Color Top, Color Bottom) PaletteFor(string id)
    {
        // FNV-1a: string.GetHashCode is randomised per process, which would recolour phones on every start
        uint h = 2166136261;
        foreach (char c in id ?? "") { h ^= c; h *= 16777619; }
        return Palettes[(int)(h % (uint)Palettes.Count)];
    }

    /// <summary>A frozen width × round(width·aspect) bitmap (aspect = height / width) of the phone's
    /// screen: a gradient from a to b with the title and subtitle centred on it.</summary>
    public static ImageSource Render(double aspect, string title, string subtitle, Color a, Color b, int width)
    {
        width = Math.Max(16, width);
        int height = Math.Max(16, (int)Math.Round(width * aspect));
        double u = width / 360.0;   // type sizes are designed at 360 px wide

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(a, b, new Point(0, 0), new Point(0.35, 1)), null, new Rect(0, 0, width, height));
            // title and subtitle centred a little above the middle, like a lock screen
            double textWidth = width * 0.84, x = (width - textWidth) / 2, gap = 8 * u;
            var big = Text(title, 40 * u, FontWeights.Bold, White(255), textWidth);
            var small = Text(subtitle, 17 * u, FontWeights.Normal, White(190), textWidth);
            double y = height * 0.42 - (big.Height + gap + small.Height) / 2;
            dc.DrawText(big, new Point(x, y));
            dc.DrawText(small, new Point(x, y + big.Height + gap));
        }

        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    // Segoe UI centred in centreWidth, at most two lines, trimmed with an ellipsis. The bitmap is 96 dpi,
    // so one pixel per DIP.
    static FormattedText Text(string text, double size, FontWeight weight, Color colour, double centreWidth) =>
        new(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, new SolidColorBrush(colour), 1.0)
        {
            MaxTextWidth = centreWidth, MaxLineCount = 2,
            TextAlignment = TextAlignment.Center, Trimming = TextTrimming.CharacterEllipsis,
        };

    static Color White(byte alpha) => Color.FromArgb(alpha, 255, 255, 255);

    static Color Rgb(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
