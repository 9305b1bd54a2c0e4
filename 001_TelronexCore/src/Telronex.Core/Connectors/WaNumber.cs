/*
 * Holds three strings in an immutable record that System.Text.Json reads and writes under the
 * lowercase keys "instance", "state" and "qr".
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Text.Encodings;

namespace Telronex.Core.Connectors;

public sealed record WaNumberQr(
    [property: JsonPropertyName("instance")] string Instance,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("qr")] string Qr);
