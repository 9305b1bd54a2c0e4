/*
 * Provides per-page starter prompts for the chat in four languages (pt, br, en, es), along with
 * the JSON shape of a page section. Page turns a tab name into a path, and Starters picks the
 * prompt list for a tab and UI language. Both treat the tab 'ai' as 'profile', which matches the
 * 'ai' screen in ChatScreens that also points to /profile.
 */
using System.Text.Json.Serialization;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>
/// Serialized with the JSON names given on each property. PageText defaults to an empty string when
/// it is not supplied.
/// </summary>
public sealed record PageSection(
    [property: JsonPropertyName("tab")] string Tab,
    [property: JsonPropertyName("page")] string Page,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("items")] IReadOnlyList<string> Items,
    [property: JsonPropertyName("page_text")] string PageText = "");

/// <summary>
/// Static lookups over the Starter table, which only Starters reads.
/// </summary>
public static class ChatSections
{
    /// <summary>
    /// Keyed first by page path segment, then by language code. The page keys follow the paths
    /// rather than the ChatScreens keys, for example integrations and reunioes instead of
    /// connectors and meetings. Each page has three or four prompts per language, and every page
    /// has an 'en' list, which Starters uses as its fallback.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> Starter = new()
    {
        ["integrations"] = new()
        {
            ["pt"] = ["Quero ligar o meu WhatsApp", "Que canais tenho ligados?", "Quero vender pela minha loja online", "Quero que faças uma tarefa repetitiva por mim"],
            ["br"] = ["Quero conectar meu WhatsApp", "Quais canais eu tenho conectados?", "Quero vender pela minha loja online", "Quero que você faça uma tarefa repetitiva por mim"],
            ["en"] = ["I want to connect my WhatsApp", "Which channels do I have connected?", "I want to sell through my online store", "I want you to do a repetitive task for me"],
            ["es"] = ["Quiero conectar mi WhatsApp", "¿Qué canales tengo conectados?", "Quiero vender con mi tienda online", "Quiero que hagas una tarea repetitiva por mí"],
        },
        ["brain"] = new()
        {
            ["pt"] = ["O que sabes sobre o meu negócio?", "Aprende o meu site", "Quero adicionar os meus produtos e preços", "Define o meu horário de atendimento"],
            ["br"] = ["O que você sabe sobre o meu negócio?", "Aprenda o meu site", "Quero adicionar meus produtos e preços", "Defina meu horário de atendimento"],
            ["en"] = ["What do you know about my business?", "Learn my website", "I want to add my products and prices", "Set my opening hours"],
            ["es"] = ["¿Qué sabes de mi negocio?", "Aprende mi web", "Quiero añadir mis productos y precios", "Define mi horario de atención"],
        },
        ["profile"] = new()
        {
            ["pt"] = ["Quem és tu para os meus clientes?", "Quero mudar a tua voz", "Responde também em inglês", "Quero-te mais formal"],
            ["br"] = ["Quem é você para os meus clientes?", "Quero mudar sua voz", "Responda também em inglês", "Quero você mais formal"],
            ["en"] = ["Who are you to my customers?", "I want to change your voice", "Also answer in Spanish", "I want you more formal"],
            ["es"] = ["¿Quién eres para mis clientes?", "Quiero cambiar tu voz", "Responde también en inglés", "Te quiero más formal"],
        },
        ["activity"] = new()
        {
            ["pt"] = ["Quem me escreveu hoje?", "Mostra os leads novos desta semana", "O que tenho marcado para amanhã?", "Que tarefas tenho em atraso?"],
            ["br"] = ["Quem me escreveu hoje?", "Mostre os leads novos desta semana", "O que eu tenho marcado para amanhã?", "Quais tarefas estão atrasadas?"],
            ["en"] = ["Who wrote to me today?", "Show this week's new leads", "What do I have booked tomorrow?", "Which tasks are overdue?"],
            ["es"] = ["¿Quién me escribió hoy?", "Muestra los leads nuevos de esta semana", "¿Qué tengo para mañana?", "¿Qué tareas tengo atrasadas?"],
        },
        ["kits"] = new()
        {
            ["pt"] = ["Que kit serve para o meu negócio?", "Mostra-me os kits disponíveis", "O que muda quando aplico um kit?"],
            ["br"] = ["Qual kit serve para o meu negócio?", "Me mostre os kits disponíveis", "O que muda quando eu aplico um kit?"],
            ["en"] = ["Which kit fits my business?", "Show me the available kits", "What changes when I apply a kit?"],
            ["es"] = ["¿Qué kit sirve para mi negocio?", "Muéstrame los kits disponibles", "¿Qué cambia cuando aplico un kit?"],
        },
        ["account"] = new()
        {
            ["pt"] = ["Que dados de faturação tenho?", "Que dispositivos estão ligados à minha conta?", "Quero ativar a verificação em dois passos", "Quero mudar o meu email"],
            ["br"] = ["Quais dados de faturamento eu tenho?", "Quais dispositivos estão conectados à minha conta?", "Quero ativar a verificação em duas etapas", "Quero mudar o meu e-mail"],
            ["en"] = ["What billing details do I have?", "Which devices are connected to my account?", "I want to turn on two-step verification", "I want to change my email"],
            ["es"] = ["¿Qué datos de facturación tengo?", "¿Qué dispositivos están conectados a mi cuenta?", "Quiero activar la verificación en dos pasos", "Quiero cambiar mi correo"],
        },
        ["billing"] = new()
        {
            ["pt"] = ["Que plano tenho?", "Quanto já usei este mês?", "Quero mudar de plano", "Mostra as minhas faturas"],
            ["br"] = ["Qual plano eu tenho?", "Quanto eu já usei este mês?", "Quero mudar de plano", "Mostre minhas faturas"],
            ["en"] = ["Which plan do I have?", "How much have I used this month?", "I want to change my plan", "Show my invoices"],
            ["es"] = ["¿Qué plan tengo?", "¿Cuánto he usado este mes?", "Quiero cambiar de plan", "Muestra mis facturas"],
        },
        ["reunioes"] = new()
        {
            ["pt"] = ["Resume a minha última reunião", "Que tarefas saíram das reuniões?", "Como gravo uma reunião?"],
            ["br"] = ["Resuma a minha última reunião", "Quais tarefas saíram das reuniões?", "Como eu gravo uma reunião?"],
            ["en"] = ["Sum up my last meeting", "Which tasks came out of the meetings?", "How do I record a meeting?"],
            ["es"] = ["Resume mi última reunión", "¿Qué tareas salieron de las reuniones?", "¿Cómo grabo una reunión?"],
        },
    };

    /// <summary>
    /// Example: 'ai' gives /profile and 'billing' gives /billing. Any other string is returned
    /// unchanged with a '/' in front, and nothing checks that the page exists.
    /// </summary>
    public static string Page(string tab) => "/" + (tab == "ai" ? "profile" : tab);

    /// <summary>
    /// The returned list is the array stored in the table itself, so every caller asking for the
    /// same tab and language gets the same instance.
    /// </summary>
    public static IReadOnlyList<string> Starters(string tab, Lang lang)
    {
        // The dictionary lookup is case-sensitive, so an unknown tab, or a known tab in different
        // casing, yields an empty list rather than null.
        if (!Starter.TryGetValue(tab == "ai" ? "profile" : tab, out var langs))
            return [];
        // The language is matched on the code that Strings.Code returns for lang. For example, a
        // 'br' code picks the Brazilian Portuguese prompts. A code with no entry for this page
        // falls back to the English list.
        return langs.GetValueOrDefault(Strings.Code(lang)) ?? langs["en"];
    }
}
