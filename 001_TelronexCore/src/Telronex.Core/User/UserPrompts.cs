/*
 * Finds the first line that pairs a creation verb with an image-type noun, returning it unchanged,
 * and splits text into lowercase ASCII letter-and-digit tokens.
 */
using System.Text.RegularExpressions;

namespace Telronex.Core.User;

public static partial class UserPrompts
{
    public static readonly Regex ImageWords = ImageWordsRegex();

    public static string? ExtractPrompt(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Normalizing CRLF first keeps a trailing carriage return out of the returned line.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Matching uses a lowercased copy, but the original line is returned; the verb must
            // come before the noun, so "Create an image" matches and "image create" does not.
            if (ImageWords.IsMatch(line.ToLowerInvariant())) return line;
        }
        return null;
    }

    public static List<string> WordTokens(string text)
    {
        var list = new List<string>();
        // Accented letters break tokens: "faça" yields "fa" and "a".
        foreach (Match m in WordRegex().Matches(text.ToLowerInvariant()))
        {
            list.Add(m.Value);
        }
        return list;
    }

    [GeneratedRegex(@"\b(cria|criar|crie|gera|gerar|gere|faz|faca|fazer|generate|create|make|draw|desenha|desenhar|crea|crear|genera|generar|dibuja|haz)\b.*\b(imagem|imagens|image|images|imagen|imagenes|foto|fotos|photo|photos|picture|video|videos|logo|logotipo|ilustracao|ilustracion|illustration)\b")]
    private static partial Regex ImageWordsRegex();

    [GeneratedRegex(@"[a-z0-9]+")]
    private static partial Regex WordRegex();
}
