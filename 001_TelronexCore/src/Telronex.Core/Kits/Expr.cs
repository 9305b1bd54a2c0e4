/*
 * Evaluates a small JS-like expression language over JSON documents. A recursive-descent Parser
 * turns each expression string into a tree of Node objects, which is cached per exact text in a
 * shared dictionary and then walked against a KitExprContext on every call. Each Node's Eval
 * passes along an Env scope chain that carries the current item (`it`) and any bound lambda
 * parameters. The Js helpers supply the JS-style coercion, truthiness, loose equality and ordering
 * that operators and functions share. Calls are looked up by name at evaluation time: list
 * functions go to Over, which runs lambda arguments per element, and other names go to built-ins
 * or kit helper expressions.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Telronex.Core.I18n;

namespace Telronex.Core.Kits;

/// <summary>
/// The kits expression language. Not C#, not JS: a pure expression over a datum's document.
/// Parse once, cache the AST, walk it per call. A bad expression is a `FormatException` at parse
/// (so a kit that ships one fails at load); `eval` returns null on a value error (division by zero,
/// an OOB index) or an unparsable expression.
/// </summary>
public static class KitExpr
{
    /// <summary>
    /// Process-wide cache from exact expression text (ordinal, so differing whitespace or case
    /// makes separate entries) to its parsed tree; a factory that throws adds no entry, so an
    /// unparsable expression is parsed again on each call.
    /// </summary>
    static readonly ConcurrentDictionary<string, Node> Cache = new(StringComparer.Ordinal);

    /// <summary>Evaluate an expression against the context. Returns null on an evaluation error.</summary>
    public static JsonNode? Eval(string expr, KitExprContext ctx)
    {
        Node node;
        // A parse error becomes null here rather than propagating, so a caller cannot tell a bad
        // expression from a value that is null; Check is the way to get the message.
        try { node = Cache.GetOrAdd(expr, static e => new Parser(e).ParseAll()); }
        catch (FormatException) { return null; }
        // The root scope's `it` is the context's It when set, otherwise the record. A
        // FormatException raised during evaluation, such as an unknown function name, also becomes
        // null.
        try { return node.Eval(ctx, new Env(ctx.It ?? ctx.Record)); }
        catch (FormatException) { return null; }
    }

    /// <summary>Parse-check an expression for bootstrap validation: returns the parse error message, or null when it
    /// parses.</summary>
    public static string? Check(string expr)
    {
        // Shares the Eval cache, so a successful check also fills it; function names are only
        // resolved at evaluation, so an expression calling an unknown function still passes this
        // check.
        try { Cache.GetOrAdd(expr, static e => new Parser(e).ParseAll()); return null; }
        catch (FormatException ex) { return ex.Message; }
    }

    /// <summary>JS-flavoured numeric coercion for host callers.</summary>
    public static double Num(JsonNode? v) => Js.Num(v);

    /// <summary>JS truthiness for host callers.</summary>
    public static bool Truthy(JsonNode? v) => Js.Truthy(v);

    /// <summary>
    /// Used for kit helpers, which run inside an outer Eval; it lets a FormatException propagate,
    /// so the outer Eval's catch is what turns it into null.
    /// </summary>
    internal static JsonNode? EvalNode(string expr, KitExprContext c, Env it) =>
        Cache.GetOrAdd(expr, static e => new Parser(e).ParseAll()).Eval(c, it);

    // ---- JS value semantics over JsonNode ---------------------------------------------------

    internal static class Js
    {
        /// <summary>
        /// Coerces roughly as JS Number() does: null and blank text give 0, numeric text parses
        /// with the invariant culture ("2.5" gives 2.5), booleans give 1 or 0, and unparsable text,
        /// objects and arrays give NaN, which later steps treat as a failed number.
        /// </summary>
        public static double Num(JsonNode? v) => v switch
        {
            null => 0,
            JsonValue jv when jv.TryGetValue<double>(out var d) => d,
            JsonValue jv when jv.TryGetValue<long>(out var l) => l,
            JsonValue jv when jv.TryGetValue<int>(out var i) => i,
            JsonValue jv when jv.TryGetValue<bool>(out var b) => b ? 1 : 0,
            JsonValue jv when jv.TryGetValue<string>(out var s) => s.Trim().Length == 0 ? 0 :
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN,
            _ => double.NaN,
        };

        /// <summary>JS string coercion (numbers in the shortest round-trip form JS uses); null stays null.</summary>
        public static string? Str(JsonNode? v) => v switch
        {
            null => null,
            JsonValue jv when jv.TryGetValue<string>(out var s) => s,
            JsonValue jv when jv.TryGetValue<bool>(out var b) => b ? "true" : "false",
            JsonValue jv => Fmt(Num(jv)),
            _ => v.ToJsonString(),
        };

        /// <summary>JS Number-to-string: shortest round-trip, integers without a fraction, NaN spelled out.</summary>
        public static string Fmt(double d) => double.IsNaN(d) ? "NaN"
            : d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// A value counts as text only when it holds a string; numeric text such as "5" is text
        /// here, which is what lets `+` concatenate it instead of adding.
        /// </summary>
        public static bool IsStr(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out _);
        public static bool IsNum(JsonNode? v) => v is JsonValue jv && (jv.TryGetValue<double>(out _) || jv.TryGetValue<long>(out _) || jv.TryGetValue<int>(out _));

        /// <summary>
        /// False, null, empty text, 0 and NaN are falsy; non-empty text, including "0" and "false",
        /// is truthy, and every object or array, even an empty one, is truthy.
        /// </summary>
        public static bool Truthy(JsonNode? v) => v switch
        {
            null => false,
            JsonValue jv when jv.TryGetValue<bool>(out var b) => b,
            JsonValue jv when jv.TryGetValue<string>(out var s) => s.Length > 0,
            JsonValue jv => Num(jv) is var n && n != 0 && !double.IsNaN(n),
            _ => true,
        };

        /// <summary>
        /// Result constructors: operators and functions build their scalar results through these,
        /// so those results are new JsonValues with no parent.
        /// </summary>
        public static JsonNode? N(double d) => JsonValue.Create(d);
        public static JsonNode? S(string? s) => JsonValue.Create(s);
        public static JsonNode? B(bool b) => JsonValue.Create(b);

        /// <summary>JS `==` is loose enough that rules feel human: numeric strings equal numbers.</summary>
        public static bool LooseEq(JsonNode? a, JsonNode? b)
        {
            // Null equals only null, so a missing field never equals 0 or empty text.
            if (a is null || b is null) return a is null && b is null;
            // Two texts compare ordinally and case-sensitively with no numeric conversion, so "5"
            // == "5.0" is false.
            if (IsStr(a) && IsStr(b)) return Str(a) == Str(b);
            if (a is JsonValue && b is JsonValue)
            {
                // Mixed scalars compare as numbers when both coerce: "5" == 5 becomes 5 == 5,
                // which is true.
                var x = Num(a); var y = Num(b);
                if (!(double.IsNaN(x) || double.IsNaN(y))) return x == y;
                return Str(a) == Str(b); // e.g. true vs 1
            }
            // Objects and arrays compare structurally, so [1,2] == [1,2] is true; an object or
            // array against a scalar is false.
            return JsonNode.DeepEquals(a, b);
        }

        /// <summary>JS `>` etc.: strings compare ordinally (which also sorts ISO dates and same-day clocks
        /// correctly), numbers numerically. null when either side is NaN.</summary>
        public static int? Compare(JsonNode? a, JsonNode? b)
        {
            // Two texts compare ordinally, so "10" < "9" is true, whereas "10" against the number
            // 9 converts both and gives greater.
            if (IsStr(a) && IsStr(b)) return string.CompareOrdinal(Str(a), Str(b));
            var x = Num(a); var y = Num(b);
            // NaN on either side yields null, which Binary turns into false for every ordering
            // operator.
            if (double.IsNaN(x) || double.IsNaN(y)) return null;
            return x.CompareTo(y);
        }

        /// <summary>
        /// Adding 0.5 before flooring rounds halves toward positive infinity: 2.5 gives 3 and -2.5
        /// gives -2.
        /// </summary>
        public static double Round(double d) => Math.Floor(d + 0.5); // JS Math.round: half up
    }

    // ---- AST ---------------------------------------------------------------------------------

    internal abstract class Node { public abstract JsonNode? Eval(KitExprContext c, Env it); }

    /// <summary>
    /// Returns a clone because the literal node lives in the shared cache and a JsonNode can belong
    /// to only one parent; handing out the cached node would tie one evaluation's result to the
    /// next.
    /// </summary>
    private sealed class Lit(JsonNode? v) : Node { public override JsonNode? Eval(KitExprContext c, Env it) => v?.DeepClone(); }

    /// <summary>This datum, the document, an input (@name), a lambda parameter or today/now.</summary>
    private sealed class Name(string n) : Node
    {
        public string Id => n;

        /// <summary>
        /// Resolution order matters. The fixed words (it, $, today, now, true, false, null) are
        /// checked first and cannot be shadowed, then @-prefixed collections, then lambda
        /// parameters, then context variables, and last a property of the record. today and now
        /// format the context clock, with now precise to the minute.
        /// </summary>
        public override JsonNode? Eval(KitExprContext c, Env it) => n switch
        {
            "it" => it.It,
            "$" => c.Record,
            "today" => Js.S(c.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            "now" => Js.S(c.Now.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)),
            "true" => Js.B(true),
            "false" => Js.B(false),
            "null" => null,
            _ when n.StartsWith('@') => c.Collection(n[1..]),
            // A lambda parameter shadows a variable of the same name.
            _ when it.Lookup(n, out var scoped) => scoped,
            _ when c.Vars is { } vars && vars.TryGetValue(n, out var v) => v,
            // Convenience outside a lambda: a bare name is a property of the current datum.
            _ => c.Record is JsonObject o ? o[n] : null,
        };
    }

    private sealed class Member(Node target, string name) : Node
    {
        public override JsonNode? Eval(KitExprContext c, Env it)
        {
            var o = target.Eval(c, it);
            // `length` is special only on arrays and text; on an object it reads the property
            // named length, and any other target or a missing property gives null.
            return o switch
            {
                JsonObject jo => jo[name],
                JsonArray ja when name == "length" => Js.N(ja.Count),
                JsonValue jv when name == "length" && Js.IsStr(jv) => Js.N(Js.Str(jv)!.Length),
                _ => null,
            };
        }
    }

    /// <summary>Numeric index `a[0]` (negative counts from the end) or text index `o["x"]`.</summary>
    private sealed class Index(Node target, Node index) : Node
    {
        public override JsonNode? Eval(KitExprContext c, Env it)
        {
            var t = target.Eval(c, it);
            var i = index.Eval(c, it);
            switch (t)
            {
                case JsonArray ja:
                {
                    // The index is coerced to a number and truncated toward zero, so 1.9 reads
                    // element 1 and "2" reads element 2; a non-numeric index gives null.
                    var k = Js.Num(i);
                    if (double.IsNaN(k)) return null;
                    var at = (int)k;
                    // A negative index counts from the end: with three items, -1 reads ja[2],
                    // while -4 is out of range and gives null like any index past the end.
                    return at >= 0 && at < ja.Count ? ja[at] : at < 0 && ja.Count + at >= 0 ? ja[ja.Count + at] : null;
                }
                // Objects take the index as text, so o[1] reads key "1"; a null index on an object
                // gives null.
                case JsonObject jo when Js.Str(i) is { } key: return jo[key];
                default: return null;
            }
        }
    }

    private sealed class ArrayLit(List<Node> items) : Node
    {
        /// <summary>
        /// Each element is cloned because a JsonNode may have only one parent, and values read from
        /// the record already have one.
        /// </summary>
        public override JsonNode? Eval(KitExprContext c, Env it) =>
            new JsonArray(items.Select(x => x.Eval(c, it)?.DeepClone()).ToArray());
    }

    private sealed class Unary(string op, Node e) : Node
    {
        public override JsonNode? Eval(KitExprContext c, Env it)
        {
            var v = e.Eval(c, it);
            // Any operator other than "!" is numeric negation, so -"3" gives -3 and -"abc" gives
            // NaN.
            return op == "!" ? Js.B(!Js.Truthy(v)) : Js.N(-Js.Num(v));
        }
    }

    private sealed class Binary(string op, Node a, Node b) : Node
    {
        public override JsonNode? Eval(KitExprContext c, Env it)
        {
            // ?? replaces only a *missing* value (a null field, an absent input), where `||` would also
            // replace 0, false and empty text.
            if (op == "??") return a.Eval(c, it) ?? b.Eval(c, it);

            // && || keep their operand when short-circuiting: `a && b` is the value of a when a is
            // falsy, `a || b` the value of b when a is falsy. So `||` is the fallback idiom.
            // No `true`/`false` returned from these, ever — that flattening would make `||` unusable.
            switch (op)
            {
                // b is evaluated only when a is truthy, so any function calls in b are skipped
                // when a is falsy.
                case "&&": { var l = a.Eval(c, it); return Js.Truthy(l) ? b.Eval(c, it) : l; }
                // `0 || 5` yields 5 and `"a" || 5` yields "a"; b is evaluated only when a is
                // falsy.
                case "||": { var l = a.Eval(c, it); return Js.Truthy(l) ? l : b.Eval(c, it); }
            }
            // For every remaining operator, both sides are evaluated, left first.
            var left = a.Eval(c, it);
            var right = b.Eval(c, it);
            switch (op)
            {
                // Examples: "n" + 1 gives "n1", 1 + "2" gives "12", and null + "x" gives "x"
                // because the null text vanishes in the concatenation.
                case "+":
                    // text on either side concatenates (JS +); otherwise numeric, where a missing input adds 0
                    return Js.IsStr(left) || Js.IsStr(right) ? Js.S(Js.Str(left) + Js.Str(right)) : Js.N(Js.Num(left) + Js.Num(right));
                case "-": return Js.N(Js.Num(left) - Js.Num(right));
                case "*": return Js.N(Js.Num(left) * Js.Num(right));
                // A zero or missing divisor yields null rather than Infinity, so `a / b` with b
                // absent renders nothing.
                case "/": return Js.Num(right) == 0 ? null : Js.N(Js.Num(left) / Js.Num(right));
                // The remainder takes the dividend's sign: -7 % 3 gives -1. A zero divisor gives
                // null, as with division.
                case "%": return Js.Num(right) == 0 ? null : Js.N(Js.Num(left) % Js.Num(right));
                // The strict spellings === and !== are parsed into these two, so they are loose as
                // well.
                case "==": return Js.B(Js.LooseEq(left, right));
                case "!=": return Js.B(!Js.LooseEq(left, right));
                default:
                {
                    // Every other operator is one of the four orderings. A null from Compare makes
                    // the result false, so `"abc" < 5` and `"abc" >= 5` are both false.
                    var cmp = Js.Compare(left, right);
                    return Js.B(cmp is { } r && op switch { "<" => r < 0, "<=" => r <= 0, ">" => r > 0, _ => r >= 0 });
                }
            }
        }
    }

    private sealed class Cond(Node test, Node yes, Node no) : Node
    {
        /// <summary>
        /// Only the chosen branch is evaluated.
        /// </summary>
        public override JsonNode? Eval(KitExprContext c, Env it) => Js.Truthy(test.Eval(c, it)) ? yes.Eval(c, it) : no.Eval(c, it);
    }

    private sealed class Lambda(string? param, Node body) : Node
    {
        public string? Param => param;
        public Node Body => body;
        /// <summary>
        /// Evaluated directly, outside a list function, a lambda just runs its body in the current
        /// scope with its parameter unbound; Over instead reads Param and Body to bind the
        /// parameter for each element.
        /// </summary>
        public override JsonNode? Eval(KitExprContext c, Env it) => body.Eval(c, it);
    }

    private sealed class Call(string fn, List<Node> args) : Node
    {
        /// <summary>
        /// The function name is looked up at evaluation, not at parse.
        /// </summary>
        public override JsonNode? Eval(KitExprContext c, Env it) => Functions.Call(fn, args, c, it);
    }

    // ---- the scope chain: lambda params live here, never in Collections -----------------------

    internal sealed class Env
    {
        /// <summary>
        /// Each Env is one immutable link: an item for `it`, at most one named binding, and a
        /// parent, so nested lambdas and helpers share the outer chain without copying it.
        /// </summary>
        public Env(JsonNode? it, string? name = null, JsonNode? value = null, Env? parent = null)
        {
            It = it; Name = name; Value = value; Parent = parent;
        }

        public JsonNode? It { get; }
        string? Name { get; }
        JsonNode? Value { get; }
        Env? Parent { get; }

        /// <summary>The environment a lambda body runs in: chained to this one, with the parameter bound
        /// (or, without a parameter, the item as `it`).</summary>
        public Env With(JsonNode? item, string? param) => param is { } p ? new Env(It, p, item, this) : new Env(item, null, null, this);

        /// <summary>
        /// Walks outward from the innermost link, so an inner parameter shadows an outer one of the
        /// same name; a parameter bound to null still counts as found and hides any same-named
        /// variable.
        /// </summary>
        public bool Lookup(string n, out JsonNode? found)
        {
            for (var e = this; e is not null; e = e.Parent)
            {
                if (e.Name == n) { found = e.Value; return true; }
            }
            found = null; return false;
        }
    }

    // ---- the function catalog ---------------------------------------------------------------

    private static class Functions
    {
        /// <summary>
        /// Functions that take a list as their first argument plus optional per-element
        /// expressions; Call sends these to Over before the ordinary switch.
        /// </summary>
        static readonly HashSet<string> Lambdas = new()
        {
            "sum", "count", "avg", "min", "max", "first", "last", "filter", "map", "any", "all", "find", "sort",
        };

        public static JsonNode? Call(string fn, List<Node> a, KitExprContext c, Env it)
        {
            // Arguments are evaluated lazily, and again on every read. So `if` and `case` evaluate
            // only the branches they pick, a missing argument reads as null, and an argument read
            // twice (as D(1) in round) is computed twice.
            JsonNode? Arg(int i) => i < a.Count ? a[i].Eval(c, it) : null;
            double D(int i) => Js.Num(Arg(i));
            if (Lambdas.Contains(fn)) return Over(fn, a, c, it);

            switch (fn)
            {
                // round(x, n) scales by 10^n: round(3.14159, 2) is Round(314.159) = 314, then
                // 3.14; with one argument it rounds to a whole number, halves up.
                case "round": return Js.N(a.Count > 1
                    ? Js.Round(D(0) * Math.Pow(10, D(1))) / Math.Pow(10, D(1))
                    : Js.Round(D(0)));
                case "floor": return Js.N(Math.Floor(D(0)));
                case "ceil": return Js.N(Math.Ceiling(D(0)));
                case "abs": return Js.N(Math.Abs(D(0)));
                // Unlike the operators, num turns an unparsable value into 0 instead of NaN.
                case "num": { var n = Js.Num(Arg(0)); return Js.N(double.IsNaN(n) ? 0 : n); }
                // least and most coerce every argument to a number and return the smallest or
                // largest.
                case "least": return Js.N(a.Select((_, i) => D(i)).Min());
                case "most": return Js.N(a.Select((_, i) => D(i)).Max());
                // clamp(v, lo, hi) raises v to lo, then caps it at hi: clamp(12, 0, 10) gives 10;
                // if lo exceeds hi, hi wins.
                case "clamp": return Js.N(Math.Min(D(2), Math.Max(D(1), D(0))));
                // The divisor is at least 1, so pct(1, 3) is Round(33.33) = 33 and pct(5, 0) is
                // 500 rather than a failure.
                case "pct": return Js.N(Js.Round(D(0) / Math.Max(1, D(1)) * 100));
                case "len":
                {
                    var v = Arg(0);
                    // The item count of an array, otherwise the length of the value's text form: a
                    // number counts its characters, so len(123) is 3, and null gives 0.
                    return Js.N(v is JsonArray ja ? ja.Count : (Js.Str(v) ?? "").Length);
                }
                // Splits the text on the second argument's text, or on a space when it is missing;
                // empty pieces are kept, so split("a,,b", ",") gives three items.
                case "split": return new JsonArray((Js.Str(Arg(0)) ?? "").Split(Js.Str(Arg(1)) ?? " ").Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
                case "word":
                {
                    // word(s, i) returns the i-th space-separated word from zero, with runs of
                    // spaces collapsed; a negative or out-of-range index gives empty text.
                    var w = (Js.Str(Arg(0)) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return Js.S(D(1) is var i && (int)i < w.Length && i >= 0 ? w[(int)i] : "");
                }
                case "join":
                    // Array items are joined by their text forms with ", " as the default
                    // separator; a non-array is returned as its own text.
                    return Js.S(Arg(0) is JsonArray parts
                        ? string.Join(Js.Str(Arg(1)) ?? ", ", parts.Select(Js.Str))
                        : Js.Str(Arg(0)) ?? "");
                case "upper": return Js.S((Js.Str(Arg(0)) ?? "").ToUpperInvariant());
                case "lower": return Js.S((Js.Str(Arg(0)) ?? "").ToLowerInvariant());
                case "str": return Js.S(Js.Str(Arg(0)) ?? "");
                case "slice":
                {
                    // Positions follow JS slice: truncated toward zero, negative counts from the
                    // end, then clamped to 0..len. slice("hello", -3) gives from 2 and "llo";
                    // slice([1,2,3], 1, -1) gives lo 1, hi 2 and [2].
                    int At(double x, int len) => (int)Math.Clamp(x < 0 ? len + Math.Truncate(x) : Math.Truncate(x), 0, len);
                    if (Arg(0) is JsonArray jarr)
                    {
                        var lo = At(D(1), jarr.Count);
                        var hi = a.Count > 2 ? At(D(2), jarr.Count) : jarr.Count;
                        // Math.Max covers an end before the start, which yields an empty array.
                        return new JsonArray(jarr.Skip(lo).Take(Math.Max(0, hi - lo)).Select(x => x?.DeepClone()).ToArray());
                    }
                    var t = Js.Str(Arg(0)) ?? "";
                    var from = At(D(1), t.Length);
                    var to = a.Count > 2 ? At(D(2), t.Length) : t.Length;
                    // An end at or before the start gives empty text rather than a range error.
                    return Js.S(to <= from ? "" : t[from..to]);
                }
                case "replace":
                {
                    var s = Js.Str(Arg(0)) ?? "";
                    var search = Js.Str(Arg(1)) ?? "";
                    // Replaces every ordinal occurrence; an empty search returns the text
                    // unchanged, since String.Replace rejects an empty search string.
                    return Js.S(search.Length == 0 ? s : s.Replace(search, Js.Str(Arg(2)) ?? "", StringComparison.Ordinal));
                }
                case "trim": return Js.S((Js.Str(Arg(0)) ?? "").Trim());
                case "absent": return Js.S("\u0001absent"); // presenter reads "this field does not exist"
                case "concat":
                {
                    // concat flattens one level: array arguments contribute their items and other
                    // non-null arguments are added as single items, so concat([1,2], 3, null)
                    // gives [1, 2, 3].
                    var res = new JsonArray();
                    for (var i = 0; i < a.Count; i++)
                    {
                        if (Arg(i) is JsonArray arr) foreach (var x in arr) res.Add(x?.DeepClone());
                        else if (Arg(i) is { } v) res.Add(v.DeepClone());
                    }
                    return res;
                }
                case "without":
                {
                    // Copies the array except the item at the second argument's truncated index;
                    // an out-of-range index copies everything, and a non-array gives an empty
                    // array.
                    var res = new JsonArray();
                    if (Arg(0) is JsonArray src)
                        for (var i = 0; i < src.Count; i++)
                            if (i != (int)D(1)) res.Add(src[i]?.DeepClone());
                    return res;
                }
                case "keys":
                case "values":
                    // Both read an object's entries in the object's own order; any other value
                    // gives an empty array.
                    return Arg(0) is JsonObject o
                        ? new JsonArray(o.Select(kv => fn == "keys" ? JsonValue.Create(kv.Key) : (JsonNode?)kv.Value?.DeepClone()).ToArray())
                        : new JsonArray();
                // Keeps only the ASCII digits 0-9, so "(555) 12-34" gives "5551234".
                case "digits": return Js.S(new string((Js.Str(Arg(0)) ?? "").Where(char.IsAsciiDigit).ToArray()));
                case "obj":
                {
                    var res = new JsonObject();
                    // Arguments pair up as key, value; a trailing odd argument and any pair whose
                    // key text is null or empty are skipped, and a repeated key keeps its last
                    // value.
                    for (var i = 0; i + 1 < a.Count; i += 2)
                        if (Js.Str(Arg(i)) is { Length: > 0 } key) res[key] = Arg(i + 1)?.DeepClone();
                    return res;
                }
                // Left-pads with zeros to a width clamped to 0..20: pad(7, 3) gives "007", and
                // text already longer is left as it is.
                case "pad": return Js.S((Js.Str(Arg(0)) ?? "").PadLeft((int)Math.Clamp(D(1), 0, 20), '0'));
                case "rand":
                {
                    // The digit count is clamped to 1..12, and the result has exactly that many
                    // digits: for 3, lo is 100 and the draw falls in [100, 1000).
                    var digits = (int)Math.Clamp(D(0), 1, 12);
                    var lo = (long)Math.Pow(10, digits - 1);
                    return JsonValue.Create(Random.Shared.NextInt64(lo, lo * 10));
                }
                // The prefix plus the first ten hex characters of a new GUID, so each evaluation
                // gives a different value.
                case "uid": return Js.S((Js.Str(Arg(0)) ?? "") + Guid.NewGuid().ToString("N")[..10]);
                case "currency": return Js.S(c.State.Currency ?? ""); // the host currency sigil

                case "contains":
                    // On an array, membership uses loose equality, so contains(xs, "2") finds the
                    // number 2; on text it is an ordinal substring test.
                    return Arg(0) is JsonArray arrc ? Js.B(arrc.Any(x => Js.LooseEq(x, Arg(1))))
                        : Js.B((Js.Str(Arg(0)) ?? "").Contains(Js.Str(Arg(1)) ?? "\0", StringComparison.Ordinal));
                case "matches":
                    try
                    {
                        // Case-insensitive match with a 50 ms limit; an invalid pattern
                        // (ArgumentException) or a timeout gives null instead of failing the whole
                        // expression.
                        return Js.B(System.Text.RegularExpressions.Regex.IsMatch(
                            Js.Str(Arg(0)) ?? "", Js.Str(Arg(1)) ?? "$^",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                            TimeSpan.FromMilliseconds(50)));
                    }
                    catch (ArgumentException) { return null; }
                    catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return null; }
                case "empty":
                {
                    var v = Arg(0);
                    // Empty means null, an array or object with no entries, or a value whose text
                    // is empty; 0 and false are not empty because their texts are "0" and "false".
                    var empty = v is null || (v is JsonArray ja ? ja.Count == 0
                        : v is JsonObject jo ? jo.Count == 0 : (Js.Str(v) ?? "").Length == 0);
                    return Js.B(empty);
                }
                case "in":
                {
                    var needle = Arg(0);
                    // Stops at the first loosely equal candidate, so later candidates are
                    // evaluated only when needed.
                    for (var i = 1; i < a.Count; i++) if (Js.LooseEq(needle, Arg(i))) return Js.B(true);
                    return Js.B(false);
                }
                // Only the selected branch is evaluated, and a missing branch gives null.
                case "if": return Js.Truthy(Arg(0)) ? Arg(1) : Arg(2);
                case "case":
                {
                    // case(cond, val, cond, val, …, fallback): paired clauses, a last odd one is the default.
                    for (var i = 0; i + 1 < a.Count; i += 2)
                        if (Js.Truthy(Arg(i))) return Arg(i + 1);
                    // case(a, "x", b, "y", "z") has five arguments, so when neither a nor b is
                    // truthy the odd last one, "z", is returned; with an even count there is no
                    // fallback and the result is null.
                    return a.Count % 2 == 1 ? Arg(a.Count - 1) : null;
                }

                case "days":
                {
                    var d = Date(Arg(0));
                    // Signed whole days from today to the date, rounded: tomorrow is 1 and
                    // yesterday -1; text that is not a date gives null.
                    return d is null ? null : Js.N(Js.Round((d.Value - c.Now.Date).TotalDays));
                }
                case "daysBetween":
                {
                    var from = Date(Arg(0));
                    var to = Date(Arg(1));
                    // Days from the first date to the second, negative when the second is earlier;
                    // either side not being a date gives null.
                    return from is null || to is null ? null : Js.N(Js.Round((to.Value - from.Value).TotalDays));
                }
                case "addDays":
                {
                    var d = Date(Arg(0));
                    // Adds a day count, which may be negative, and returns only the date part as
                    // text.
                    return d is null ? null : Js.S(d.Value.AddDays(D(1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
                // Today shifted by the argument's number of days, as date text; isoOff(-1) is
                // yesterday.
                case "isoOff": return Js.S(c.Now.Date.AddDays(D(0)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // Numbered as DayOfWeek: Sunday is 0 and Saturday 6.
                case "weekday": { var d = Date(Arg(0)); return d is null ? null : Js.N((int)d.Value.DayOfWeek); }

                // A negative result from the time parser is reported as 0.
                case "minutes": { var t = KitFormat.Minutes(Js.Str(Arg(0))); return Js.N(t < 0 ? 0 : t); }
                // Minutes since midnight on the context clock: 14:30 gives 870.
                case "nowMinutes": return Js.N(c.Now.Hour * 60 + c.Now.Minute);
                case "hoursBetween":
                {
                    // Each side is a date plus a clock time; a time that does not parse counts as
                    // midnight, because negative minutes are raised to 0.
                    var from = DateTimeOf(Arg(0), Arg(1));
                    var to = DateTimeOf(Arg(2), Arg(3));
                    return from is null || to is null ? null : Js.N((to.Value - from.Value).TotalHours);
                }

                // Presentation: localized text and shared number shapes, against the device's locale and the
                // kit's currency.
                case "t":
                {
                    var key = Js.Str(Arg(0)) ?? "";
                    var d = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Arguments after the key pair up as name, value; a trailing odd one is
                    // ignored and a repeated name keeps its last value.
                    for (var i = 1; i + 1 < a.Count; i += 2) d[Js.Str(Arg(i)) ?? ""] = Js.Str(Arg(i + 1)) ?? "";
                    return Js.S(c.State.Word(key, d));
                }
                case "money":
                    // The last argument passed is 2 when a truthy second argument is given,
                    // otherwise 0.
                    return Js.S(KitIntl.Money(D(0), c.State.Currency, c.State.Lang,
                        a.Count > 1 && Js.Truthy(Arg(1)) ? 2 : 0));
                case "kmoney":
                    // With "m" as the second argument, the last value passed is 2 for magnitudes
                    // of at least a million and 0 below that; otherwise it is 1. So
                    // kmoney(2500000, "m") passes 2 and kmoney(900, "m") passes 0.
                    return Js.S(KitIntl.Compact(D(0), c.State.Currency, c.State.Lang,
                        a.Count > 1 && Js.Str(Arg(1)) == "m" && Math.Abs(D(0)) >= 1_000_000 ? 2 : a.Count > 1 && Js.Str(Arg(1)) == "m" ? 0 : 1));
                case "kfmt":
                {
                    // The same compact shape as kmoney's default, with no currency.
                    return Js.S(KitIntl.Compact(D(0), null, c.State.Lang, 1));
                }
                case "relMinutes":
                    // The "c.justNow" word is looked up on each call and passed along with the
                    // minutes.
                    return Js.S(KitIntl.RelMinutes(D(0), c.State.Lang, c.State.Word("c.justNow", null)));
                case "numfmt":
                    return Js.S(KitIntl.Number(D(0), c.State.Lang, 0, 3));
                case "fmtDay":
                {
                    var d = Date(Arg(0));
                    // The style text defaults to "short".
                    return d is null ? null : Js.S(KitIntl.Day(d.Value, c.State.Lang, Js.Str(Arg(1)) ?? "short"));
                }
                case "timeLabel":
                {
                    var m = KitFormat.Minutes(Js.Str(Arg(0)));
                    // Text the time parser rejects (a negative result) is returned as it was
                    // given.
                    return Js.S(m < 0 ? Js.Str(Arg(0)) ?? "" : KitIntl.Time(m, c.State.Lang));
                }
                case "relDays":
                    return Js.S(KitIntl.RelDays(D(0), c.State.Lang));

                // Whole days from a UTC date to the device clock in UTC.
                case "daysSinceUtc":
                {
                    var d = Date(Arg(0));
                    // The parsed date is marked as UTC and compared with the context clock
                    // converted to UTC, then rounded to whole days.
                    return d is null ? null : Js.N(Js.Round((c.Now.ToUniversalTime() - DateTime.SpecifyKind(d.Value, DateTimeKind.Utc)).TotalDays));
                }

                case "setting":
                {
                    // Reads a collection by name as an object, then a key inside it; a missing
                    // collection, a non-object or a missing key gives the third argument.
                    if (c.Collection(Js.Str(Arg(0)) ?? "") is not JsonObject s) return Arg(2);
                    return s[Js.Str(Arg(1)) ?? ""] ?? Arg(2);
                }
                default:
                    // A kit helper: its expression runs with the first argument (or the current datum) as `it`.
                    if (c.Helpers.TryGetValue(fn, out var helper))
                    {
                        // With no arguments the helper keeps the caller's current `it`. Either way
                        // the target becomes `it` through a new scope link, so the caller's lambda
                        // parameters stay visible.
                        var target = a.Count > 0 ? Arg(0) : it.It;
                        // The helper body is parsed and cached like any expression; a parse error
                        // in it propagates as FormatException.
                        return EvalNode(helper, c, it.With(target, null));
                    }
                    // An unknown name fails only here, at evaluation, and the top-level Eval turns
                    // it into null.
                    throw new FormatException("unknown function " + fn);
            }
        }

        /// <summary>Lambda functions: sum, count, avg, min, max, first, last, find, filter, map, any, all, sort.</summary>
        static JsonNode? Over(string fn, List<Node> a, KitExprContext c, Env outer)
        {
            // The first argument must evaluate to an array; anything else becomes an empty list,
            // so count(null) is 0 and a sum over a missing field is 0.
            var list = (a.Count > 0 ? a[0].Eval(c, outer) : null) is JsonArray arr ? arr.ToList() : new List<JsonNode?>();
            var f1 = a.Count > 1 ? a[1] : null;
            var f2 = a.Count > 2 ? a[2] : null;
            // A lambda argument binds its parameter and leaves `it` as it was; any other
            // expression runs with the element as `it`, so `count(xs, x => x.done)` and `count(xs,
            // it.done)` agree.
            JsonNode? Apply(Node f, JsonNode? x) => f is Lambda lam ? lam.Body.Eval(c, outer.With(x, lam.Param)) : f.Eval(c, outer.With(x, null));
            // With no condition every element passes; otherwise the condition runs once per
            // element each time the sequence is enumerated.
            IEnumerable<JsonNode?> Filtered(Node? cond) => cond is null ? list : list.Where(x => Js.Truthy(Apply(cond, x)));
            // Without a key expression, the element itself is the key.
            JsonNode? Key(JsonNode? x) => f1 is null ? x : Apply(f1, x);
            // One comparator for first/last/find and sort, so they order a day's posts the same way.
            var cmp = Comparer<JsonNode?>.Create((p, q) => Js.Compare(p, q) ?? 0);

            switch (fn)
            {
                // For count, filter, any, first, last and find, the second argument is the
                // condition; for sum, avg, min and max it is the value, and the third argument is
                // the condition.
                case "count": return Js.N(Filtered(f1).Count());
                // Each element contributes its number, or the number of the value expression; NaN
                // counts as 0, so sum([1, "x", 2]) is 3.
                case "sum": return Js.N(Filtered(f2).Sum(x => { var n = f1 is null ? Js.Num(x) : Js.Num(Apply(f1, x)); return double.IsNaN(n) ? 0 : n; }));
                case "avg":
                {
                    // NaN values are dropped rather than counted as zero, so avg([2, "x", 4]) is
                    // 3; an empty result gives 0 instead of NaN.
                    var vals = Filtered(f2).Select(x => f1 is null ? Js.Num(x) : Js.Num(Apply(f1, x))).Where(v => !double.IsNaN(v)).ToList();
                    return Js.N(vals.Count == 0 ? 0 : vals.Average());
                }
                case "min":
                case "max":
                {
                    // Elements missing the field are skipped rather than compared.
                    var vals = Filtered(f2).Select(x => Key(x)).Where(v => v is not null).ToList();
                    if (vals.Count == 0) return null;
                    // Starts from the first key and replaces it only on a strict win, so ties keep
                    // the earliest. A pair that cannot be ordered is skipped, and the key itself
                    // is returned rather than its element.
                    var pick = vals[0];
                    foreach (var v in vals.Skip(1))
                    {
                        if (Js.Compare(v, pick) is { } r && (fn == "min" ? r < 0 : r > 0)) pick = v;
                    }
                    return pick?.DeepClone();
                }
                case "first":
                case "last":
                case "find":
                {
                    // With a sort key (the third argument), the matches are walked in that order.
                    var items = Filtered(f1).ToList();
                    // OrderBy is stable, so matches with equal keys keep their list order.
                    if (f2 is not null) items = items.OrderBy(x => Apply(f2, x), cmp).ToList();
                    // Returns the matching element itself; no match gives null.
                    return fn == "last" ? items.LastOrDefault() : items.FirstOrDefault();
                }
                case "filter": return new JsonArray(Filtered(f1).Select(x => x?.DeepClone()).ToArray());
                // Without an expression, map copies the list.
                case "map": return new JsonArray(list.Select(x => f1 is null ? x?.DeepClone() : Apply(f1, x)?.DeepClone()).ToArray());
                case "any": return Js.B(Filtered(f1).Any());
                // With no predicate all is true, and over an empty list it is true as well.
                case "all": return Js.B(f1 is null || list.All(x => Js.Truthy(Apply(f1, x))));
                case "sort":
                    // Ascending by key using the shared comparator; pairs that cannot be ordered
                    // compare equal and keep their original order.
                    return new JsonArray(list.OrderBy(x => f1 is null ? x : Apply(f1, x), cmp).Select(x => x?.DeepClone()).ToArray());
            }
            return null;
        }

        /// <summary>A `YYYY-MM-DD` string to its date, or null: the whole day-label family parses through this.</summary>
        static DateTime? Date(JsonNode? v)
        {
            var s = Js.Str(v);
            // Only the first ten characters are parsed, so text with a trailing time still reads
            // as its day; anything shorter or not in exactly that shape gives null.
            return s is { Length: >= 10 } && DateTime.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        }

        static DateTime? DateTimeOf(JsonNode? date, JsonNode? time)
        {
            var d = Date(date);
            // The time adds minutes to midnight; a time that fails to parse (a negative result)
            // adds none.
            return d is null ? null : d.Value.AddMinutes(Math.Max(0, KitFormat.Minutes(Js.Str(time))));
        }
    }

    // ---- the parser (deliberately JS-shaped so kit authors carry instincts over) --------------

    private sealed class Parser(string src)
    {
        /// <summary>
        /// The read position in src. It only moves forward, and every parse method reads and
        /// advances it.
        /// </summary>
        int _p;

        public Node ParseAll()
        {
            var n = Ternary();
            Skip();
            // Anything left after a full expression, such as the third operand of `a < b < c`, is
            // an error naming the character and the position.
            if (_p < src.Length) throw new FormatException($"unexpected '{src[_p]}' at {_p} in: {src}");
            return n;
        }

        void Skip()
        {
            while (_p < src.Length && char.IsWhiteSpace(src[_p])) _p++;
        }

        bool Eat(string tok)
        {
            Skip();
            // Ordinal prefix match at the current position, after skipping whitespace; on a miss
            // only that whitespace has been consumed.
            if (string.CompareOrdinal(src, _p, tok, 0, tok.Length) != 0) return false;
            _p += tok.Length;
            return true;
        }

        /// <summary>
        /// Lowest precedence. Both branches recurse into Ternary, so `a ? b : c ? d : e` groups as
        /// `a ? b : (c ? d : e)`.
        /// </summary>
        Node Ternary()
        {
            var test = Nullish();
            // Nullish has already taken every `??`, so a single `?` left here starts a
            // conditional.
            if (!Eat("?")) return test;
            var yes = Ternary();
            if (!Eat(":")) throw new FormatException($"expected ':' at {_p} in: {src}");
            var no = Ternary();
            return new Cond(test, yes, no);
        }

        /// <summary>`??`: the left side unless it is null or absent (the fallback for a setting or collection
        /// that else would render nothing). Binds tighter than the ternary and looser than `||`, so
        /// `a || b ?? c` reads `(a || b) ?? c`; chains left to right.</summary>
        Node Nullish()
        {
            var n = Or();
            // Peek first, so a single `?` is left for the ternary.
            while (Peek("??")) { Eat("??"); n = new Binary("??", n, Or()); }
            return n;
        }

        bool Peek(string tok)
        {
            Skip();
            return string.CompareOrdinal(src, _p, tok, 0, tok.Length) == 0;
        }

        /// <summary>
        /// Both loops build left-nested trees, so `a || b || c` is `(a || b) || c`, and
        /// `&amp;&amp;` binds tighter than `||`.
        /// </summary>
        Node Or() { var n = And(); while (Eat("||")) n = new Binary("||", n, And()); return n; }
        Node And() { var n = Cmp(); while (Eat("&&")) n = new Binary("&&", n, Cmp()); return n; }

        Node Cmp()
        {
            var n = Add();
            // Longer operators are tried first, so "===" is not read as "==" followed by "=", and
            // "<=" not as "<".
            foreach (var op in new[] { "===", "!==", "==", "!=", "<=", ">=", "<", ">" })
            {
                // Returns after one comparison, so comparisons do not chain.
                if (Peek(op) && op != "=") { Eat(op); return new Binary(op is "===" ? "==" : op is "!==" ? "!=" : op, n, Add()); }
            }
            return n;
        }

        Node Add()
        {
            var n = Mul();
            // A "-" followed by ">" is not taken as subtraction; the sum ends before it and the
            // text is left for the caller.
            while (true)
            {
                if (Eat("+")) n = new Binary("+", n, Mul());
                else if (!Peek("-") || Peek("->")) break;
                else { Eat("-"); n = new Binary("-", n, Mul()); }
            }
            return n;
        }

        Node Mul()
        {
            // Multiplication, division and remainder bind tighter than + and - and group left to
            // right.
            var n = UnaryOp();
            while (true)
            {
                if (Eat("*")) n = new Binary("*", n, UnaryOp());
                else if (Eat("/")) n = new Binary("/", n, UnaryOp());
                else if (Eat("%")) n = new Binary("%", n, UnaryOp());
                else break;
            }
            return n;
        }

        Node UnaryOp()
        {
            // A `!` followed by `=` is left for `!=`; unary operators nest right to left, so `!!x`
            // and `--x` parse.
            if (Peek("!") && !Peek("!=")) { Eat("!"); return new Unary("!", UnaryOp()); }
            if (Eat("-")) return new Unary("-", UnaryOp());
            // Postfix access binds tighter than unary operators, so `-a.b` negates the member.
            return Postfix(Primary());
        }

        Node Postfix(Node n)
        {
            while (true)
            {
                // A single dot reads a member; a double dot is not consumed here.
                if (Peek(".") && !Peek(".."))
                {
                    Eat(".");
                    n = new Member(n, Ident() ?? throw new FormatException($"expected a name after '.' at {_p} in: {src}"));
                }
                else if (Eat("["))
                {
                    // The brackets hold a full expression, so `xs[i + 1]` and `o[k ? "a" : "b"]`
                    // are allowed.
                    var i = Ternary();
                    if (!Eat("]")) throw new FormatException($"expected ']' at {_p} in: {src}");
                    n = new Index(n, i);
                }
                else break;
            }
            return n;
        }

        string? Ident()
        {
            Skip();
            var start = _p;
            // A leading @ or $ is part of the name, so `$` and `@tasks` are identifiers; letters,
            // digits and underscores follow.
            if (_p < src.Length && src[_p] is '@' or '$') _p++;
            while (_p < src.Length && (char.IsLetterOrDigit(src[_p]) || src[_p] == '_'))
            {
                _p++;
            }
            // Returns null when nothing was consumed, and callers turn that into a parse error.
            return _p > start ? src[start.._p] : null;
        }

        Node Primary()
        {
            Skip();
            if (_p >= src.Length) throw new FormatException("unexpected end of: " + src);
            var ch = src[_p];

            if (ch == '(')
            {
                _p++;
                var n = Ternary();
                if (!Eat(")")) throw new FormatException($"expected ')' at {_p} in: {src}");
                // Parentheses only group; no node records them.
                return n;
            }
            if (ch == '[')
            {
                _p++;
                var items = new List<Node>();
                if (!Eat("]"))
                {
                    // Items are separated by commas; a trailing comma fails because Primary then
                    // finds "]" where it needs a value.
                    do { items.Add(Ternary()); } while (Eat(","));
                    if (!Eat("]")) throw new FormatException($"expected ']' at {_p} in: {src}");
                }
                return new ArrayLit(items);
            }
            if (ch is '"' or '\'')
            {
                _p++;
                var sb = new StringBuilder();
                while (_p < src.Length && src[_p] != ch)
                {
                    // A backslash keeps the next character as written: 'it\'s' reads it's, and
                    // "\n" gives the letter n rather than a line break.
                    if (src[_p] == '\\' && _p + 1 < src.Length) _p++; // keep the escaped char verbatim
                    sb.Append(src[_p++]);
                }
                if (_p >= src.Length) throw new FormatException("unclosed text in: " + src);
                _p++;
                return new Lit(JsonValue.Create(sb.ToString()));
            }
            // A number may start with a dot, so .5 reads 0.5; a dot after a name is handled in
            // Postfix as a member.
            if (char.IsDigit(ch) || (ch == '.' && _p + 1 < src.Length && char.IsDigit(src[_p + 1])))
            {
                var start = _p;
                // The whole run of digits, dots and e is parsed at once; a malformed run such as
                // 1.2.3 makes double.Parse throw FormatException, which counts as a parse error.
                while (_p < src.Length && (char.IsDigit(src[_p]) || src[_p] == '.' || src[_p] == 'e' || src[_p] == 'E'))
                    _p++;
                return new Lit(JsonValue.Create(double.Parse(src[start.._p], NumberStyles.Float, CultureInfo.InvariantCulture)));
            }

            var ident = Ident() ?? throw new FormatException($"unexpected '{ch}' at {_p} in: {src}");
            // Lambda: `x => …`, with one named parameter.
            if (Peek("=>"))
            {
                // A name directly followed by => is a one-parameter lambda. Its body is a full
                // conditional expression that ends at the next comma or closing bracket it cannot
                // consume.
                Eat("=>");
                return new Lambda(ident, Ternary());
            }
            if (Peek("("))
            {
                Eat("(");
                var args = new List<Node>();
                if (!Eat(")"))
                {
                    // Arguments are full expressions; the function name is kept as written and
                    // checked only at evaluation.
                    do { args.Add(Ternary()); } while (Eat(","));
                    if (!Eat(")")) throw new FormatException($"expected ')' at {_p} in: {src}");
                }
                return new Call(ident, args);
            }
            // A bare name stays unresolved until evaluation, where Name chooses between keyword,
            // collection, parameter, variable and record field.
            return new Name(ident);
        }
    }
}
