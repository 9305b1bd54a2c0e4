using System.Text.Json.Nodes;

namespace Telronex.Core.Billing
{
    public sealed partial class BillingService
    {
        /// <summary>Price of a checkout line in <paramref name="currency"/> (tax, coupon, trial, renewal), from
        /// <c>GET billing/quote</c>. A refused coupon or an unknown item comes back in <see cref="Quote.Detail"/>.</summary>
        public Task<Quote> QuoteAsync(CheckoutItem it, string currency, CancellationToken ct = default) =>
            _api.GetAsync("billing/quote?" + QuoteQuery(it, currency, it.Coupon), BillJson.Default.Quote, ct);

        /// <summary>Starts a checkout at <paramref name="path"/>: the answer carries the payment URL or reference.</summary>
        private Task<CheckoutOut> Post(string path, JsonObject body, CancellationToken ct) =>
            _api.PostJsonAsync(path, body, BillJson.Default.CheckoutOut, ct);
    }
}
