using System.Globalization;
using System.Text.Json.Nodes;

namespace Telronex.Core.Crm;

/// <summary>Logica pura da lista de tarefas, testavel à parte.</summary>
public static class TaskList
{
    /// <summary>Bucket para os pills: 'overdue' = a data-hora já passou; 'hoje', 'amanhã' e
    /// 'semana' contam a partir do início do dia atual. Ordem fixa dos pills. [testada]</summary>
    public static HashSet<string> Buckets(JsonObject t, DateTime now)
    {
        var b = new HashSet<string>();
        var status = Status(t);
        if (status == "suggested")
        {
            return ["suggested"];
        }
        if (status == "done")
        {
            return ["done"];
        }

        if (status == "cancelled")
        {
            return b; // Cancelled nao entra em NENHUM pill, nem em Overdue.
        }

        if (status == "doing")
        {
            b.Add("doing");
        }

        if (ActivityBText.Local(ActivityBData.Str(t, "due_at")) is not { } d)
        {
            b.Add("nodate");
            return b;
        }

        var today = now.Date;
        // Compared with the current instant, not the day start, so a task due earlier today lands
        // in both overdue and today (and week). Example: due 08:00, now 10:00 gives overdue, today
        // and week.
        if (d < now)
        {
            b.Add("overdue");
        }

        if (d >= today && d < today.AddDays(1))
        {
            b.Add("today");
        }

        if (d >= today.AddDays(1) && d < today.AddDays(2))
        {
            b.Add("tomorrow");
        }

        // Week spans today through today+6 and overlaps today and tomorrow. Past-due days are
        // excluded by the d >= today bound.
        if (d >= today && d < today.AddDays(7))
        {
            b.Add("week");
        }

        return b;
    }

    /// <summary>Status vem do <c>status</c>, com fallback em <c>done</c> para compatibilidade. [testada]</summary>
    public static string Status(JsonObject t) => ActivityBData.Str(t, "status") is { Length: > 0 } s ? s : (ActivityBData.Bool(t, "done") ? "done" : "todo");

    /// <summary>Tarefa concluída mas mantida em <paramref name="keep"/> conta como aberta.</summary>
    public static HashSet<string> ShownBuckets(JsonObject t, DateTime now, ISet<long> keep)
    {
        if (keep.Contains(ActivityBData.Long(t, "id") ?? 0) && Status(t) == "done")
        {
            // The clone keeps the caller's object unchanged. Status is overwritten because Status
            // reads it before the done flag.
            var open = (JsonObject)t.DeepClone();
            open["status"] = "todo";
            open["done"] = false;
            return Buckets(open, now);
        }

        return Buckets(t, now);
    }

    /// <summary>Contagem dos pills: cada um com sua regra; o pill geral conta todas as
    /// pendentes (nem concluídas, nem canceladas, nem sugeridas). [testada]</summary>
    public static Dictionary<string, int> Counts(IEnumerable<JsonObject> all, DateTime now)
    {
        // Keys are seeded from Pills, so every key Buckets can return must also be in Pills, or
        // the increment below throws.
        var c = Pills.ToDictionary(p => p, _ => 0);
        foreach (var t in all)
        {
            foreach (var k in Buckets(t, now))
            {
                c[k]++;
            }

            var status = Status(t);
            if (status is not ("done" or "cancelled" or "suggested"))
            {
                c[""]++;
            }
        }

        return c;
    }

