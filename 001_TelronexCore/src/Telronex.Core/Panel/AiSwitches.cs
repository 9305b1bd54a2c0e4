using System.Text.Json;
using Telronex.Core.Api;

namespace Telronex.Core.Panel;

/// <summary>A IA liga/desliga SEPARADA por canal: uma chave geral
/// (<c>ia_ativa</c>) e uma por canal (<c>ia_ativa_wa/tg/web/fb/ig</c>), além
/// do vendido-por-humano (só leitura). A trava de plano e o "não conectado",
/// na ORDEM do painel. Regra verificada no <c>panel.html</c> (IA_CHANNELS_LIST,
/// renderIaChannels, saveIaPlanWarn, aiField, aiUi).</summary>
public sealed class AiSwitches
{
    /// <summary>Chave geral — a única mostrada sem conexão.</summary>
    public const string General = "ia_ativa";

    /// <summary>
    /// Field is the profile key that On and SaveAsync take; Slug is the key that Connected and
    /// Locked look up.
    /// </summary>
    public static readonly (string Field, string Slug, string Label)[] Channels =
    {
        ("ia_ativa_wa", "whatsapp", "WhatsApp"),
        ("ia_ativa_tg", "telegram", "Telegram"),
        ("ia_ativa_web", "widget", "Web"),
        ("ia_ativa_fb", "facebook", "Messenger"),
        ("ia_ativa_ig", "instagram", "Instagram"),
    };

    private readonly Func<CancellationToken, Task<ProfileMe>> _profile;
    private readonly Func<CancellationToken, Task<Dictionary<string, bool>>> _connections;
    private readonly Func<string, bool, CancellationToken, Task> _save;
    /// <summary>
    /// Starts empty, so until LoadAsync succeeds every channel counts as connected.
    /// </summary>
    private Dictionary<string, bool> _conn = new();

    public AiSwitches(
        Func<CancellationToken, Task<ProfileMe>> profile,
        Func<CancellationToken, Task<Dictionary<string, bool>>> connections,
        Func<string, bool, CancellationToken, Task> save)
    {
        _profile = profile;
        _connections = connections;
        _save = save;
    }

    public ProfileMe? Me { get; private set; }

    public static AiSwitches Of(PanelService panel) => new(
        panel.ProfileAsync,
        panel.ConnectionsAsync,
        (field, on, ct) => panel.SetAsync(field, System.Text.Json.Nodes.JsonValue.Create(on), ct));

    /// <summary>
    /// No connections are listed, so every channel reads as connected; the save does nothing, yet
    /// SaveAsync still updates Me.
    /// </summary>
    public static AiSwitches Fake(ProfileMe me) => new(
        _ => Task.FromResult(me), _ => Task.FromResult(new Dictionary<string, bool>()), (_, _, _) => Task.CompletedTask);

    /// <summary>
    /// A JSON null deserializes to null, which falls back to a profile with no fields, so On
    /// returns its defaults.
    /// </summary>
    public static AiSwitches Fake(string profileJson) => Fake(
        JsonSerializer.Deserialize(profileJson, CoreJson.Default.ProfileMe) ?? new ProfileMe(null, null, null));

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A failure here propagates and leaves _conn from the previous load untouched.
        Me = await _profile(ct).ConfigureAwait(false);
        try { _conn = await _connections(ct).ConfigureAwait(false); }
        catch (ApiException) { _conn = new(); } // sem lista conhecida, não bloqueia
    }

    /// <summary>Canal de mensagem conectado pelo lojista? Canal ausente da lista é considerado conectado.</summary>
    public bool Connected(string slug) =>
        !_conn.TryGetValue(slug, out var ok) || ok;

    /// <summary>Mesma regra do painel (aiWaLocked): plano não permite WhatsApp pela IA.</summary>
    public bool Locked(string slug) => slug == "whatsapp" && (Me?.WaLocked ?? false);

    /// <summary>3.26.13: a GERAL fica fora dos canais e nasce ligada. Os canais
    /// herdavam de ia_ativa, que com o campo ausente era desligada e desligava
    /// a IA inteira — a página já mostrava todos os canais ligados (3.26.12).
    /// Um canal sem opinião nasce ligado: ia_ativa_fb/ig chegam no painel sem
    /// ser tocados e, derivados de ia_ativa, faziam o app mostrá-los assim.</summary>
    public bool On(string field) => field switch
    {
        General => Me?.Profile?.IaAtiva ?? true,
        "ia_ativa_wa" => Me?.Profile?.IaWa ?? false,
        "ia_ativa_tg" => Me?.Profile?.IaTg ?? false,
        "ia_ativa_web" => Me?.Profile?.IaWeb ?? false,
        "ia_ativa_fb" => Me?.Profile?.IaFb ?? true,
        _ => Me?.Profile?.IaIg ?? true,
    };

    /// <summary>Grava e ATUALIZA O QUE JÁ VEIO (regra 7, LEI 5). Refaz o perfil
    /// por inteiro envelhece: faltando o campo, preenche conn com os padrões do
    /// estado atual e ERA desligada — e o canal de baixo derivava de ia_ativa,
    /// que a própria geral havia acabado de apagar.</summary>
    public async Task SaveAsync(string field, bool on, CancellationToken ct = default)
    {
        // This runs first, so if it throws, Me keeps the old value and never shows a state the
        // server did not take.
        await _save(field, on, ct).ConfigureAwait(false);
        // With no profile loaded, nothing is patched. The last arm takes every other name, so
        // field must be General or a Field from Channels.
        if (Me?.Profile is { } p)
            Me = Me with
            {
                Profile = field switch
                {
                    General => p with { IaAtiva = on },
                    "ia_ativa_wa" => p with { IaWa = on },
                    "ia_ativa_tg" => p with { IaTg = on },
                    "ia_ativa_web" => p with { IaWeb = on },
                    "ia_ativa_fb" => p with { IaFb = on },
                    _ => p with { IaIg = on },
                },
            };
    }
}
