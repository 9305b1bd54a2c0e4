/*
 * Wraps the billing endpoints of the API client and formats prices, dates and fiscal labels for
 * display in the visitor's language. Static helpers pick the price currency from the billing
 * country and lay out amounts and dates using the language's culture. Instance methods build query
 * strings or JSON bodies and send them through the shared TelronexApi instance. PayAsync sends a
 * purchase to a provider-specific checkout endpoint. It goes to the card (Stripe) checkout instead
 * when no provider matches or when a provider's reply asks for Stripe. PayOptionsAsync decides
 * which payment methods are offered for a purchase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Billing
{
    // ── Serviço ────────────────────────────────────────────────────────────
    /// <summary>Faturação: planos, recargas, pagamentos, extracto e reembolsos.</summary>
    public sealed partial class BillingService
    {
        /// <summary>
        /// The same four codes that CurrencyOf can return; CurrencyOf also returns "" for an
        /// invalid country.
        /// </summary>
        public static readonly string[] Currencies = { "EUR", "USD", "GBP", "BRL" };
        /// <summary>
        /// Every request in this class goes through this client, which is supplied by the
        /// constructor.
        /// </summary>
        private readonly TelronexApi _api;

        public BillingService(TelronexApi api) => _api = api;

        /// <summary>Nível do plano (0 = desconhecido; 9 = vitalício ou admin).</summary>
        public static int Rank(string? plan) => (plan ?? "").ToLowerInvariant() switch
        {
            "starter" or "basic" => 1,
            "growth" => 2,
            "pro" => 3,
            "lifetime" or "admin" => 9,
            _ => 0,
        };

        /// <summary>Moeda do preço pelo país de faturação; "" se o país não tiver dois caracteres.</summary>
        public static string CurrencyOf(string? country)
        {
            // Input is uppercased first, so "pt" and "PT" give the same result; null becomes ""
            // and fails the length check below.
            var c = (country ?? "").ToUpperInvariant();
            if (c.Length != 2) return "";
            if (c == "BR") return "BRL";
            // The UK and the Crown dependencies and Gibraltar price in pounds; Brazil was already
            // handled above.
            if (c == "GB" || c == "GG" || c == "JE" || c == "IM" || c == "GI") return "GBP";
            string[] eur = { "PT","ES","FR","DE","IT","NL","BE","LU","IE","AT","FI","GR","CY","MT","SI","SK","EE","LV","LT","HR","AD","MC","SM","VA","ME","XK","CH","LI","NO","IS","SE","DK","PL","CZ","HU","RO","BG","AL","RS","BA","MK","MD","UA" };
            // Anything not listed falls back to dollars, e.g. "JP" gives "USD", while "USA"
            // already returned "" for having three characters.
            return Array.Exists(eur, x => x == c) ? "EUR" : "USD";
        }

        /// <summary>
        /// Every number and date formatter below takes its culture from the language through this
        /// method.
        /// </summary>
        public static CultureInfo Culture(Lang lang) => lang.Culture;

        /// <summary>Número como se lê no país — em pt/es sem separador de milhares abaixo de 10 000.</summary>
        public static string Num(double n, Lang lang)
        {
            var ci = Culture(lang);
            // Whole values use N0 and others N2, so 5 prints as "5" and 5.25 keeps two decimals.
            var s = n.ToString(n % 1 == 0 ? "N0" : "N2", ci);
            // Only Portuguese and Spanish drop grouping, and only below 10000 in absolute value:
            // 1234 prints without a group separator, while 12345 keeps it.
            if ((lang == Lang.Pt || lang == Lang.Es) && Math.Abs(n) < 10000)
                s = s.Replace(ci.NumberFormat.NumberGroupSeparator, "");
            return s;
        }

        /// <summary>Montante na moeda da região: símbolo no lado certo do país.</summary>
        public static string Money(double v, string? currency, Lang lang)
        {
            // A null or empty currency is shown as euros; other codes are uppercased, so "gbp"
            // matches the switch below.
            var cur = string.IsNullOrEmpty(currency) ? "EUR" : currency.ToUpperInvariant();
            var num = Num(v, lang);
            // For Spanish, GBP and BRL show their ISO code instead of the symbol; unknown
            // currencies show their own code.
            var sym = cur switch
            {
                "USD" => lang.Code == "en" ? "US$" : "US$",
                "GBP" => lang.Code == "es" ? "GBP" : "£",
                "BRL" => lang.Code == "es" ? "BRL" : "R$",
                "EUR" => "€",
                _ => cur,
            };
            // English puts the symbol directly before the number ("£12"), "br" puts it before with
            // a space ("R$ 12"), and every other language puts it after with a space ("12 €").
            return lang.Code switch
            {
                "en" => sym + num,
                "br" => sym + " " + num,
                _ => num + " " + sym,
            };
        }

        /// <summary>Nome do fiscal ID na língua do visitante: NIF/CIF/CPF/CNPJ conforme o país; VAT nos países UE; EIN nos US. Começa por maiúscula.</summary>
        public static string TaxIdName(string? country, Lang lang)
        {
            // Capitalises the first letter; it is only applied to the non-empty literals below, so
            // s[0] always exists.
            string Up(string s) => char.ToUpperInvariant(s[0]) + s.Substring(1);
            var c = (country ?? "").ToUpperInvariant();
            // Country-specific names are checked before the VAT list, so PT and ES never reach the
            // EU branch.
            switch (c)
            {
                case "PT": return "NIF";
                case "BR": return "CPF/CNPJ";
                case "ES": return "NIF/CIF";
                case "US": return Up(lang == Lang.En ? "Tax ID (EIN)" : "número fiscal (EIN)");
            }
            var eu = new[] { "AT","BE","BG","HR","CY","CZ","DK","EE","FI","FR","DE","GR","HU","IE","IT","LV","LT","LU","MT","NL","PL","RO","SK","SI","SE" };
            // GB is added to the EU list here, so a British address is also labelled with the VAT
            // name.
            if (c == "GB" || Array.Exists(eu, x => x == c))
                return Up(lang.Code switch { "en" => "VAT number", "br" => "número de IVA (VAT)", _ => "número de IVA" });
            // Fallback for any other country, e.g. "JP" in Portuguese gives "Número fiscal".
            return Up(lang == Lang.En ? "tax ID" : "número fiscal");
        }

        /// <summary>Data de calendário do servidor: timestamp → data local do visitante (relógios diferentes não mudam o dia do checkout).</summary>
        public static DateTime? When(System.Text.Json.JsonElement? e)
        {
            // No element means no date.
            if (!e.HasValue) return null;
            var el = e.Value;
            // A number is read as Unix seconds; a fractional number fails TryGetInt64, is not a
            // string either, and so gives null.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
                return DateTimeOffset.FromUnixTimeSeconds(n).LocalDateTime;
            // String values go through the string overload; any other JSON kind (null, object,
            // bool) gives null.
            return el.ValueKind == JsonValueKind.String ? When(el.GetString()) : null;
        }

        public static DateTime? When(string? s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // A bare yyyy-MM-dd date gets a 12:00 time and no time-zone conversion, so it is kept
            // as the calendar day it names.
            if (s.Length <= 10 && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.AddHours(12);
            // Other strings are parsed as full timestamps; a timestamp without an offset is taken
            // as UTC, then converted to local time. Unparsable text gives null.
            return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var x) ? x.LocalDateTime : null;
        }

        /// <summary>
        /// English gives day month year; other languages insert the literal "de" between the parts,
        /// with month names from the language's culture.
        /// </summary>
        public static string LongDate(DateTime d, Lang lang) => d.ToString(lang == Lang.En ? "d MMMM yyyy" : "d 'de' MMMM 'de' yyyy", Culture(lang));

        public static string ShortDate(DateTime d, Lang lang) => d.ToString("dd/MM/yyyy", Culture(lang));

        public Task<BillStatus> StatusAsync(CancellationToken ct = default) => _api.GetAsync("billing/status", BillJson.Default.BillStatus, ct);
        public Task<BillUsage> UsageAsync(CancellationToken ct = default) => _api.GetAsync("billing/usage", BillJson.Default.BillUsage, ct);

        public async Task<List<Invoice>> InvoicesAsync(CancellationToken ct = default)
        {
            // A missing invoice list in the reply becomes an empty list, so callers never receive
            // null.
            var j = await _api.GetAsync("billing/invoices", BillJson.Default.InvoicesOut, ct).ConfigureAwait(false);
            return j.Invoices ?? new();
        }

        public Task<PayMethods> MethodsAsync(CancellationToken ct = default) => _api.GetAsync("billing/my-methods", BillJson.Default.PayMethods, ct);

        public async Task<(string Email, BillingDetails Profile)> DetailsAsync(CancellationToken ct = default)
        {
            var p = await _api.GetAsync("profile/me", BillJson.Default.ProfileBillingOut, ct).ConfigureAwait(false);
            // A missing profile becomes an all-null BillingDetails, so callers can read its fields
            // without a null check.
            return (p.Email, p.Profile ?? new BillingDetails(null, null, null, null, null, null, null, null));
        }

        public Task SaveDetailsAsync(BillingDetails b, CancellationToken ct = default)
        {
            // Every field is always sent, with nulls turned into "" and values trimmed; the
            // country goes under the key "pais".
            var body = new JsonObject
            {
                ["billing_type"] = b.IsCompany ? "company" : "individual",
                ["company_name"] = (b.Company ?? "").Trim(),
                ["tax_id"] = (b.TaxId ?? "").Trim(),
                ["billing_address"] = (b.Address ?? "").Trim(),
                ["billing_city"] = (b.City ?? "").Trim(),
                ["billing_postal"] = (b.Postal ?? "").Trim(),
                ["pais"] = (b.Country ?? "").Trim(),
            };
            // real_name is only included for individuals with a non-blank name; for companies the
            // key is left out.
            if (!b.IsCompany && !string.IsNullOrWhiteSpace(b.Name)) body["real_name"] = b.Name!.Trim();
            // The reply is parsed as a raw JSON element and not exposed, because the method
            // returns a plain Task.
            return _api.PutJsonAsync("profile/me", body, BillJson.Default.JsonElement, ct);
        }

        /// <summary>
        /// Cur adds "?currency=X" as the first query parameter, or nothing when no currency is
        /// given.
        /// </summary>
        public Task<Plans> PlansAsync(string? currency, CancellationToken ct = default) =>
            _api.GetAsync("billing/plans" + Cur(currency, "?"), BillJson.Default.Plans, ct);

        public async Task<int?> FreeInteractionsAsync(CancellationToken ct = default)
        {
            // Requests plans without a currency and keeps only the free-interaction count.
            var p = await _api.GetAsync("billing/plans", BillJson.Default.Plans, ct).ConfigureAwait(false);
            return p.FreeInteractions;
        }

        public Task<Packs> PacksAsync(string? currency, CancellationToken ct = default) =>
            _api.GetAsync("billing/topups" + Cur(currency, "?"), BillJson.Default.Packs, ct);

        /// <summary>
        /// Produces "" for a null or empty currency; otherwise sep decides whether the parameter
        /// starts the query ("?") or continues it ("&amp;").
        /// </summary>
        private static string Cur(string? currency, string sep) =>
            string.IsNullOrEmpty(currency) ? "" : $"{sep}currency={currency}";

        /// <summary>Cancela a assinatura. Devolve o fim do ciclo pago, se houver.</summary>
        public async Task<DateTime?> CancelAsync(CancellationToken ct = default)
        {
            // The request body is an empty object; CancelAt goes through When, so a missing end of
            // the paid period gives null.
            var c = await _api.PostJsonAsync("billing/cancel-subscription", new JsonObject(), BillJson.Default.CancelOut, ct).ConfigureAwait(false);
            return When(c.CancelAt);
        }

        /// <summary>Portal da Stripe (cartão, fatura).</summary>
        public async Task<string> PortalAsync(CancellationToken ct = default)
        {
            var p = await _api.PostJsonAsync("billing/create-portal-session", new JsonObject(), BillJson.Default.CheckoutOut, ct).ConfigureAwait(false);
            // Returns the session URL from the reply for the caller to open.
            return p.Url;
        }

        // ── Extracto ───────────────────────────────────────────────────────
        /// <summary>
        /// Extracto: today | week | month | custom (com datas) | total, 20 movimentos por página.
        /// </summary>
        public Task<Statement> StatementAsync(string range, int page, string? channel, DateTime? from, DateTime? to, CancellationToken ct = default) =>
            StatementAsync(range, page, channel, from, to, null, null, ct);

        /// <summary>Extracto de um fluxo (workflow) concreto — por id ou, à falta dele, pelo nome.</summary>
        public Task<Statement> StatementAsync(string range, int page, string? channel, DateTime? from, DateTime? to, string? workflowId, string? workflowName, CancellationToken ct = default)
        {
            // The page size is fixed at 20, and the range is escaped because it comes straight
            // from the caller.
            var q = $"range={Uri.EscapeDataString(range)}&page={page}&page_size=20";
            if (!string.IsNullOrEmpty(channel)) q += "&channel=" + Uri.EscapeDataString(channel);
            // A workflow id takes precedence, and the name is only sent when there is no id, so
            // both parameters are never sent together.
            if (!string.IsNullOrEmpty(workflowId)) q += "&workflow_id=" + Uri.EscapeDataString(workflowId);
            else if (!string.IsNullOrEmpty(workflowName)) q += "&workflow=" + Uri.EscapeDataString(workflowName);
            // Dates are only added for the custom range and only when both are present; a custom
            // range with a missing date is sent without from_date or to_date.
            if (range == "custom" && from is DateTime f && to is DateTime t)
                q += $"&from_date={f:yyyy-MM-dd}&to_date={t:yyyy-MM-dd}";
            return _api.GetAsync("billing/statement?" + q, BillJson.Default.Statement, ct);
        }

        /// <summary>Tipos de movimento conhecidos.</summary>
        public static readonly string[] Kinds = { "visitor", "api", "q", "draft", "chat", "vehicle", "call", "site", "tool", "booking", "field", "image", "task", "email", "notify", "lead", "routine", "summary", "meeting", "fill", "inbox", "newsletter", "code", "search", "download", "share", "view", "copy", "replay", "panel", "panel_voice", "panel_languages", "panel_file", "panel_website", "panel_media", "panel_photo", "imagegen", "transcript", "speech" };
        /// <summary>
        /// Used by KindOf for items whose kind is not recognised; every value here is also an entry
        /// of Kinds. Lookups are case-sensitive, and channels not listed resolve to "task".
        /// </summary>
        private static readonly Dictionary<string, string> ChannelKind = new()
        {
            ["n8n"] = "api", ["make"] = "api", ["zapier"] = "api", ["whatsapp"] = "chat", ["telegram"] = "chat",
            ["widget"] = "visitor", ["web"] = "visitor", ["web_chat"] = "visitor", ["api"] = "api", ["assistant_wa"] = "chat",
            ["app"] = "q", ["extension"] = "task", ["browser_agent"] = "task", ["alexa"] = "q", ["voice"] = "call",
            ["tesla_data"] = "vehicle", ["tesla_cmd"] = "vehicle", ["tesla_wake"] = "vehicle", ["classifier"] = "task",
            ["email"] = "q", ["notification"] = "notify", ["code"] = "code", ["clair_inbox"] = "inbox", ["newsletter"] = "newsletter",
            ["routine"] = "routine", ["crm"] = "fill", ["brain_link"] = "site", ["summary"] = "booking", ["profile_improve"] = "field",
            ["preview"] = "q", ["mcp"] = "tool", ["landing"] = "visitor", ["other"] = "task",
        };
        /// <summary>Canais conhecidos, para o filtro por canal.</summary>
        public static readonly string[] NamedChannels = { "whatsapp", "telegram", "widget", "web", "web_chat", "brain_link", "api", "app", "extension", "crm", "browser_agent", "alexa", "assistant_wa", "voice", "tesla_data", "tesla_cmd", "tesla_wake", "classifier", "summary", "profile_improve", "preview", "code", "clair_inbox", "notification", "newsletter", "routine", "mcp", "landing", "other", "email", "n8n", "make", "zapier", "computer", "web_search", "mcp_tool", "compute", "tv", "email_autopilot", "panel", "suggestions", "booking", "sdk", "sdk_flutter", "sdk_ios", "sdk_android", "sdk_rn", "sdk_android_tv", "sdk_fire_tv", "sdk_vega", "sdk_tizen", "sdk_webos", "sdk_vidaa", "sdk_tvos", "sdk_roku" };

        public static string KindOf(StatementItem it)
        {
            // Takes Kind, or Detail when Kind is null, keeps the part before the first colon and
            // lowercases it. For example, Detail "Chat:123" gives "chat". Kind "foo" with channel
            // "telegram" gives "chat", and with channel "tv" gives "task".
            var head = (it.Kind ?? it.Detail ?? "").Split(':')[0].ToLowerInvariant();
            // Tipo desconhecido: deduz-se pelo canal.
            if (!Array.Exists(Kinds, k => k == head)) return ChannelKind.GetValueOrDefault(it.Channel ?? "", "task");
            return head;
        }

        /// <summary>
        /// Inserts a space after each run of three digits that has another digit after it, counting
        /// from the left: "1234567" becomes "123 456 7".
        /// </summary>
        public static string Groups(string s) => Regex.Replace(s, @"(\d{3})(?=\d)", "$1 ");

        public static string? CleanCoupon(string typed)
        {
            // Trims and uppercases, then accepts only 2 to 40 letters, digits, underscores or
            // hyphens: " save-10 " gives "SAVE-10", while "a" or a code with spaces inside gives
            // null.
            var c = typed.Trim().ToUpperInvariant();
            return Regex.IsMatch(c, @"^[A-Z0-9_-]{2,40}$") ? c : null;
        }

        // ── Compra ──────────────────────────────────────────────────────────
        /// <summary>Total a cobrar segundo a cotação; null se não houver cotação ou se esta trouxer erro.</summary>
        public async Task<double?> ChargeTotalAsync(CheckoutItem it, string chargeCurrency, CancellationToken ct = default)
        {
            var q = await QuoteAsync(it, chargeCurrency, ct).ConfigureAwait(false);
            // A quote carrying Detail counts as an error, so its total is ignored and null is
            // returned.
            return q is null || q.Detail is not null ? null : q.Total;
        }

        public async Task<CheckoutOut> PayAsync(CheckoutItem it, string via, string currency, string? mbwayPhone, CancellationToken ct = default)
        {
            CheckoutOut r;
            // Via values of the form "ifthenpay:method" pass the text after the prefix as the
            // method, e.g. "ifthenpay:mbway" sends method "mbway".
            if (via.StartsWith("ifthenpay:", StringComparison.Ordinal))
            {
                var b = Body(it, currency);
                // O método vem depois do prefixo "ifthenpay:".
                b["method"] = via.Substring("ifthenpay:".Length);
                // The phone is only added when one was given, and it is trimmed.
                if (!string.IsNullOrEmpty(mbwayPhone)) b["phone"] = mbwayPhone!.Trim();
                r = await Post("billing/ifthenpay/checkout", b, ct).ConfigureAwait(false);
            }
            else if (via == "paypal")
            {
                var b = Body(it, currency);
                // For plans, PayPal also gets with_trial next to the trial flag that Body already
                // set; top-ups and numbers get neither.
                if (it.IsPlan) b["with_trial"] = it.Trial;
                r = await Post("billing/paypal/checkout", b, ct).ConfigureAwait(false);
            }
            else if (via is "binancepay" or "nowpayments")
            {
                // The crypto endpoint serves both providers and tells them apart by the provider
                // field; the trial flag set by Body for plans is removed.
                var b = Body(it, currency);
                b["provider"] = via;
                b.Remove("trial");
                r = await Post("billing/crypto/checkout", b, ct).ConfigureAwait(false);
            }
            else if (via == "mercadopago")
            {
                var b = Body(it, currency);
                // Mercado Pago never receives a trial flag.
                b.Remove("trial");
                // Só o número de telefone leva a moeda.
                if (!it.IsPhone) b.Remove("currency");
                r = await Post("billing/mercadopago/checkout", b, ct).ConfigureAwait(false);
            }
            else if (via == "revolutpay")
            {
                // Revolut Pay receives the same body without the trial flag.
                var b = Body(it, currency);
                b.Remove("trial");
                r = await Post("billing/revolut/checkout", b, ct).ConfigureAwait(false);
            }
            else
            {
                // Cartão (Stripe).
                return await CardAsync(it, currency, ct).ConfigureAwait(false);
            }

            // O fornecedor pode delegar o pagamento no cartão (Stripe).
            return r.Delegate == "stripe" ? await CardAsync(it, currency, ct).ConfigureAwait(false) : r;
        }

        /// <summary>Verifica se a conta pode pedir reembolso.</summary>
        public Task<RefundCheck> RefundCheckAsync(CancellationToken ct = default) =>
            _api.GetAsync("billing/refund-check", BillJson.Default.RefundCheck, ct);

        /// <summary>Pedido de reembolso.</summary>
        public Task<RefundResult> RefundRequestAsync(CancellationToken ct = default) =>
            _api.PostJsonAsync("billing/refund-request", new JsonObject(), BillJson.Default.RefundResult, ct);

        /// <summary>Nome do método de pagamento — "" se não houver; o cartão vem traduzido.</summary>
        public static string RefundMethod(string? method, Lang lang) => method switch
        {
            null or "" => "",
            "mbway" => "MB WAY",
            "multibanco" => "Multibanco",
            "googlepay" => "Google Pay",
            "applepay" => "Apple Pay",
            "pix" => "PIX",
            "revolutpay" => "Revolut Pay",
            "paypal" => "PayPal",
            "stripe" => Strings.Get(lang, "bill.rf_card"),
            _ => method,
        };

        /// <summary>Motivo da recusa — a chave i18n se a tiver; {d} preenche a data limite e {u} o uso.</summary>
        public static string RefundReason(string? reason, string deadline, string used, Lang lang)
        {
            // The translated text is only used when the reason is one of the four known codes and
            // the language has the key. Any other reason is returned as it came, and a null reason
            // becomes "".
            var key = reason != null && Strings.Has(lang, "bill.rf_" + reason) &&
                (reason is "window" or "renewal" or "usage" or "no_payment");
            // {d} and {u} are replaced in the translated text, e.g. an "usage" message gets the
            // used amount in place of {u}.
            return key
                ? Strings.Get(lang, "bill.rf_" + reason).Replace("{d}", deadline).Replace("{u}", used)
                : reason ?? "";
        }

        /// <summary>
        /// Phone wins over plan, so an item marked as both counts as "phone"; anything else is a
        /// top-up.
        /// </summary>
        private static string KindOf(CheckoutItem it) => it.IsPhone ? "phone" : it.IsPlan ? "plan" : "topup";
        /// <summary>
        /// Builds the panel path of the phone integration page for the given language.
        /// </summary>
        public static string PhoneBack(Lang lang) => "/panel/" + Strings.Code(lang) + "/integrations/phone";

        public static JsonObject PhoneBody(CheckoutItem it, string? currency)
        {
            // Used both by CardAsync and by Body, so card and other checkouts send the same phone
            // fields; without an explicit Back, the return path is the Portuguese panel page.
            var b = new JsonObject
            {
                ["kind"] = "phone",
                ["number"] = it.Number ?? "",
                ["country"] = it.Country ?? "",
                // back = para onde volta depois de pagar
                ["back"] = it.Back ?? PhoneBack(Lang.Pt),
            };
            // Renew and SMS are sent as 1 only when set; otherwise the keys are left out.
            if (it.Renew) b["renew"] = 1;
            if (it.Sms) b["sms"] = 1;
            if (!string.IsNullOrEmpty(it.Shared)) b["shared"] = it.Shared;
            if (!string.IsNullOrEmpty(currency)) b["currency"] = currency;
            return b;
        }

        /// <summary>
        /// Picks the Stripe endpoint and body by item type: phone number, top-up pack, or plan
        /// (team or personal).
        /// </summary>
        private Task<CheckoutOut> CardAsync(CheckoutItem it, string? currency, CancellationToken ct)
        {
            string path;
            JsonObject b;
            if (it.IsPhone)
            {
                path = "billing/phone/stripe-checkout";
                b = PhoneBody(it, currency);
            }
            else if (!it.IsPlan)
            {
                path = "billing/topup-checkout";
                // Card top-ups send only the pack id and currency, without the "kind" field that
                // Body adds.
                b = new JsonObject { ["pack_id"] = it.Id };
                if (!string.IsNullOrEmpty(currency)) b["currency"] = currency;
            }
            else
            {
                // Team plans use their own checkout; any period other than "yearly" is sent as
                // "monthly".
                path = it.IsTeam ? "billing/teams/checkout" : "billing/create-checkout-session";
                b = new JsonObject
                {
                    // trial e with_trial levam o mesmo valor
                    ["plan_id"] = it.Id,
                    ["trial"] = it.Trial,
                    ["with_trial"] = it.Trial,
                    ["period"] = it.Period == "yearly" ? "yearly" : "monthly",
                };
                // Coupon and currency are only added when non-empty.
                if (!string.IsNullOrEmpty(it.Coupon)) b["coupon_code"] = it.Coupon;
                if (!string.IsNullOrEmpty(currency)) b["currency"] = currency;
            }
            return Post(path, b, ct);
        }

        /// <summary>Corpo da compra (plano, recarga ou número) — partilhado pelos métodos que não são o cartão.</summary>
        private static JsonObject Body(CheckoutItem it, string currency)
        {
            // Unlike CardAsync, each body carries a "kind" field, and plan bodies have trial but
            // no with_trial; PayAsync adds or removes fields per provider afterwards.
            JsonObject b = it.IsPhone ? PhoneBody(it, currency) : !it.IsPlan
                ? new JsonObject { ["kind"] = "topup", ["pack_id"] = it.Id }
                : new JsonObject { ["kind"] = "plan", ["plan_id"] = it.Id, ["period"] = it.Period == "yearly" ? "yearly" : "monthly", ["trial"] = it.Trial };
            // Coupons only apply to plans; for phone numbers, PhoneBody has already set the
            // currency, and the next line writes the same value again.
            if (it.IsPlan && !string.IsNullOrEmpty(it.Coupon)) b["coupon_code"] = it.Coupon;
            if (!string.IsNullOrEmpty(currency)) b["currency"] = currency;
            return b;
        }

        /// <summary>Estado de um pagamento ifthenpay pela referência da encomenda.</summary>
        public async Task<string> OrderStatusAsync(string order, CancellationToken ct = default)
        {
            // The order reference is escaped because it is put into the query string.
            var r = await _api.GetAsync("billing/ifthenpay/status?order=" + Uri.EscapeDataString(order), BillJson.Default.OrderStatusOut, ct).ConfigureAwait(false);
            return r.Status;
        }

        // ── Grelha do pagamento: o que dá para pagar e o total ──────────────

        private static string QuoteQuery(CheckoutItem it, string currency, string? coupon)
        {
            // Builds the query string for a quote. Phone items send number, country and the
            // optional flags; plans send the id, the period as given and the trial flag; top-ups
            // send only the pack id.
            var q = "kind=" + KindOf(it) + "&currency=" + Uri.EscapeDataString(currency);
            if (it.IsPhone) q += "&number=" + Uri.EscapeDataString(it.Number ?? "") + "&country=" + Uri.EscapeDataString(it.Country ?? "")
                     + (it.Renew ? "&renew=1" : "") + (it.Sms ? "&sms=1" : "")
                     + (string.IsNullOrEmpty(it.Shared) ? "" : "&shared=" + Uri.EscapeDataString(it.Shared));
            else if (it.IsPlan) q += $"&plan_id={Uri.EscapeDataString(it.Id!)}&period={it.Period}&trial={(it.Trial != false ? 1 : 0)}"
                     + (string.IsNullOrEmpty(coupon) ? "" : "&coupon_code=" + Uri.EscapeDataString(coupon!));
            else q += "&pack_id=" + Uri.EscapeDataString(it.Id!);
            return q;
        }

        /// <summary>
        /// Options are fetched for the item's kind and currency; a missing list becomes empty.
        /// </summary>
        public async Task<List<PayOption>> PayOptionsAsync(CheckoutItem it, string currency, bool trial, CancellationToken ct = default)
        {
            // Apple Pay pelo ifthenpay fica de fora.
            var all = ((await _api.GetAsync("billing/pay-options?kind=" + KindOf(it) + Cur(currency, "&"), BillJson.Default.PayOptionsOut, ct).ConfigureAwait(false)).Options ?? new())
                .Where(o => !(o.Provider == "ifthenpay" && o.Method == "applepay")).ToList();
            // Com teste grátis só ficam Stripe e PayPal.
            return trial ? all.Where(o => o.Provider is "stripe" or "paypal").ToList() : all;
        }
    }
}
