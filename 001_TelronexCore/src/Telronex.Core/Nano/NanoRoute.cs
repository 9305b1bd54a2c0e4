using System.Net.Http;
using Telronex.Core.Api;
namespace Telronex.Core.Nano;

/// <summary>
/// When the free on-device model takes a turn, and when the question needs the server instead.
/// Two halves: detecting the failure, detecting the intent.
/// </summary>
public static partial class NanoRoute
{
    /// <summary>
    /// The server could not be reached. Not a bad model and not a bad question: none of those are
    /// something the configured server would do better. Cancellation is excluded by construction.
    /// Being stopped is the owner asking to be stopped, and an API error with a status is a server
    /// that understood and refused.
    ///
    /// Only the status is read, never the body.
    /// </summary>
    public static bool IsNoNetwork(Exception e, CancellationToken ct) =>
        !ct.IsCancellationRequested
        && e switch
        {
            ApiException api => api.Status is null,
            HttpRequestException => true,
            TaskCanceledException => true, // a request timeout, without the token having asked
            _ => false,
        };

    /// <summary>
    /// The on-device model answers only when there is no network, it is usable, and the owner
    /// has it switched on.
    /// </summary>
    public static bool ShouldUse(bool noNetwork, bool usable, bool enabled) => noNetwork & usable & enabled;

    /// <summary>
    /// What the question asks for, when it asks for something that needs the server. Only the
    /// words that unambiguously form an action belong in the lists.
    /// </summary>
    public static NanoNeed NeedsServer(string text, bool hasFiles)
    {
        // Attached files always need the server, whatever the text says.
        if (hasFiles) return NanoNeed.Files;
        var t = Plain(text);
        // The order of checks decides when several match: send, then booking, create, connector,
        // search. For example, "envia mensagem e agenda" is Send.
        if (SendRx().IsMatch(t)) return NanoNeed.Send;
        if (BookRx().IsMatch(t)) return NanoNeed.Booking;
        if (CreateRx().IsMatch(t)) return NanoNeed.Create;
        if (ConnectRx().IsMatch(t)) return NanoNeed.Connector;
        // A question about the live web — "na Internet", "news", "the weather" — is a search,
        // not a failure.
        if (SearchRx().IsMatch(t)) return NanoNeed.Search;
        // Nothing matched, so the on-device model may answer.
        return NanoNeed.None;
    }

    /// <summary>
    /// Lower case, no accents, single spaces — what every matcher here compares against.
    /// </summary>
    public static string Plain(string text)
    {
        // FormD splits an accented letter into its base and a combining mark, and the loop drops
        // the mark: "é" becomes "e".
        var d = text.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        foreach (var c in d) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Newlines collapse into single spaces too, so the ".*" in the patterns can join a verb
        // and an object that were on different lines.
        return Spaces().Replace(sb.ToString(), " ").Trim();
    }

    /// <summary>
    /// None has no text; NanoOffline asks for a key only for the other needs.
    /// </summary>
    public static string NeedKey(NanoNeed n) => n switch
    {
        NanoNeed.Send => "nano.need.send",
        NanoNeed.Booking => "nano.need.book",
        NanoNeed.Search => "nano.need.search",
        NanoNeed.Connector => "nano.need.connect",
        NanoNeed.Create => "nano.need.create",
        NanoNeed.Files => "nano.need.files",
        _ => "",
    };

    // A sending verb and, after it, what is sent or to whom — the verb alone is not enough.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(envia|envie|enviar|envies|enviem|enviame|enviale|enviales|envialo|manda|mandame|mandale|mandales|mande|mandar|mandes|send|reply|responde|responda|responder|reenvia|reencaminha|encaminha|forward|escreve|escreva)\b.*\b(mensage\w*|mensaje\w*|message\w*|msg|e-?mails?|mails?|correos?|whats\w*|zap|sms|telegram|instagram|messenger|newsletters?|cliente\w*|clients?|customers?|leads?)\b")]
    private static partial System.Text.RegularExpressions.Regex SendRx();

    // The unambiguous verb forms anywhere; the ambiguous imperatives only at the start of a
    // sentence, and "book"/"schedule" only before an object.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(marcar|marque|marques|agendar|agende|agendem|reservar|reserve|reservem|cancelar|cancele|desmarca|desmarcar|desmarque|remarca|remarcar|remarque|reagenda|reagendar|reagende|adiar|adia a|adia o|reschedule|cancel)\b|(^|[.!?,;] *)(marca|marca-me|agenda|reserva|cancela|book|schedule)\b|\b(book|schedule) (a|an|me|it|the|my|him|her|them)\b")]
    private static partial System.Text.RegularExpressions.Regex BookRx();

    // "Busca na Internet". "internet" or "web" alone is not a search, so the preposition
    // completes the object.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(pesquisa|pesquisar|pesquise|search|google|googla|look up|busca na|buscar na|busque na|procura na|procurar na|procure na)\b|\b(na|en|on the|in the|da|de) (internet|web)\b|\b(noticias|news|meteorologia|weather|previsao do tempo|el tiempo|cotacao|cotizacion)\b")]
    private static partial System.Text.RegularExpressions.Regex SearchRx();

    // A connecting verb followed by the service to connect.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(conecta|conectar|conecte|connect|integra|integrar|integre|integrate|sincroniza|sincronizar|sincronize|sync|liga|ligar|ligue)\b.*\b(whats\w*|telegram|instagram|messenger|facebook|gmail|google|outlook|drive|calendar|calendario|shopify|stripe|n8n|hubspot|notion|slack|zapier)\b")]
    private static partial System.Text.RegularExpressions.Regex ConnectRx();

    // Verb IN ORDER: "a picture of the new logo" has both words and asks for nothing.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(cria|criar|crie|gera|gerar|gere|faz|faca|fazer|generate|create|make|draw|desenha|desenhar|crea|crear|genera|generar|dibuja|haz)\b.*\b(imagem|imagens|image|images|imagen|imagenes|foto|fotos|photo|photos|picture|video|videos|logo|logotipo|ilustracao|ilustracion|illustration)\b")]
    private static partial System.Text.RegularExpressions.Regex CreateRx();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();
}
