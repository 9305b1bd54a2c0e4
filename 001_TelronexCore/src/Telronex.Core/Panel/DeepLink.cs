namespace Telronex.Core.Panel;

/// <summary>Leitura do que o navegador enviou para o app.
///
/// <c>telronex://chat</c> chega pelo Windows quando o app já abre ELE MESMO na
/// página do chat (chave <c>panel-abso-page</c> no config.json, 3.26.42). Os
/// canais de entrada confiáveis na borda (LEI 4): o SO do próprio cliente e a
/// guarda <c>AppForegroundExe</c> antes de jogar o android-intent para o
/// navegador (LEI 16). Nada aqui vem de mensagem de contraparte.</summary>
public static class DeepLink
{
    public const string Scheme = "telronex";

    /// <summary>A página URL de um link bruto, ou <c>null</c> se não for nosso.
    /// <c>chat</c> → <c>/</c>; <c>panel/chat</c> (o formato antigo do
    /// intent) → <c>/chat</c>; <c>auth-done?token=X</c> → <c>""</c> (retorno de login).</summary>
    public static string? Page(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim().Trim('"');
        if (!raw.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase)) return null;

        var rest = raw[(Scheme.Length + 3)..].TrimStart('/');
        var host = rest.Split('?', '#', '/')[0];

        if (host.Length == 0 || host.Equals("auth-done", StringComparison.OrdinalIgnoreCase))
            return ""; // retorno de login: nunca vira página (áreas/fora-da-loja têm guarda própria)
        if (host.Equals("chat", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("panel", StringComparison.OrdinalIgnoreCase))
            rest = rest[host.Length..].TrimStart('/');
        return "/" + rest;
    }

    /// <summary>O deep-link em uma linha de comando — jump lists e a segunda
    /// instância passam o link JUNTO com outras palavras (versão antiga:
    /// <c>"telronex://auth-done?token=X"</c>). Sem isso o link era ignorado e o
    /// produto voltava para a barra preta.</summary>
    public static string? InCommandLine(string? commandLine)
    {
        if (string.IsNullOrEmpty(commandLine)) return null;
        var i = commandLine.IndexOf(Scheme + "://", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        var rest = commandLine[i..];
        // A link ends at the first space or quote, so a quoted link loses its closing quote and a
        // link holding a space is cut there.
        var end = rest.IndexOfAny([' ', '"']);
        return end < 0 ? rest : rest[..end];
    }

    /// <summary>O telronex:// no array de argumentos. No Windows o <c>Process.Start</c>
    /// entrega os links aninhados AS ASPAS — sem aparar, <c>StartsWith</c> falha
    /// e o pedido morre (3.26.42; regra 4).</summary>
    public static string? Find(IEnumerable<string> args) =>
        args.FirstOrDefault(a => a.Trim('"').StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase));
}
