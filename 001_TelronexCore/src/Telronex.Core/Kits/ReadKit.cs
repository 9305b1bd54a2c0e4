using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

/// <summary>
/// A manifest's declared write contract — its Phase 2 <c>ops.json</c>, the
/// <em>only</em> thing the host's generic write engine (<c>KitWrite</c>) executes.
/// Pure data: the host owns every query, key map and guard; this just names the
/// entity, the steps and (for creates) the required-field validation. Shipped INSIDE
/// the kit (<c>kits/&lt;name&gt;/ops.json</c>), never seeded into core — the same way
/// reads (<see cref="KitViews"/> / <see cref="KitList"/> / <see cref="KitForm"/>) are
/// all kit-declared. Built by <see cref="KitService.Load"/>; a kit with no ops.json
/// ships <see cref="None"/> (read-only — its commands' <c>mutate</c> steps no-op).
///
/// Steps are raw <see cref="JsonObject"/> rows, VALIDATED here (known <c>op</c>,
/// required per-op props present, literal <c>table</c>/<c>entity</c>) but translated /
/// placeholder-expanded / param-resolved at execute time in <c>KitWrite</c> — the
/// validation is what guarantees the host's fail-closed <c>InvalidOperationException</c>
/// becomes a graceful <see cref="KitForm.LocalError"/> panel instead of a hard error in
/// an interactive surface.
/// </summary>
/// <param name="OnCreate">msgKey per created entity (":name" interpolated), e.g. "created.class".</param>
/// <param name="OnSave">msg key on edit-save.</param>
/// <param name="Validate">Create-only required-field(-max) steps, e.g. [{"op":"require","path":"Name"},{"op":"maxLen","path":"Name","max":30}].</param>
/// <param name="Effects">Step arrays run on create, in order — each array runs in its own savepoint scope so a failing ARRAY rolls back its partial work.</param>
/// <param name="Workflow">The edit step array (same scope-per-array rule); runs for "save", and for operation keys NOT bound by a command's <c>op</c>.</param>
/// <param name="OnDelete">The uniform delete step array: its <c>first</c> row is the keying step, and the whole array runs only after <see cref="DeleteWhen"/> passes (the "not used" gate: one indexed count per kit-declared cross-count relation). Ops must be plain query/keying — no inserts/touch/mutate/message.</param>
/// <param name="DeleteWhen">A "notUsed" clause like "Material?".</param>
public sealed record KitWrites(
    JsonObject OnCreate,                                // msgKey per created entity (":name" interpolated), e.g. "created.class"
    JsonObject OnSave,                                  // msg key on edit-save
    JsonArray Validate,                                 // create-only required-field(-max) steps
    JsonArray Effects,                                  // step arrays run on create, in order — each array runs in its own
                                                        //   savepoint scope (the host's scopeKeys/CloseScope isolation; the
                                                        //   Step.runOnEmpty skip = that scope's empty-ctx short-circuit)
    JsonArray Workflow,                                 // the edit step array (same scope-per-array rule); runs for "save",
                                                        //   and for any operation key NOT bound by a command's `op`
    JsonArray OnDelete,                                 // the uniform delete step array: its FIRST row is the keying step, and
                                                        //   the whole array runs only after DeleteWhen passes (the "not used"
                                                        //   gate: one indexed count per kit-declared cross-count relation).
                                                        //   Ops must be plain query/keying — no inserts/touch/mutate/message.
    string? DeleteWhen                                  // a "notUsed" clause like "Material?"
)
{
    /// <summary>A kit with no ops.json ships this: empty headers, empty steps (its
    /// <c>mutate</c> steps no-op), and no delete semantics.</summary>
    public static readonly KitWrites None = new(null, null, null, null, null, null, null);

    /// <summary>The kit's own <c>ops.json insert</c> placement flag. ``false`` ⇒ the
    /// host's default insert position.</summary>
    public bool InsertTop { get; init; }

    /// <summary>The kit's own translation key for the delete-notification line,
    /// e.g. "TB.q05-007.Delete" — the host's generic <c>DeleteMsgKey(kit, typeKey,
    /// Delete, k.Ops)</c> resolves the active language first then this key's English
    /// fallback: jpg-scan authors its product vocabulary ("Deleted test \"T005\"")
    /// without a core string. Null ⇒ "Deleted \"{name}\"". A MISSING declared key
    /// still raises (kit defect), exactly like opMsgKeys.</summary>
    public string? DeleteMsgKey { get; init; }

    /// <summary>Extra <c>{placeholder}: alias</c> substitutions merged over the
    /// notification's own (e.g. {testId: T005}); values loudly rejected if
    /// directive-bearing (the same injection guard as op params and messages).</summary>
    public JsonObject? DeleteMsgVars { get; init; }

    /// <summary>Edit-only mode's ASK prompts — the kit's analog of the host's
    /// <c>new_photo_module_ask</c> <c>section.ask</c> branch, as DATA: keyed by
    /// canonical option key with an ORDERED list of prompts per option (the list is
    /// the sibling-link repeater — several <c>material</c>/<c>component</c> rows per
    /// test, each with its own ordinal). Host asks each prompt in order ("What
    /// material&lt;n&gt;") under the flow's <c>ask_*</c> source keys — a kit binds an
    /// OPTION / relation VALUE to a host-asked value with the existing FormSources
    /// <c>answer</c> kind (binding reserved <c>@ask</c>), so no reserved POSITION words
    /// exist. Only the mode's applied options may bind an Edit prompt; advisory
    /// options never ask. One mechanism serves all three surfaces: bare-opcode modern
    /// Adjust, modern wizard Edit, classic Adjust.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<KitFormField>> Ask { get; init; }
        = new Dictionary<string, IReadOnlyList<KitFormField>>();
}

