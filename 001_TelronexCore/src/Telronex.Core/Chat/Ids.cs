/*
 * Immutable records that describe JSON payloads, with each property bound by JsonPropertyName to a
 * fixed lowercase key that System.Text.Json reads and writes regardless of the C# name. Several
 * records only wrap another: ApprovalOut carries a Decision, ProfileFotosMe holds ProfileFotos
 * under "profile", KnowledgeDocs holds a list of KnowledgeDoc, and RemoteTask nests an Awaiting.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Args maps strings to strings, so a non-string JSON value inside "args" makes deserialization
/// throw.
/// </summary>
public sealed record Awaiting([property: JsonPropertyName("n")] int N, [property: JsonPropertyName("action")] string Action, [property: JsonPropertyName("say")] string Say, [property: JsonPropertyName("args")] Dictionary<string, string> Args);

public sealed record Decision([property: JsonPropertyName("ok")] bool Ok);

/// <summary>
/// Result and Awaiting are nullable, so a missing or null "result" or "awaiting" key deserializes
/// to null.
/// </summary>
public sealed record RemoteTask([property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("steps")] List<RemoteStep> Steps, [property: JsonPropertyName("result")] string? Result, [property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("awaiting")] Awaiting? Awaiting);

public sealed record ApprovalOut([property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("decision")] Decision Decision);

/// <summary>
/// With no JsonPropertyName attributes, PanelItem's JSON keys come from the property names and
/// whatever naming policy the serializer options set.
/// </summary>
public sealed record PanelItem(string Id, string Label, string Url);

public sealed record ProfileFotos([property: JsonPropertyName("fotos")] List<string> Fotos, [property: JsonPropertyName("avatar_url")] string? AvatarUrl);

public sealed record ProfileFotosMe([property: JsonPropertyName("profile")] ProfileFotos Profile);

public sealed record KnowledgeDoc([property: JsonPropertyName("filename")] string FileName, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("original_name")] string OriginalName);

public sealed record KnowledgeDocs([property: JsonPropertyName("documents")] List<KnowledgeDoc> Documents);
