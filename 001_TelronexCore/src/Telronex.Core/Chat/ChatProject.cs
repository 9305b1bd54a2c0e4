using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>One chat project, by name and creation time.</summary>
public sealed record ChatProject([property: JsonPropertyName("name")] string Name,
                                 [property: JsonPropertyName("created_at")] string CreatedAt);

/// <summary>The project list, wrapped in its named envelope.</summary>
public sealed record ChatProjects([property: JsonPropertyName("projects")] List<ChatProject> Projects);