    /// <summary>Agrupa na lista: Atrasado (vencimento já passou), Hoje, Próximas, Sem data,
    /// Concluídas e Canceladas; sugestões ficam de fora. Concluídas mantidas em
    /// <paramref name="keep"/> seguem nos grupos abertos.</summary>
    public static Groups Group(IEnumerable<JsonObject> all, DateTime now, ISet<long> keep)
    {
        var g = new Groups([], [], [], [], [], []);
        // Today runs from now until 23:59:59 of the current day. Later due times go to Next.
        var end = new DateTime(now.Date.Year, now.Date.Month, now.Date.Day, 23, 59, 59);
        foreach (var t in all)
        {
            if (Status(t) == "suggested")
            {
                continue;
            }

            // Done tasks listed in keep fall through and are grouped by due date like open ones.
            if (Status(t) == "done" && !keep.Contains(ActivityBData.Long(t, "id") ?? 0))
            {
                g.Done.Add(t);
                continue;
            }

            if (Status(t) == "cancelled")
            {
                g.Cancelled.Add(t);
                continue;
            }

            if (ActivityBText.Local(ActivityBData.Str(t, "due_at")) is not { } d)
            {
                g.NoDate.Add(t);
                continue;
            }

            // Unlike Buckets, each task lands in exactly one group, and overdue takes priority.
            if (d < now)
            {
                g.Overdue.Add(t);
            }
            else if (d <= end)
            {
                g.Today.Add(t);
            }
            else
            {
                g.Next.Add(t);
            }
        }

        return g;
    }

    /// <summary>Grupos da lista de tarefas.</summary>
    public sealed record Groups(List<JsonObject> Overdue, List<JsonObject> Today, List<JsonObject> Next, List<JsonObject> NoDate, List<JsonObject> Done, List<JsonObject> Cancelled)
    {
        /// <summary>
        /// Done and Cancelled are left out of the open total.
        /// </summary>
        public int Open => Overdue.Count + Today.Count + Next.Count + NoDate.Count;
    }

    /// <summary>Categoria mostrada: os valores fixos das duas sugestões da IA são
    /// reconhecidos nos idiomas da app e traduzidos; o resto passa como está. [testada]</summary>
    public static string Category(string category, string aiName, ActivityBText t)
    {
        var key = category.Trim().ToLowerInvariant();
        // Matching ignores case and surrounding spaces. Unmatched input is returned untrimmed.
        return key is "ai suggestion" or "sugestão da ia" or "sugerencia de la ia"
            ? t.W("act.tasks.cat_ai").Replace("{ai}", aiName)
            : key is "suggested meeting" or "reunião sugerida" or "reunión sugerida"
                ? t.W("act.tasks.cat_meeting")
                : category;
    }

    /// <summary>
    /// Array order is the display order of the pills.
    /// </summary>
    public static readonly string[] Pills = ["suggested", "", "today", "tomorrow", "week", "nodate", "doing", "overdue", "done"];
}

/// <summary>Grade do calendário: cores por tipo, período e título das visões,
/// navegação e posição dos compromissos no dia.</summary>
public static class CalendarGrid
{
    public const int FirstHour = 7, LastHour = 21;

    public static readonly (string Id, string Color)[] Kinds =
    [
        ("booking", "#4f6ff5"),
        ("meeting", "#7b3fdb"),
        ("task", "#8a6508"),
        ("followup", "#0e7490"),
        ("event", "#0f766e"),
    ];

    /// <summary>Task done = verde fixo, fora da escala. [testada]</summary>
    public static string Color(string kind) =>
        kind == "task_done" ? "#1f6f43" : Kinds.FirstOrDefault(k => k.Id == kind).Color ?? "#4f6ff5";

