/*
 * QR codes for the payment URL. The Net.Codecrete package encodes the text's UTF-8 bytes in byte
 * mode at error-correction level M, without boosting the level, in the smallest version that fits.
 * The mask is then chosen here by the standard penalty rules, the finder-like pattern counted
 * inside the symbol only: the package's data modules are unmasked, each of the eight masks is
 * applied with its format information, and the lowest penalty wins (the lower mask on a tie).
 */
using System.Text;
using Net.Codecrete.QrCodeGenerator;

namespace PowerLogViewer.Licensing;

internal static class QrEncoder
{
    /// <summary>The symbol as [row, column], dark = true, without a quiet zone.</summary>
    public static bool[,] Encode(string text)
    {
        var segment = DataSegment.MakeSegment(DataSegmentMode.Binary, new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)));
        var qr = QrCode.EncodeSegments([segment], QrCode.Ecc.Medium, QrCode.MinVersion, QrCode.MaxVersion, false);
        var n = qr.Size;
        var function = FunctionModules(qr.Version, n);
        bool[,]? best = null;
        var bestPenalty = int.MaxValue;
        for (var mask = 0; mask < 8; mask++)
        {
            var grid = new bool[n, n];
            for (var r = 0; r < n; r++)
            {
                for (var c = 0; c < n; c++)
                {
                    grid[r, c] = qr.GetModule(c, r) ^ (!function[r, c] && MaskBit(qr.Mask, r, c) != MaskBit(mask, r, c));
                }
            }

            DrawFormatBits(grid, mask);
            var penalty = Penalty(grid);
            if (penalty < bestPenalty)
            {
                best = grid;
                bestPenalty = penalty;
            }
        }

        return best!;
    }

    private static bool MaskBit(int mask, int r, int c) => mask switch
    {
        0 => (r + c) % 2 == 0,
        1 => r % 2 == 0,
        2 => c % 3 == 0,
        3 => (r + c) % 3 == 0,
        4 => (r / 2 + c / 3) % 2 == 0,
        5 => r * c % 2 + r * c % 3 == 0,
        6 => (r * c % 2 + r * c % 3) % 2 == 0,
        _ => ((r + c) % 2 + r * c % 3) % 2 == 0,
    };

    /// <summary>Finders with separators and format areas, timing, version blocks and alignment patterns.</summary>
    private static bool[,] FunctionModules(int version, int n)
    {
        var f = new bool[n, n];
        void Box(int r0, int c0, int height, int width)
        {
            for (var r = r0; r < r0 + height; r++)
            {
                for (var c = c0; c < c0 + width; c++)
                {
                    f[r, c] = true;
                }
            }
        }

        Box(0, 0, 9, 9);
        Box(0, n - 8, 9, 8);
        Box(n - 8, 0, 8, 9);
        Box(6, 0, 1, n);
        Box(0, 6, n, 1);
        if (version >= 7)
        {
            Box(0, n - 11, 6, 3);
            Box(n - 11, 0, 3, 6);
        }

        if (version == 1)
        {
            return f;
        }

        var count = version / 7 + 2;
        var step = version == 32 ? 26 : (version * 4 + count * 2 + 1) / (count * 2 - 2) * 2;
        var centres = new List<int> { 6 };
        for (var i = count - 2; i >= 0; i--)
        {
            centres.Add(n - 7 - i * step);
        }

        foreach (var r in centres)
        {
            foreach (var c in centres)
            {
                // The three corners taken by finder patterns carry no alignment pattern.
                if (!(r == 6 && (c == 6 || c == n - 7)) && !(r == n - 7 && c == 6))
                {
                    Box(r - 2, c - 2, 5, 5);
                }
            }
        }

        return f;
    }

    /// <summary>Level M (00) and the mask, BCH-protected and XORed with 0x5412, in both copies.</summary>
    private static void DrawFormatBits(bool[,] g, int mask)
    {
        var n = g.GetLength(0);
        var rem = mask;
        for (var i = 0; i < 10; i++)
        {
            rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        }

        var bits = ((mask << 10) | rem) ^ 0x5412;
        bool Bit(int i) => ((bits >> i) & 1) != 0;
        for (var i = 0; i <= 5; i++)
        {
            g[i, 8] = Bit(i);
        }

        g[7, 8] = Bit(6);
        g[8, 8] = Bit(7);
        g[8, 7] = Bit(8);
        for (var i = 9; i < 15; i++)
        {
            g[8, 14 - i] = Bit(i);
        }

        for (var i = 0; i < 8; i++)
        {
            g[8, n - 1 - i] = Bit(i);
        }

        for (var i = 8; i < 15; i++)
        {
            g[n - 15 + i, 8] = Bit(i);
        }

        g[n - 8, 8] = true;
    }

    /// <summary>
    /// Runs of five or more (3 + excess), 2×2 blocks (3 each), 1:1:3:1:1 with four light modules on
    /// a side that lies inside the symbol (40 each), and 10 per 5 % the dark share strays from half.
    /// </summary>
    private static int Penalty(bool[,] g)
    {
        var n = g.GetLength(0);
        var penalty = 0;
        var dark = 0;
        bool[] finder = [true, false, true, true, true, false, true];
        for (var vertical = 0; vertical < 2; vertical++)
        {
            for (var a = 0; a < n; a++)
            {
                bool At(int b) => vertical == 0 ? g[a, b] : g[b, a];
                bool Light(int from)
                {
                    if (from < 0 || from + 4 > n)
                    {
                        return false;
                    }

                    for (var i = from; i < from + 4; i++)
                    {
                        if (At(i))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                var run = 1;
                for (var b = 1; b <= n; b++)
                {
                    if (b < n && At(b) == At(b - 1))
                    {
                        run++;
                        continue;
                    }

                    if (run >= 5)
                    {
                        penalty += run - 2;
                    }

                    run = 1;
                }

                for (var b = 0; b + 7 <= n; b++)
                {
                    var k = 0;
                    while (k < 7 && At(b + k) == finder[k])
                    {
                        k++;
                    }

                    if (k == 7)
                    {
                        penalty += (Light(b - 4) ? 40 : 0) + (Light(b + 7) ? 40 : 0);
                    }
                }
            }
        }

        for (var r = 0; r < n; r++)
        {
            for (var c = 0; c < n; c++)
            {
                if (g[r, c])
                {
                    dark++;
                }

                if (r + 1 < n && c + 1 < n && g[r, c] == g[r, c + 1] && g[r, c] == g[r + 1, c] && g[r, c] == g[r + 1, c + 1])
                {
                    penalty += 3;
                }
            }
        }

        return penalty + Math.Abs(dark * 20 - n * n * 10) / (n * n) * 10;
    }
}

internal static class QrRenderer
{
    /// <summary>A size × size white bitmap with the symbol centred in whole-pixel modules and a quiet zone.</summary>
    public static Image Render(string text, int size)
    {
        var modules = QrEncoder.Encode(text);
        var n = modules.GetLength(0);
        // Four light modules of quiet zone on each side where the size allows, one pixel a module at least.
        var scale = Math.Max(1, size / (n + 8));
        var offset = (size - n * scale) / 2;
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        for (var r = 0; r < n; r++)
        {
            for (var c = 0; c < n; c++)
            {
                if (modules[r, c])
                {
                    g.FillRectangle(Brushes.Black, offset + c * scale, offset + r * scale, scale, scale);
                }
            }
        }

        return bitmap;
    }
}
