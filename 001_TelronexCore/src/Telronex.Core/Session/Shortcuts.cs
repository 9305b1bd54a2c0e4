namespace Telronex.Core.Session;

/// <summary>
/// Os atalhos globais da janela grande e do Quick Bar.
/// </summary>
/// <remarks>
/// O <c>Ctrl+Shift+Space</c> é o padrão da janela grande; o Quick Bar usa
/// <c>Alt+Space</c> por padrão.
/// </remarks>
public static class Shortcuts
{
    public const string WindowDefault = "Ctrl+Shift+Space";
    public const string QuickBarDefault = "Alt+Space";

    /// <summary>Alternativa para o Quick Bar.</summary>
    public const string QuickBarAlt = "Alt+Shift+O";

    /// <summary>
    /// O atalho da janela GRANDE a registrar — ou null se nenhum entra.
    /// O Quick Bar ganha um empate: o mais provável é que a pessoa tenha mudado o
    /// padrão por causa de um, e amarrar os dois no mesmo atalho não abriria os dois.
    /// </summary>
    public static string? WindowEffective(string? window, string quickBar) =>
        string.IsNullOrEmpty(window) || Same(window, quickBar) || Same(window, QuickBarAlt)
            ? null : window;

    /// <summary>
    /// Includes the window default, so choosing it here makes WindowEffective drop the window
    /// shortcut.
    /// </summary>
    public static readonly string[] QuickBarChoices =
        [QuickBarDefault, "Ctrl+Space", "Ctrl+Shift+Space", "Ctrl+Alt+Space", QuickBarAlt];

    /// <summary>
    /// The empty entry means no window shortcut; WindowEffective returns null for it.
    /// </summary>
    public static readonly string[] WindowChoices =
        [WindowDefault, QuickBarDefault, "Ctrl+Alt+Space", ""];

    /// <summary><paramref name="a"/> e <paramref name="b"/> são o mesmo atalho? Ignora a ordem dos modificadores.</summary>
    public static bool Same(string? a, string? b)
    {
        // Parsing first makes order and case irrelevant; "shift+ctrl+space" equals
        // "Ctrl+Shift+Space".
        var (sa, sb) = (Parse(a), Parse(b));
        // Unparseable input is never equal, not even to itself.
        return sa is not null && sb is not null && sa.Value == sb.Value;
    }

    /// <summary>O atalho como é exibido, com <paramref name="space"/> no lugar de "Space".</summary>
    public static string Label(string text, string space) =>
        MacSymbols ? Mac(text, space) : text.Replace("Space", space);

    /// <summary>
    /// A barra de menu do Mac desenha os modificadores como glifos — "Option+Espaço"
    /// sai "⌥ ␣", que é o jeito de um Mac.
    /// </summary>
    public static bool MacSymbols { get; set; }

    /// <summary>
    /// Glifos na ORDEM DO macOS: controle, Opção, shift, comando. A tecla Space
    /// vai por último, separada por um espaço — ⌥ ␣, não ⌥␣ colado.
    /// </summary>
    private static string Mac(string text, string space)
    {
        // Text that doesn't parse falls back to plain replacement.
        if (Parse(text) is not Shortcut s) return text.Replace("Space", space);
        var mods = (s.Ctrl ? "⌃" : "") + (s.Alt ? "⌥" : "") + (s.Shift ? "⇧" : "")
                 + (s.Win ? "⌘" : "");
        // "Alt+Shift+O" gives "⌥⇧O"; "Alt+Space" gives "⌥ " plus space.
        return s.Key == "Space" ? mods + " " + space : mods + s.Key;
    }

    /// <summary>
    /// Um atalho só: modificadores conhecidos mais uma tecla, com Ctrl, Alt ou Win.
    /// Nada de dois nomes de tecla — um registro falha em silêncio e ninguém
    /// sabe por quê.
    /// </summary>
    public static Shortcut? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        bool ctrl = false, alt = false, shift = false, win = false;
        string? key = null;
        foreach (var raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (raw.ToLowerInvariant())
            {
                // A repeated modifier only sets the flag again, so "Ctrl+Ctrl+A" still parses.
                case "ctrl" or "control" or "commandorcontrol" or "cmdorctrl": ctrl = true; break;
                case "alt" or "option": alt = true; break;
                case "shift": shift = true; break;
                case "win" or "meta" or "super": win = true; break;
                default:
                    if (key is not null) return null; // dois nomes de tecla
                    // Keys become "Space", "F1" or "O" whatever the input case, which Same relies
                    // on.
                    key = raw.Length == 1 ? raw.ToUpperInvariant()
                        : char.ToUpperInvariant(raw[0]) + raw[1..].ToLowerInvariant();
                    break;
            }
        }
        // Shift alone is not enough: "Shift+A" returns null.
        return key is not null && (ctrl || alt || win) ? new(ctrl, alt, shift, win, key) : null;
    }
}

/// <summary>Um atalho: modificadores e a tecla.</summary>
public readonly record struct Shortcut(bool Ctrl, bool Alt, bool Shift, bool Win, string Key);
