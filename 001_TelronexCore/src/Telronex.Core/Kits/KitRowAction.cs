namespace Telronex.Core.Kits;

/// <summary>
/// A declared action on a row: an <c>&lt;a&gt;</c> the viewer renders, not a
/// click it performs. The kit names an action; a human follows the link, and
/// only an admitted request acts.
/// </summary>
/// <param name="Kind">The action's safelisted name — the viewer maps it to a
/// route.</param>
/// <param name="Field">The row field the action parameterizes — substituted
/// into the route, never treated as literal URL text.</param>
public sealed record KitRowAction(string Kind, string Field);
