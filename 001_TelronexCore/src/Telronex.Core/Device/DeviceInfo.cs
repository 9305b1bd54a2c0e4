using System.Text.Json.Nodes;

namespace Telronex.Core.Device;

/// A linked device, identified by a random ID persisted in a file
/// next to the configuration (see <see cref="LoadId"/>).
public sealed record DeviceInfo(string Id, string Name, string Browser, string Ua)
{
    /// Reads the persisted ID from dataDir, or from legacyDir (copying it
    /// into dataDir), and returns it if it is valid. If none is found, it
    /// generates a random UUID and persists it in dataDir.
    public static string LoadId(string dataDir, string? legacyDir = null)
    {
        Directory.CreateDirectory(dataDir);
        string ruta = Path.Combine(dataDir, "device_id");
        string? viejo = legacyDir == null ? null : Path.Combine(legacyDir, "device_id");
        // dataDir is tried first, so the legacy file is read only when the current one is missing,
        // unreadable or invalid.
        foreach (string? p in new[] { ruta, viejo })
        {
            // I/O and permission errors move on to the next candidate.
            try
            {
                if (p != null && File.Exists(p))
                {
                    string v = File.ReadAllText(p).Trim();
                    // An empty, over-long or unsafe ID counts as missing.
                    if (v.Length > 0 && v.Length <= 128 && DeviceLink.SafeId(v))
                    {
                        // Copying lets later calls find the ID without the legacy directory.
                        if (p != ruta) { File.WriteAllText(ruta, v); }
                        return v;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        string id = Guid.NewGuid().ToString();
        // This write is outside the try, so its failure reaches the caller.
        File.WriteAllText(ruta, id);
        return id;
    }
}

/// The server's device quota.
public sealed record DeviceLimit(int Limit, int Used, bool Free);

public sealed record LinkReply(bool Revoked, DeviceLimit Limit, FilesTask? Task);

/// "id" is a number or a string, so it stays a JsonNode and is re-emitted
/// as received.
public sealed record FilesTask(JsonNode Id, string Goal, string Lang)
{
    /// Display form: the id text without the quotes of a JSON string.
    public string IdText => Id is JsonValue v && v.TryGetValue<string>(out string? s)
        ? s
        : Id.ToJsonString();
}

public sealed record FilesStep(
    string Action, JsonObject Args, string Say, bool NeedsApproval);

/// The user's answer to one ask: All only counts with Ok.
public sealed record ServerDecision(long N, bool Ok, bool All)
{
    public Decision Decision => Ok
        ? (All ? Decision.ApproveAll : Decision.Approve)
        : Decision.Refuse;
}

public sealed record TaskState(bool ApproveAll, ServerDecision Decision);
