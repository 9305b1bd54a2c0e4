using System.Text.RegularExpressions;
namespace Telronex.Core.Chat;

/// <summary>
/// Espera do "gerar imagem": o servidor gera a imagem na resposta
/// seguinte à confirmação, então a espera segue até ela chegar. O
/// desenho do spinner — mesma curva cúbica (0.12,0.3)-(0.65,1) do
/// stroke-dashoffset do site e 5 paradas de cor, linear no ângulo, com a origem
/// no topo.
/// </summary>
public sealed partial class ImageWait
{
    public void Choices(IEnumerable<string>? list)
        => _asked = list?.Any(x => Yes.Contains(x.Trim().ToLowerInvariant())) == true;

    /// <summary>
    /// "Sim, criar" confirma; se a oferta saiu na mensagem anterior, uma resposta
    /// curta que não comece por "não" também confirma.
    /// </summary>
    public bool Wait(string text)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        // The short-reply rule applies only to the message right after the offer, because _asked
        // is cleared on every call.
        var yes = Yes.Contains(t) || (_asked && t.Length > 0 && t.Length < 60 && !No().IsMatch(t));
        _asked = false;
        return yes;
    }

    /// <summary>
    /// Progresso no relógio de parede, de 0 a 95% ao longo de <see cref="Fill"/>;
    /// o sucesso só ao receber o anexo.
    /// </summary>
    public static readonly TimeSpan Fill = TimeSpan.FromSeconds(50);
    public const double Max = 0.95;

    private bool _asked;
    public static readonly string[] Yes = ["sim, criar", "yes, create it", "sí, crearla", "si, crearla"];
    public static double Progress(TimeSpan elapsed)
    {
        // Past Fill the ratio is clamped to 1, so progress holds at 95% until the attachment
        // arrives.
        var linear = Math.Clamp(elapsed.TotalMilliseconds / Fill.TotalMilliseconds, 0, 1);
        double lo = 0, hi = 1, t = linear;
        // x(t) rises monotonically because both x controls lie in [0,1]. Forty halvings bring t to
        // within about 1e-12.
        for (var i = 0; i < 40; i++) // inverte x(t) da cúbica por bisseção
        {
            t = (lo + hi) / 2;
            if (Bezier(t, 0.12, 0.3) < linear) lo = t; else hi = t;
        }
        return Max * Bezier(t, 0.65, 1);
    }

    private static double Bezier(double t, double p1, double p2)
    {
        var u = 1 - t;
        return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
    }

    // [pos, r, g, b] — #5B57E0 · #22D3EE · #A855F7 · #10B981 · #5B57E0
    private static readonly (double P, int R, int G, int B)[] Stops =
        [(0, 91, 87, 224), (.25, 34, 211, 238), (.5, 168, 85, 247), (.75, 16, 185, 129), (1, 91, 87, 224)];

    public static byte[] Blob(int n)
    {
        var ch = new double[3][];
        for (var i = 0; i < 3; i++) ch[i] = new double[n * n];
        var c = (n - 1) / 2.0;
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                // Angle 0 is straight up and grows clockwise. Negative results are shifted into
                // [0,1).
                var a = Math.Atan2(x - c, c - y) / (2 * Math.PI);
                if (a < 0) a += 1;
                var s = 1; // localiza a parada
                while (s < Stops.Length - 1 && Stops[s].P < a) s++;
                var (p0, r0, g0, b0) = Stops[s - 1];
                var (p1, r1, g1, b1) = Stops[s];
                var t = (a - p0) / (p1 - p0);
                var i = y * n + x;
                ch[0][i] = r0 + (r1 - r0) * t;
                ch[1][i] = g0 + (g1 - g0) * t;
                ch[2][i] = b0 + (b1 - b0) * t;
            }
        // borrão ≈ 30/260 do diâmetro, em três
        // passadas de caixa por eixo
        var r = Math.Max(1, (int)Math.Round(n * 30.0 / 260));
        foreach (var c2 in ch)
            for (var k = 0; k < 3; k++)
            {
                // Three box passes per axis approximate a Gaussian blur.
                BoxBlur(c2, n, r, true); BoxBlur(c2, n, r, false);
            }
        // Saturação 1,25: luma + 1,25 · delta; saída em BGRA.
        var out_ = new byte[n * n * 4];
        for (var i = 0; i < n * n; i++)
        {
            var (rr, gg, bb) = (ch[0][i], ch[1][i], ch[2][i]);
            var l = 0.2126 * rr + 0.7152 * gg + 0.0722 * bb;
            // Bytes are written blue first, to match BGRA. Boosted values past 0–255 are clamped.
            out_[i * 4] = Byte(l + (bb - l) * 1.25);
            out_[i * 4 + 1] = Byte(l + (gg - l) * 1.25);
            out_[i * 4 + 2] = Byte(l + (rr - l) * 1.25);
            out_[i * 4 + 3] = 255;
        }
        return out_;
    }

    private static byte Byte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);

    private static void BoxBlur(double[] ch, int n, int r, bool rows)
    {
        var tmp = new double[n];
        for (var a = 0; a < n; a++)
        {
            for (var i = 0; i < n; i++) tmp[i] = ch[rows ? a * n + i : i * n + a];
            double sum = 0;
            // Out-of-range indices repeat the edge pixel. The first window covers -r..r around
            // index 0.
            for (var off = -r; off <= r; off++) sum += tmp[Math.Clamp(off, 0, n - 1)];
            for (var i = 0; i < n; i++)
            {
                ch[rows ? a * n + i : i * n + a] = sum / (2 * r + 1);
                // Slide the window from i to i+1: add i+r+1 and drop i-r, using the same edge
                // clamping.
                sum += tmp[Math.Min(i + r + 1, n - 1)] - tmp[Math.Max(i - r, 0)];
            }
        }
    }

    /// <summary>
    /// The \b keeps words such as "nota" or "nope" from counting as a refusal.
    /// </summary>
    [GeneratedRegex(@"^(n[aã]o|no)\b")]
    private static partial Regex No();
}
