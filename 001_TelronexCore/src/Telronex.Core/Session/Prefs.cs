/*
 * Holds the local preferences as one JSON object with snake_case keys, serialized through the
 * CoreJson context. Load reads the file and remembers its path so a later Save writes back to it;
 * Detach forgets that path, and SaveTo writes the whole object to any path. Property initializers
 * supply the defaults both for a new object and for keys absent from an existing file.
 */
namespace Telronex.Core.Session;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Preferências locais, em JSON na pasta de dados.</summary>
public sealed class Prefs
{
    /// <summary>
    /// Set only by Load; a Prefs built with new has no path, so Save does nothing for it.
    /// </summary>
    private string? _path;

    /// <summary>
    /// Clearing local data keeps this flag together with WelcomeCardSeen, IntroMuted, QuickBarAsked
    /// and NotifSeen; every other field returns to its default.
    /// </summary>
    [JsonPropertyName("welcome_seen")]
    public bool WelcomeSeen { get; set; }

    [JsonPropertyName("welcome_card_seen")]
    public bool WelcomeCardSeen { get; set; }

    [JsonPropertyName("intro_muted")]
    public bool IntroMuted { get; set; }

    [JsonPropertyName("theme")]
    public string? Theme { get; set; }

    [JsonPropertyName("lang")]
    public string? Lang { get; set; }

    [JsonPropertyName("lang_picked")]
    public bool LangPicked { get; set; }

    [JsonPropertyName("notif_seen")]
    public long NotifSeen { get; set; }

    [JsonPropertyName("quickbar_asked")]
    public bool QuickBarAsked { get; set; }

    [JsonPropertyName("quickbar_pos")]
    public int[]? QuickBarPos { get; set; }

    [JsonPropertyName("window")]
    public WindowGeo? Window { get; set; }

    [JsonPropertyName("chat_collapsed")]
    public bool ChatCollapsed { get; set; }

    [JsonPropertyName("fs_hidden")]
    public bool FirstStepsHidden { get; set; }

    [JsonPropertyName("activation_later")]
    public long ActivationLater { get; set; }

    [JsonPropertyName("quickbar_key")]
    public string QuickBar { get; set; } = "Alt+Space";

    [JsonPropertyName("quickbar_take")]
    public bool QuickBarTake { get; set; } = true;

    [JsonPropertyName("zoom")]
    public double Zoom { get; set; } = 1.0;

    [JsonPropertyName("browser_ext")]
    public bool BrowserExt { get; set; } = true;

    [JsonPropertyName("shortcut")]
    public string Shortcut { get; set; } = "Ctrl+Shift+Space";

    [JsonPropertyName("nano_offline")]
    public bool NanoOffline { get; set; } = true;

    [JsonPropertyName("start_tray")]
    public bool StartInTray { get; set; } = true;

    [JsonPropertyName("desktop_notifs")]
    public bool DesktopNotifs { get; set; } = true;

    [JsonPropertyName("agenda_view")]
    public string AgendaView { get; set; } = "week";

    [JsonPropertyName("calendar_view")]
    public string CalendarView { get; set; } = "month";

    [JsonPropertyName("warmup_seen")]
    public List<string> WarmupSeen { get; set; } = [];

    [JsonPropertyName("accounts")]
    public List<SavedAccount> Accounts { get; set; } = [];

    /// <summary>Solta o arquivo: <see cref="Save"/> passa a não gravar nada.</summary>
    public void Detach() => _path = null;

    /// <summary>Lê do arquivo; ausente ou JSON quebrado vira o padrão.</summary>
    public static Prefs Load(string path)
    {
        Prefs prefs;
        try
        {
            // A missing file and a file holding the JSON literal null both yield defaults; only
            // JsonException is caught, so read failures such as IOException reach the caller.
            prefs = !File.Exists(path)
                ? new Prefs()
                : JsonSerializer.Deserialize(File.ReadAllText(path), CoreJson.Default.Prefs) ?? new Prefs();
        }
        catch (JsonException)
        {
            prefs = new Prefs();
        }
        // The path is kept even when the file was missing or held broken JSON, so the first Save
        // creates or replaces it.
        prefs._path = path;
        return prefs;
    }

    public void Save()
    {
        if (_path != null)
        {
            SaveTo(_path);
        }
    }

    public void SaveTo(string path)
    {
        // Creates the parent folder first so saving into a fresh data folder works; the write then
        // replaces the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, CoreJson.Default.Prefs));
    }
}

/// <summary>Posição e tamanho da janela principal.</summary>
public sealed record WindowGeo(
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("w")] int W,
    [property: JsonPropertyName("h")] int H,
    [property: JsonPropertyName("max")] bool Max);
