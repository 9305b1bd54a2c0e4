using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;

namespace Telronex.Core.Auth;

/// <summary>Sign-in against the API: /auth/login for email, /auth/pair for the browser pairing.
/// The token is the one the server hands back.</summary>
public sealed class AuthService
{
    private readonly TelronexApi _api;

    public AuthService(TelronexApi api) => _api = api;

    public async Task<LoginResult> LoginAsync(string email, string password, string? emailCode = null,
        CancellationToken ct = default)
    {
        try
        {
            var r = await _api.PostAsync<LoginRequest, LoginResponse>("auth/login",
                new LoginRequest(email.Trim(), password, emailCode),
                CoreJson.Default.LoginRequest, CoreJson.Default.LoginResponse, ct).ConfigureAwait(false);
            // access_token is preferred and token is the fallback. A reply with neither, or with
            // an empty one, is reported as Failed even though the request succeeded.
            var token = r.AccessToken ?? r.Token;
            return string.IsNullOrEmpty(token)
                ? new LoginResult(Auth.LoginStatus.Failed, null, null)
                : new LoginResult(Auth.LoginStatus.Ok, token, null);
        }
        catch (ApiException e)
        {
            // An exception with no HTTP status is reported as a network failure.
            if (e.Status is null) return new LoginResult(Auth.LoginStatus.Network, null, null);
            // This check comes before the status check, so a 400 or 401 carrying this detail still
            // asks for the email code instead of reporting bad credentials.
            if (e.Detail == "admin_email_code_required")
                return new LoginResult(Auth.LoginStatus.NeedsEmailCode, null, e.Detail);
            if (e.Status is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized)
                return new LoginResult(Auth.LoginStatus.BadCredentials, null, e.Detail);
            return new LoginResult(Auth.LoginStatus.Failed, null, e.Detail);
        }
    }

    /// <summary>
    /// This is the enum member name in lower case. Renaming a member changes the code sent to the
    /// server.
    /// </summary>
    public static string ProviderCode(Provider p) => p.ToString().ToLowerInvariant();

    /// <summary>Opens a pairing: the code to wait on + the URL to open in a browser.</summary>
    public async Task<PairStart> StartPairAsync(Provider provider, CancellationToken ct = default)
    {
        var r = await _api.PostAsync<PairRequest, PairResponse>("auth/pair",
            new PairRequest(ProviderCode(provider)), CoreJson.Default.PairRequest, CoreJson.Default.PairResponse, ct)
            .ConfigureAwait(false);
        if (string.IsNullOrEmpty(r.Code) || string.IsNullOrEmpty(r.Url))
            throw new ApiException(null, "pairing did not start");
        // A relative URL is resolved against the API base. An absolute URL from the server is kept
        // as it is.
        return new PairStart(r.Code, new Uri(TelronexApi.BaseUri, r.Url));
    }

    private static readonly TimeSpan PairTtl = TimeSpan.FromMinutes(9);
    private readonly List<(Provider Provider, PairStart Start, DateTime Created)> _pending = new();

    /// <summary>A pairing already in flight for this provider is reused while it is fresh; a stale or
    /// missing one starts a new pair.</summary>
    public async Task<PairStart> StartOrReusePairAsync(Provider provider, DateTime? now = null,
        CancellationToken ct = default)
    {
        var t = now ?? DateTime.UtcNow;
        lock (_pending)
        {
            // Stale entries are pruned before the lookup, so a pairing is reused for under 9
            // minutes. One created at 10:00 is dropped at 10:09.
            _pending.RemoveAll(x => t - x.Created >= PairTtl);
            foreach (var x in _pending)
                if (x.Provider == provider) return x.Start;
        }
        // The request runs outside the lock because a lock cannot span an await.
        var started = await StartPairAsync(provider, ct).ConfigureAwait(false);
        lock (_pending) _pending.Add((provider, started, t));
        return started;
    }

    /// <summary>Polls every pending pair until one of them yields a token. Returns null if none resolves
    /// in time.</summary>
    public async Task<string?> WaitAnyPairAsync(CancellationToken ct = default,
        TimeSpan? every = null, TimeSpan? limit = null)
    {
        var deadline = DateTime.UtcNow + (limit ?? TimeSpan.FromMinutes(5));
        while (DateTime.UtcNow < deadline)
        {
            // The wait comes before each poll, including the first. Cancelling ct throws instead
            // of returning null.
            await Task.Delay(every ?? TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            string[] codes;
            // The codes are copied so the lock is not held across the polling awaits.
            lock (_pending) codes = _pending.Select(x => x.Start.Code).ToArray();
            foreach (var c in codes)
            {
                try
                {
                    var p = await _api.GetAsync<PairPoll>("auth/pair/" + Uri.EscapeDataString(c), CoreJson.Default.PairPoll, ct)
                        .ConfigureAwait(false);
                    // The first token wins and clears every pending pairing, so the next start
                    // opens a fresh one.
                    if (!string.IsNullOrEmpty(p.Token)) { lock (_pending) _pending.Clear(); return p.Token; }
                }
                catch (ApiException) { /* try the next */ }
            }
        }
        return null;
    }

    /// <summary>Polls /auth/pair/{code} until the browser finishes the flow (token) or the deadline
    /// passes. Returns the token or null.</summary>
    public async Task<string?> WaitPairAsync(string code, CancellationToken ct = default,
        TimeSpan? every = null, TimeSpan? limit = null)
    {
        var deadline = DateTime.UtcNow + (limit ?? TimeSpan.FromMinutes(5));
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(every ?? TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            try
            {
                var p = await _api.GetAsync<PairPoll>("auth/pair/" + Uri.EscapeDataString(code),
                    CoreJson.Default.PairPoll, ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(p.Token)) return p.Token;
            }
            catch (ApiException) { /* keep polling to the deadline */ }
        }
        return null;
    }
}