    /// <summary>Período das 3 visões; a semana abre na segunda. [testada]</summary>
    public static (DateTime From, DateTime To) Range(string view, DateTime d) => view switch
    {
        "week" => (d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)), d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)).AddDays(7)),
        "day" => (d.Date, d.Date.AddDays(1)),
        _ => (new DateTime(d.Year, d.Month, 1), new DateTime(d.Year, d.Month, 1).AddMonths(1)),
    };

    /// <summary>Título do período na visão atual. [testada]</summary>
    public static string Title(string view, DateTime d, CultureInfo culture)
    {
        var (from, to) = Range(view, d);
        var text = view switch
        {
            "week" => $"{ActivityBText.Dmy(from)} - {ActivityBText.Dmy(to.AddDays(-1))}",
            "day" => from.ToString(culture.Name == "en-GB" ? "dddd, dd MMMM yyyy" : "dddd, dd 'de' MMMM 'de' yyyy", culture),
            _ => d.ToString(culture.Name == "en-GB" ? "MMMM yyyy" : "MMMM 'de' yyyy", culture),
        };
        // Capitalises the first letter because day and month names can come out lowercase.
        return text.Length > 0 ? char.ToUpper(text[0], culture) + text[1..] : text;
    }

    /// <summary>Anterior/próximo na visão: mês/semana/dia, a partir do referencial. [testada]</summary>
    public static DateTime Move(string view, DateTime d, int dir) => view switch
    {
        "month" => new DateTime(d.Year, d.Month, 1).AddMonths(dir),
        "week" => d.Date.AddDays(7 * dir),
        _ => d.Date.AddDays(dir),
    };

    /// <summary>Semana começa na segunda: quanto empurra o 1º dia do mês. [testada]</summary>
    public static int MonthLead(DateTime d) => ((int)new DateTime(d.Year, d.Month, 1).DayOfWeek + 6) % 7;

    /// <summary>Lugar no dia do compromisso: minutos desde 07:00 e altura em minutos,
    /// no mínimo 30; fora da grade nem aparece. [testada]</summary>
    public static (double Top, double Height)? Place(string time, int minutes)
    {
        if (ActivityBText.ParseHm(time) is not (var h, var m))
        {
            return null;
        }

        // Example: "09:30" gives 150. Accepted range is 0 to 840, so 21:00 is placed and 21:01 is
        // dropped.
        var mins = (h - FirstHour) * 60 + m;
        // A non-positive duration becomes 30, and anything shorter is raised to 30.
        return mins is < 0 or > (LastHour - FirstHour) * 60 ? null : (mins, Math.Max(30, minutes <= 0 ? 30 : minutes));
    }
}

/// <summary>Formulario do tópico na sugestão de resposta: só vai adiante com tópico e
/// resposta de ao menos 3 caracteres e, quando há link, um link http(s) válido.
/// id 0 = registro novo. [testada]</summary>
public sealed class TopicReplyForm
{
    private static readonly System.Text.RegularExpressions.Regex LinkRx =
        new(@"^https?://\S{3,}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public long Id { get; set; }
    public string Topic { get; set; } = "";
    public string Answer { get; set; } = "";
    public string Link { get; set; } = "";
    public string Title { get; set; } = "";

    public TopicReplyForm()
    {
    }

    /// <summary>Monta a partir do registro lido ({id, topic:{topic,answer,link,title}}). [testada]</summary>
    public static TopicReplyForm From(JsonObject? x)
    {
        var tp = x?["topic"] as JsonObject;
        return new TopicReplyForm
        {
            Id = x == null ? 0 : ActivityBData.Long(x, "id") ?? 0,
            Topic = ActivityBData.Str(tp, "topic"),
            Answer = ActivityBData.Str(tp, "answer"),
            Link = ActivityBData.Str(tp, "link"),
            Title = ActivityBData.Str(tp, "title"),
        };
    }

    /// <summary>Chave da mensagem para a razão devolvida pelo backend. [testada]</summary>
    public static string Reason(string? reason) => reason switch
    {
        "topic" => "crm_au_tp_err_topic",
        "answer" => "crm_au_tp_err_answer",
        "link" => "crm_au_tp_err_link",
        "max" => "crm_au_tp_err_max",
        _ => "bt_save_err",
    };

    /// <summary>Chave do problema de validação (topic/answer/link). [testada]</summary>
    public string? Problem()
    {
        // Checks run in order and only the first failure is reported. An empty link is allowed.
        if (Topic.Trim().Length < 3)
        {
            return "crm_au_tp_err_topic";
        }

        if (Answer.Trim().Length < 3)
        {
            return "crm_au_tp_err_answer";
        }

        var link = Link.Trim();
        return link.Length > 0 && !LinkRx.IsMatch(link)
            ? "crm_au_tp_err_link"
            : null;
    }

    /// <summary>Body: topic/answer/link/title/lang. [testada]</summary>
    public JsonObject Body(string langCode) => new()
    {
        ["topic"] = Topic.Trim(),
        ["answer"] = Answer.Trim(),
        ["link"] = Link.Trim(),
        ["title"] = Title.Trim(),
        ["lang"] = langCode,
    };
}
