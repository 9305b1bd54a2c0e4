/*
 * Fetches and updates activation data over HTTP and supplies static timing helpers. The two
 * instance methods share the injected API client and deserialize replies with source-generated
 * JSON metadata. The static helpers compare a stored Unix-millisecond time with the current UTC
 * time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Telronex.Core.Panel;

namespace Telronex.Core.Panel
{
    public sealed class ActivationService
    {
        private readonly TelronexApi _api;
        public ActivationService(TelronexApi api) { _api = api; }

        public Task<ActivationState> StateAsync(CancellationToken ct = default)
        {
            return _api.GetAsync<ActivationState>("api/ui/activation", ActivationJson.Default.ActivationState, ct);
        }

        public Task<ActivationCallback> CallMeAsync(string phone, CancellationToken ct = default)
        {
            // The request body is a JSON object with a single "phone" property set to the given
            // value.
            return _api.PostJsonAsync<ActivationCallback>(
                "api/ui/activation/callback",
                new System.Text.Json.Nodes.JsonObject { ["phone"] = phone },
                ActivationJson.Default.ActivationCallback,
                ct
            );
        }

        /// <summary>
        /// Returns true while the stored time is still in the future. A value from LaterFromNow
        /// stays hidden for 24 hours.
        /// </summary>
        public static bool Hidden(long laterUnixMs) => laterUnixMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public static long LaterFromNow()
        {
            var l = DateTimeOffset.UtcNow; l = l.AddHours(24);
            return l.ToUnixTimeMilliseconds();
        }
        /// <summary>
        /// Each entry pairs a name with an icon string and a flag. Only the first three entries set
        /// the flag to true.
        /// </summary>
        public static readonly (string name, string icon, bool radio)[] Others =
            {("facebook","\uf39f",true),("instagram","\uf16d",true),("telegram","\uf2c6",true),("gmail","\uf0e0",false),("phone","\uf095",false),("widget","\uf4ad",false)};
    }
}