/// <summary>
/// A section's create-only cross-aggregate completion, as template DATA (<c>link</c> in
/// the section JSON, e.g. LS1's <c>{"section":"FaceCamera","labelKey":"ls1.0037"}</c>):
/// on a created row the host loads a tiny template screen labeled <c>labelKey</c> — the
/// Linked Material/Mechanical/Electrical/Embedded placeholders, or FaceCamera's iris ring
/// — whose params are pre-set to the new entity. FormSources <c>link</c> bindings seed the
/// CHILDREN's <c>new</c> sections from the new parent id (so each makes a real row — a
/// cross-cascade like FaceCamera's four-way); the completion form's own params carry the
/// rest, so required Text<c>@create</c> inputs join the same wizard.
/// </summary>
/// <param name="Section">The section to open ("new" or "edit").</param>
/// <param name="LabelKey">The localized template label (kit menus.json path).</param>
public sealed record KitLink(string Section, string LabelKey)
{
    /// <summary>An answer option key (create-only "how many?"), e.g. LS1's alignment
    /// "faces": N redirects LOOP with a +1 counter, so the host opens Section N times —
    /// bindings resolve per iteration and params may bind the counter (Bind kind
    /// <c>loop</c>).</summary>
    public string? Count { get; init; }
}

/// <summary>
/// A couplet's SIBLING section pair as DATA (<c>sibling</c> in a couplet marker's
/// section JSON, e.g. QS1's title "sections"): the host creates (or edits) every
/// label-keyed sibling row of <see cref="Group"/> — the +1 templates — titled from its
/// own label, bound to the parent id, and reopens the marker. Edit mode folds
/// ADD/DROP newly named siblings into the same reopen/done flow.
/// </summary>
/// <param name="Group">The label enum group ("title"); its literal option labels are the sibling names.</param>
/// <param name="Sections">The kit fieldsets to build for each sibling, in order (["title","author"]).</param>
public sealed record KitNavGroup(string Group, string LabelKey, IReadOnlyList<string> Sections);
