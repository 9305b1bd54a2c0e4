namespace Telronex.Core.I18n;

/// <summary>Outcome of refreshing a catalogue (language list or strings) from <c>api/i18n/*</c>.</summary>
public enum CatalogResult
{
    /// <summary>A new copy was downloaded and cached.</summary>
    Updated,
    /// <summary>The server answered 304: the cached copy stands.</summary>
    NotModified,
    /// <summary>No network, no catalogue, or a bad answer: what was there stays.</summary>
    Failed,
}
