using System.Text.Json.Nodes;
using Telronex.Core.Api;

namespace Telronex.Core.Billing;

/// <summary>App Store in-app purchases: catalog, order and completion calls against
/// the backend's api/apple/iap endpoints.</summary>
public sealed class AppleIap(TelronexApi api)
{
    public Task<IapCatalog> CatalogAsync(string lang, CancellationToken ct = default) =>
        api.GetAsync("api/apple/iap/catalog?lang=" + Uri.EscapeDataString(lang), IapJson.Default.IapCatalog, ct);

    /// <summary>Orders a product by its App Store product id.</summary>
    public Task<IapOrder> OrderAsync(string productId, CancellationToken ct = default) =>
        OrderAsync(new JsonObject { ["product_id"] = productId }, ct);

    /// <param name="body">The per-feature payload, e.g. the one built by
    /// <see cref="PhoneOrder"/>.</param>
    public Task<IapOrder> OrderAsync(JsonObject body, CancellationToken ct = default) =>
        api.PostJsonAsync("api/apple/iap/order", body, IapJson.Default.IapOrder, ct);

    /// <summary>The 'phone' order payload, in one place so every App sends the same
    /// API payload: a shared order wins, else a line renewal, else a number
    /// purchase; sms sent as 1|0.</summary>
    public static JsonObject PhoneOrder(string number, string country, bool sms, bool renew, string shared)
    {
        var body = new JsonObject { ["kind"] = "phone" };
        // A non-empty shared id wins even when renew is true; number, country and sms are then
        // left out.
        if (!string.IsNullOrEmpty(shared)) body["shared"] = shared;
        else if (renew) body["renew"] = "1";
        else
        {
            body["number"] = number ?? "";
            // Null becomes an empty string rather than a missing field.
            body["country"] = (country ?? "").ToUpperInvariant();
            body["sms"] = sms ? "1" : "0";
        }
        return body;
    }

    /// <summary>Retry only when the backend simply doesn't know the transaction yet
    /// (transaction_not_found), Apple is flaking (5xx/apple_http_*) or there is no
    /// status at all (timeout/transport). Other refusals are definitive.</summary>
    public static bool Retryable(ApiException e)
    {
        if (e.Status is { } st)
            return (int)st >= 500 || e.Detail == "transaction_not_found" || (e.Detail?.StartsWith("apple_http_", StringComparison.Ordinal) ?? false);
        return true; // no status = timeout/transport
    }

    /// <summary>POST api/apple/iap/complete with a patient retry loop. Later = deferred
    /// (backend or Apple flaking, transaction still unknown, or not yet applied);
    /// Refused = definitive. A 401 is not caught and reaches the caller.</summary>
    public async Task<(IapResult Result, IapDone? Body, string? Message)> CompleteAsync(
        string transactionId, string orderId,
        Func<TimeSpan, CancellationToken, Task>? wait = null,
        CancellationToken ct = default)
    {
        // Tests can pass a wait that returns immediately; cancellation reaches it through ct.
        wait ??= Task.Delay;
        var body = new JsonObject { ["transaction_id"] = transactionId };
        if (!string.IsNullOrEmpty(orderId)) body["order_id"] = orderId;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Each attempt posts a fresh copy, so whatever the call does with its node leaves
                // body intact for the next retry.
                var d = await api.PostJsonAsync("api/apple/iap/complete", (JsonObject)body.DeepClone(), IapJson.Default.IapDone, ct).ConfigureAwait(false);
                // A reply that isn't ok is returned as Later at once, without retrying.
                return d.Ok ? (IapResult.Applied, d, null) : (IapResult.Later, d, null);
            }
            catch (ApiException e) when (e.Status != System.Net.HttpStatusCode.Unauthorized)
            {
                if (!Retryable(e)) return (IapResult.Refused, null, e.Detail ?? e.Message);
                // Still-retryable errors after the last wait give up as Later, not Refused.
                if (attempt >= Waits.Length) return (IapResult.Later, null, e.Detail ?? e.Message);
            }
            catch (HttpRequestException ex)
            {
                if (attempt >= Waits.Length) return (IapResult.Later, null, ex.Message);
            }
            // Reached only after a retryable failure with attempt below Waits.Length, so the index
            // stays in range: at most five posts with waits of 2, 5, 10 and 20s between them.
            await wait(Waits[attempt], ct).ConfigureAwait(false);
        }
    }

    /// <summary>Backoff before each retry: 2/5/10/20s = ~37s worst case.</summary>
    public static readonly TimeSpan[] Waits =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20),
    };
}
