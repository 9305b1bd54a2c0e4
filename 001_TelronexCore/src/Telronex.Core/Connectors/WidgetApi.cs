using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>Resposta do detector de plataforma: o que é este site.</summary>
public sealed record WidgetDetect(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("connector")] string Connector,
    [property: JsonPropertyName("host")] string Host)
{
    /// <summary>Plataformas com instalação automática de ponta a ponta.</summary>
    public static readonly string[] AutoInstall = ["wordpress", "shopify", "nuvemshop", "woocommerce"];

    /// <summary>O site foi reconhecido?</summary>
    public bool Found => Ok && !string.IsNullOrEmpty(Platform) && Platform != "unknown";

    /// <summary>Conector que a instalação automática usa (em minúsculas),
    /// ou null quando não há instalação automática para ele.</summary>
    public string? Auto => Found && AutoInstall.Contains(Connector?.ToLowerInvariant()) ? Connector!.ToLowerInvariant() : null;
}

/// <summary>Resposta da instalação, igual para qualquer plataforma.</summary>
/// <param name="Ok">terminou sem erro; <paramref name="Detail"/> traz o aviso</param>
/// <param name="Installed">o widget entrou no site?</param>
/// <param name="NoCredits">a empresa ficou inativa por falta de créditos</param>
/// <param name="Started">instalar está rodando em segundo plano; acompanhe o progresso</param>
public sealed record WidgetInstallOut(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("installed")] bool Installed,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("no_credits")] bool NoCredits,
    [property: JsonPropertyName("started")] bool Started = false);

/// <summary>O que a instalação em segundo plano contou até agora:
/// as fases já passadas, em ordem. <see cref="Done"/> fica verdadeiro
/// quando ela acaba, de um jeito ou do outro.</summary>
public sealed record WidgetInstallProgress(
    [property: JsonPropertyName("phases")] IReadOnlyList<string> Phases,
    [property: JsonPropertyName("done")] bool Done,
    [property: JsonPropertyName("installed")] bool Installed,
    [property: JsonPropertyName("detail")] string? Detail)
{
    /// <summary>Fases que o descritor conhece, na ordem em que passam.</summary>
    public static readonly string[] Known =
        ["connecting", "access", "detecting", "installing", "cache", "checking", "colors", "learning", "done", "fail"];

    /// <summary>De quanto em quanto tempo perguntar.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(1.5);

    /// <summary>Folga depois do fim.</summary>
    public static readonly TimeSpan AfterEmpty = TimeSpan.FromMilliseconds(1800);

    /// <summary>Folga depois de uma falha descrita.</summary>
    public static readonly TimeSpan AfterError = TimeSpan.FromSeconds(2);
}

/// <summary>
/// O que o acesso ao servidor informa para instalar.
/// </summary>
public sealed record WidgetInstallIn(
    string Method,
    string Host,
    int? Port,
    string User,
    string Password,
    string Path,
    string SiteUrl)
{
    /// <summary>Os métodos de envio.</summary>
    public const string Ftp = "ftp", Ssh = "ssh";

    /// <summary>Porta padrão do método (ssh usa 22, os demais 21).</summary>
    public static string DefaultPort(string method) => method == "ssh" ? "22" : "21";

    /// <summary>Preenchido o suficiente para tentar instalar.</summary>
    public bool Complete => Host.Trim().Length > 0 && User.Trim().Length > 0
                            && Password.Length > 0 && SiteUrl.Trim().Length > 0;
}

/// <summary>
/// Answer that carries only the "active" flag. Active is nullable because System.Text.Json leaves
/// it null when the field is missing or is JSON null. So null means the answer said nothing, which
/// is not the same as false, and a caller that needs a yes or no has to choose what null counts as.
/// Any other fields in the JSON are ignored on reading.
/// </summary>
internal sealed record WidgetActiveOut([property: JsonPropertyName("active")] bool? Active);
