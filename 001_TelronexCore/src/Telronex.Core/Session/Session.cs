namespace Telronex.Core.Session;

using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;

/// <summary>Guarda o token só em memória.</summary>
public sealed class MemorySecrets : ISecretStore
{
    private string? _token;

    public string? Load() => _token;

    public void Save(string token) => _token = token;

    public void Clear() => _token = null;
}

/// <summary>A sessão atual: token guardado no cofre e o perfil confirmado pela API.</summary>
public sealed class Session
{
    private readonly ISecretStore store;
    private string? _token;

    public Session(ISecretStore store)
    {
        this.store = store;
        // The token is read once here, so a later change made directly in the store is not seen.
        _token = this.store.Load();
    }

    public string? Token => _token;

    public bool HasToken => !string.IsNullOrEmpty(_token);

    /// <summary>Há uma sessão guardada (ainda por confirmar na API).</summary>
    public bool IsSignedIn => HasToken;

    public Me? Me { get; private set; }

    public void SignIn(string token)
    {
        _token = token;
        // A new token drops the old profile until ValidateAsync fetches it again.
        Me = null;
        store.Save(token);
    }

    public void SignOut()
    {
        _token = null;
        Me = null;
        store.Clear();
    }

    /// <summary>Avisa o servidor (no máximo 3 s) e sai de qualquer jeito; devolve o status HTTP, se houve.</summary>
    public async Task<int?> SignOutAsync(TelronexApi api)
    {
        int? status = null;
        if (HasToken)
        {
            // Logout has its own 3 s limit and takes no caller token, so it cannot be cancelled
            // from outside.
            try
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(3));
                await api.PostJsonAsync<JsonElement>("auth/logout", new JsonObject(), CoreJson.Default.JsonElement, cts.Token).ConfigureAwait(false);
                // Any successful response is reported as 200.
                status = 200;
            }
            catch (ApiException e)
            {
                status = (int?)e.Status;
            }
            catch (Exception e) when (e is OperationCanceledException or HttpRequestException or IOException)
            {
                // A timeout, network failure or IO error leaves the status null. Other exceptions
                // propagate before the local sign-out.
                status = null;
            }
        }
        // The local sign-out happens whatever the server answered.
        SignOut();
        return status;
    }

    /// <summary>Confirma o token na API; sessão recusada sai.</summary>
    public async Task<bool> ValidateAsync(TelronexApi api, CancellationToken ct = default)
    {
        if (!HasToken)
        {
            return false;
        }
        try
        {
            // Me is set only on success.
            Me = await api.GetMeAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (ApiException e) when (e.SignedOut)
        {
            // Only a rejection flagged SignedOut clears the session. Other errors propagate and
            // keep the token.
            SignOut();
            return false;
        }
    }
}
