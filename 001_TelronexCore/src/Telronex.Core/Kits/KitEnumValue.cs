namespace Telronex.Core.Kits;

/// <summary>Um valor de um enum do layout: value + labelKey do kit-i18n + cor.</summary>
public sealed record KitEnumValue(string Value, string? LabelKey, string? Color);
