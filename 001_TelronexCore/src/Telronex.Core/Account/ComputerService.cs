using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telronex.Core.Api;

namespace Telronex.Core.Account;

/// <summary>A task the account's computer ran: its goal, state, steps and whether a recording exists.</summary>
public sealed record ComputerTask(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("goal")] string? Goal,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt,
    [property: JsonPropertyName("steps")] int Steps,
    [property: JsonPropertyName("video")] bool Video);

/// <summary><c>GET api/computer/status</c>: whether the account has a computer, whether it runs, and its tasks.</summary>
public sealed record ComputerStatus(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("running")] bool Running,
    [property: JsonPropertyName("current_task")] ComputerTask? CurrentTask,
    [property: JsonPropertyName("tasks")] List<ComputerTask>? Tasks);

/// <summary>The live view link of the running computer.</summary>
public sealed record ComputerLive(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("url")] string? Url);

/// <summary>
/// Only the tool name is read from each entry.
/// </summary>
public sealed record McpTool([property: JsonPropertyName("name")] string? Name);

/// <summary>An external MCP server the account connected, with the tools it offers.</summary>
public sealed record McpServer(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("last_error")] string? LastError,
    [property: JsonPropertyName("tools")] List<McpTool>? Tools);

public sealed record McpServers([property: JsonPropertyName("servers")] List<McpServer>? Servers);

/// <summary>
/// The account's computer (the agent's remote desktop: state, live view, stop, task recordings) and the
/// external MCP servers whose tools the AI may call.
/// </summary>
public sealed class ComputerService(TelronexApi api)
{
    public Task<ComputerStatus> StatusAsync(CancellationToken ct = default) =>
        api.GetAsync("api/computer/status", AccountJson.Default.ComputerStatus, ct);

    /// <summary>Whether the account has a computer at all; no answer counts as no.</summary>
    public async Task<bool> AvailableAsync(CancellationToken ct = default)
    {
        // Server errors, network errors and TaskCanceledException (a timeout or the caller's
        // cancellation) all count as "no computer"; none of them throws.
        try { return (await StatusAsync(ct).ConfigureAwait(false)).Available; }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>
    /// An empty JSON object is sent because the endpoint takes no fields.
    /// </summary>
    public Task<ComputerLive> LiveAsync(CancellationToken ct = default) =>
        api.PostJsonAsync("api/computer/live", new JsonObject(), AccountJson.Default.ComputerLive, ct);

    public Task StopAsync(CancellationToken ct = default) =>
        api.PostJsonAsync("api/computer/stop", new JsonObject(), AccountJson.Default.JsonElement, ct);

    /// <summary>The recording of a task (webm).</summary>
    public Task<byte[]> VideoAsync(long id, CancellationToken ct = default) =>
        api.GetBytesAsync("api/computer/tasks/" + id.ToString(CultureInfo.InvariantCulture) + "/video", ct);

    /// <summary>"dd/MM HH:mm" in local time; "" when there is no date.</summary>
    public static string When(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) : "";

    public async Task<List<McpServer>> McpServersAsync(CancellationToken ct = default) =>
        (await api.GetAsync("api/mcp/servers", AccountJson.Default.McpServers, ct).ConfigureAwait(false)).Servers ?? [];

    /// <summary>Connects a server; null when it was added, else the reason it was not.</summary>
    public async Task<string?> McpAddAsync(string name, string url, string header, string value, CancellationToken ct = default)
    {
        // Name and URL are sent trimmed.
        var body = new JsonObject { ["name"] = name.Trim(), ["url"] = url.Trim() };
        // The auth pair is sent only when a value is given. A blank header name then defaults to
        // "Authorization", and a header without a value is dropped.
        if (!string.IsNullOrWhiteSpace(value))
        {
            body["auth_header"] = string.IsNullOrWhiteSpace(header) ? "Authorization" : header.Trim();
            body["auth_value"] = value.Trim();
        }
        try
        {
            await api.PostJsonAsync("api/mcp/servers", body, AccountJson.Default.JsonElement, ct).ConfigureAwait(false);
            return null;
        }
        catch (ApiException ex) { return ex.Detail ?? ex.Message; }
        catch (HttpRequestException ex) { return ex.Message; }
    }

    /// <summary>Reconnects to the server and reads its tool list again. A failure is not thrown: the
    /// server keeps it as the row's <see cref="McpServer.LastError"/>.</summary>
    public async Task McpRefreshAsync(long id, CancellationToken ct = default)
    {
        try
        {
            // Errors are swallowed; the outcome is read back from the server list as LastError.
            await api.PostJsonAsync("api/mcp/servers/" + id.ToString(CultureInfo.InvariantCulture) + "/refresh", new JsonObject(),
                AccountJson.Default.JsonElement, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException) { }
    }

    public Task McpDeleteAsync(long id, CancellationToken ct = default) =>
        api.DeleteAsync("api/mcp/servers/" + id.ToString(CultureInfo.InvariantCulture), ct);
}
