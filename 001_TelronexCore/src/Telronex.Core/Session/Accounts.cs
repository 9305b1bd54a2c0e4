namespace Telronex.Core.Session;

using Telronex.Core.Api;
using System.Text.Json.Serialization;

/// <summary>
/// Contas lembradas — no máximo seis, mais recente primeiro. O token vai no
/// segredo por conta, o perfil na pilha (só id, nome e e-mail).
/// </summary>
/// <remarks>
/// Construtor: (segredos, ler a pilha, gravar a pilha inteira).
/// </remarks>
public sealed class AccountList(
    IAccountSecrets secrets,
    Func<List<SavedAccount>> read,
    Action<List<SavedAccount>> write)
{
    /// <summary>Quantas contas o seletor lembra.</summary>
    public const int Max = 6;

    /// <summary>A pilha, mais recente primeiro.</summary>
    public IReadOnlyList<SavedAccount> All => read();

    /// <summary>Grava quem acabou de entrar (ou confirmou a sessão) e passa a lembrar.</summary>
    public void Remember(Me me, string token)
    {
        // Without an id there is no key for the secret, and without a token nothing to store, so
        // the list is left as it is.
        if (string.IsNullOrEmpty(me.Id) || string.IsNullOrEmpty(token))
        {
            return;
        }
        // Dropping the same id first makes a repeat login move the account to the top instead of
        // adding a second entry.
        List<SavedAccount> rest = [.. read().Where(a => a.Id != me.Id)]; // sem duplicata
        if (!secrets.Save(me.Id, token))
        {
            // An account that was already remembered is also dropped from the list here.
            write(rest); // não lembra o que não dava pra guardar (sem cofre)
            return;
        }
        // The name falls back from RealName to FullName to the part of the e-mail before '@', or
        // "" with no e-mail.
        string nome = !string.IsNullOrWhiteSpace(me.RealName) ? me.RealName
            : !string.IsNullOrWhiteSpace(me.FullName) ? me.FullName
            : (me.Email ?? "").Split('@')[0];
        rest.Insert(0, new SavedAccount(me.Id, me.Email ?? "", nome));
        // Entries past the sixth lose their secret before the list is cut, so no token is kept for
        // an account the list no longer shows.
        foreach (SavedAccount descarte in rest.Skip(Max))
        {
            secrets.Remove(descarte.Id);
        }
        write([.. rest.Take(Max)]);
    }

    /// <summary>Sessão de uma conta lembrada; token sumido (cofre apagado) vira "esqueça".</summary>
    public string? Token(string id)
    {
        string? token = secrets.Load(id);
        // An empty token counts as missing and also drops the account.
        if (string.IsNullOrEmpty(token))
        {
            Forget(id);
        }
        return token is { Length: > 0 } ? token : null;
    }

    /// <summary>Some com a conta da pilha, de vez (sessão morta, ou o usuário "esqueça esta").</summary>
    public void Forget(string id)
    {
        // The secret is removed even when the id is not in the list.
        secrets.Remove(id);
        write([.. read().Where(a => a.Id != id)]);
    }
}

/// <summary>Segredos por conta só em memória.</summary>
public sealed class MemoryAccountSecrets : IAccountSecrets
{
    private readonly Dictionary<string, string> _t = new();

    public string? Load(string id) => _t.GetValueOrDefault(id);

    public bool Save(string id, string token)
    {
        _t[id] = token;
        return true;
    }

    public void Remove(string id) => _t.Remove(id);
}

/// <summary>
/// Conta lembrada na pilha; o token fica no segredo por conta.
/// </summary>
public sealed record SavedAccount(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name);
