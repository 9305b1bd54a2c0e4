namespace Telronex.Core.Connectors;

/// <summary>One credential field a connector's setup screen asks for.</summary>
public sealed record ConnectorField(
    string Id,
    string Label,
    string Placeholder,
    bool Secret = true,
    bool Url = false);
