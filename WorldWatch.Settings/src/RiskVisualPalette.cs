/*
 * Maps a risk level to the color, fill alpha, outline alpha and outline width used to paint it.
 * Levels 4, 3 and 2 each get their own values, with level 4 the most opaque and widest. Any other
 * level gets a transparent color and zero alphas.
 */
using System.Drawing;

namespace WorldWatch.Settings;

public static class RiskVisualPalette
{
    public static Color GetLevelColor(int riskLevel)
    {
        return riskLevel switch
        {
            4 => Color.FromArgb(232, 54, 43),
            3 => Color.FromArgb(255, 145, 36),
            2 => Color.FromArgb(250, 220, 74),
            _ => Color.Transparent
        };
    }

    public static int GetPaintFillAlpha(int riskLevel)
    {
        return riskLevel switch
        {
            4 => 0x98,
            3 => 0x70,
            2 => 0x4E,
            _ => 0
        };
    }

    public static int GetPaintOutlineAlpha(int riskLevel)
    {
        return riskLevel switch
        {
            4 => 0xE4,
            3 => 0xCE,
            2 => 0xB0,
            _ => 0
        };
    }

    /// <summary>
    /// Unlike the other lookups, levels outside 2 to 4 get a nonzero width, the same 1.4 as level
    /// 2.
    /// </summary>
    public static float GetPaintOutlineWidth(int riskLevel)
    {
        return riskLevel switch
        {
            4 => 2.2f,
            3 => 1.8f,
            2 => 1.4f,
            _ => 1.4f
        };
    }
}
