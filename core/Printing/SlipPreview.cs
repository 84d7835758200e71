using System.Text;

namespace Obremex.Core.Printing;

/// <summary>One printed line as the printer lays it out; a cut comes back as a line with IsCut.</summary>
public sealed record SlipLine(string Text, bool Bold, bool Center, int ScaleX, int ScaleY, bool IsCut);

/// <summary>
/// Reads ESC/POS bytes the way a receipt printer does, so the on-screen preview shows the slip exactly as it will
/// come out: the same line breaks, bold, centring and double size.
/// </summary>
public static class SlipPreview
{
    /// <summary>The slip's lines at <paramref name="width"/> characters; <paramref name="opensDrawer"/> tells whether
    /// the slip carries the cash drawer pulse.</summary>
    public static List<SlipLine> Read(byte[] bytes, int width, out bool opensDrawer)
    {
        var lines = new List<SlipLine>();
        var text = new StringBuilder();
        bool bold = false, center = false;
        int sx = 1, sy = 1;
        SlipLine? style = null;
        opensDrawer = false;

        byte At(int i) => i < bytes.Length ? bytes[i] : (byte)0;
        void Emit()
        {
            var s = style ?? new SlipLine("", bold, center, sx, sy, false);
            lines.Add(s with { Text = text.ToString() });
            text.Clear();
            style = null;
        }

        for (var i = 0; i < bytes.Length;)
        {
            var b = bytes[i];
            if (b == Receipts.Esc)
            {
                switch ((char)At(i + 1))
                {
                    case '@': bold = center = false; sx = sy = 1; i += 2; break;
                    case 'E': bold = (At(i + 2) & 1) == 1; i += 3; break;
                    case 'a': center = At(i + 2) is 1 or (byte)'1'; i += 3; break;
                    case '!':
                        bold = (At(i + 2) & 0x08) != 0; sy = (At(i + 2) & 0x10) != 0 ? 2 : 1; sx = (At(i + 2) & 0x20) != 0 ? 2 : 1;
                        i += 3; break;
                    case 'd':
                        if (text.Length > 0) Emit();
                        for (var n = 0; n < At(i + 2); n++) Emit();
                        i += 3; break;
                    case 'p': opensDrawer = true; i += 5; break;
                    default: i += 3; break;
                }
            }
            else if (b == Receipts.Gs)
            {
                switch ((char)At(i + 1))
                {
                    case '!': sx = ((At(i + 2) >> 4) & 7) + 1; sy = (At(i + 2) & 7) + 1; i += 3; break;
                    case 'V':
                        if (text.Length > 0) Emit();
                        lines.Add(new SlipLine("", false, false, 1, 1, true));
                        i += At(i + 2) is 65 or 66 ? 4 : 3; break;
                    default: i += 3; break;
                }
            }
            else if (b == Receipts.Lf) { Emit(); i++; }
            else
            {
                if (b >= 0x20)
                {
                    // The printer starts a new line by itself once the current one is full.
                    if (text.Length >= Math.Max(1, width / sx)) Emit();
                    style ??= new SlipLine("", bold, center, sx, sy, false);
                    text.Append(Receipts.Text.GetString([b]));
                }
                i++;
            }
        }
        if (text.Length > 0) Emit();
        return lines;
    }
}
