/*
 * Keeps, per workspace-relative path, a file's content from before the task's first write and
 * after its latest one, so each file can be reverted or accepted. Write and Undo change disk and
 * the dictionary under a lock on _files, and raise Changed only after releasing it. The static
 * part turns two texts into line operations (shared prefix and suffix, then LCS) and renders them
 * as a unified diff or as added and removed counts.
 */
using System.Text;

namespace Telronex.Core.Code.Local;

/// <summary>O que a tarefa mexeu, com undo de um PASSO ('desfazer o que a IA mudou').</summary>
public sealed class Changes
{
    /// <summary>path relativo → antes/depois (null = o ficheiro não existe).</summary>
    public sealed record Change(string Path, string? Before, string? After, DateTime At)
    { public bool Created => Before is null; public bool Deleted => After is null; }

    Workspace _ws;
    /// <summary>
    /// Keys are case-insensitive on Windows, so two spellings of one path share a record.
    /// </summary>
    readonly Dictionary<string, Change> _files;

    public event Action? Changed;
    public Changes(Workspace ws) { _ws = ws; _files = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal); }

    /// <summary>
    /// The snapshot is taken under the lock and ordered by first change.
    /// </summary>
    public IReadOnlyList<Change> All { get { lock (_files) return [.. _files.Values.OrderBy(c => c.At)]; } }

    public void Write(string full, string text)
    {
        lock (_files)
        {
            var rel = _ws.Relative(full);
            // A recorded path keeps its first Before and At, so undo returns to the content from
            // before the task; otherwise the disk text is used, or null for a new file.
            var before = _files.TryGetValue(rel, out var c) ? c.Before
                : File.Exists(full) ? Workspace.ReadText(full).Text : null;
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text, new UTF8Encoding(false));
            // Writing back the original content drops the record.
            if (before == text) _files.Remove(rel);                // voltou ao original
            else _files[rel] = new Change(rel, before, text, c?.At ?? DateTime.Now);
        }
        Changed?.Invoke();
    }

    public bool Undo(string rel)
    {
        lock (_files)
        {
            if (!_files.Remove(rel, out var c)) return false;
            var full = _ws.Resolve(rel);
            if (full is null) return false;
            // A file that did not exist before is deleted instead of restored.
            if (c.Before is null) { if (File.Exists(full)) File.Delete(full); }
            else File.WriteAllText(full, c.Before, new UTF8Encoding(false));
        }
        Changed?.Invoke();
        return true;
    }

    public void UndoAll()
    { foreach (var c in All) Undo(c.Path); }

    /// <summary>Aceitar tudo: esquece o que estava pendente (os ficheiros mantêm-se).</summary>
    public void Keep()
    { lock (_files) _files.Clear(); Changed?.Invoke(); }

    /// <summary>Diff unificado simples (bom para mostrar, não para aplicar patch).</summary>
    public static string Diff(string path, string? before, string? after, int context = 3)
    {
        var a = Lines(before); var b = Lines(after);
        var ops = Ops(a, b);
        var sb = new StringBuilder();
        sb.Append("--- ").AppendLine(before is null ? "/dev/null" : "a/" + path);
        sb.Append("+++ ").AppendLine(after is null ? "/dev/null" : "b/" + path);
        for (int i = 0; i < ops.Count;)
        {
            if (ops[i].Kind == ' ') { i++; continue; }
            // A hunk grows while changes are at most 2*context unchanged lines apart, then ends
            // context lines after the last change; with context 3, changes at ops 5 and 10 give
            // start 2 and end 14.
            int start = Math.Max(0, i - context), end = i, last = i;
            while (end < ops.Count && (ops[end].Kind != ' ' || end - last <= context * 2))
            { if (ops[end].Kind != ' ') last = end; end++; }
            end = Math.Min(ops.Count, last + context + 1);
            // These are old-side and new-side line counts, before the hunk and inside it; a '+'
            // line exists only in the new text and a '-' line only in the old.
            int oa = 0, na = 0, oc = 0, nc = 0;
            for (int k = 0; k < start; k++) { if (ops[k].Kind != '+') oa++; if (ops[k].Kind != '-') na++; }
            for (int k = start; k < end; k++) { if (ops[k].Kind != '+') oc++; if (ops[k].Kind != '-') nc++; }
            // An empty side reports the line before it, e.g. -4,0 for an insertion after 4 old
            // lines.
            sb.Append("@@ -").Append(oc == 0 ? oa : oa + 1).Append(',').Append(oc)
              .Append(" +").Append(nc == 0 ? na : na + 1).Append(',').Append(nc).AppendLine(" @@");
            for (int k = start; k < end; k++) sb.Append(ops[k].Kind).AppendLine(ops[k].Line);
            i = end;
        }
        return sb.ToString();
    }

    /// <summary>(+linhas, -linhas) entre dois textos.</summary>
    public static (int Added, int Removed) Count(string? before, string? after)
    { var ops = Ops(Lines(before), Lines(after)); return (ops.Count(o => o.Kind == '+'), ops.Count(o => o.Kind == '-')); }

    readonly record struct Op(char Kind, string Line);

    /// <summary>
    /// CRLF is normalised and trailing newlines are dropped, so a final newline alone is not a
    /// change.
    /// </summary>
    static string[] Lines(string? s) => string.IsNullOrEmpty(s) ? [] :
        s.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');

    /// <summary>Diferenças por LCS, depois de tirar o prefixo e o sufixo comuns. Se for demasiado grande, apaga tudo e regrava tudo.</summary>
    static List<Op> Ops(string[] a, string[] b)
    {
        int p = 0;
        while (p < a.Length && p < b.Length && a[p] == b[p]) p++;
        int s = 0;
        while (s < a.Length - p && s < b.Length - p && a[^(s + 1)] == b[^(s + 1)]) s++;
        int na = a.Length - p - s, nb = b.Length - p - s;
        var r = new List<Op>(a.Length + b.Length);
        for (int i = 0; i < p; i++) r.Add(new Op(' ', a[i]));
        // Over 25 million table cells, the middle is shown as all removed then all added; the long
        // product avoids int overflow.
        if ((long)na * nb > 25_000_000)
        {
            for (int i = 0; i < na; i++) r.Add(new Op('-', a[p + i]));
            for (int j = 0; j < nb; j++) r.Add(new Op('+', b[p + j]));
        }
        else
        {
            // l[i,j] is the LCS length of the middles from index i and index j onward.
            var l = new int[na + 1, nb + 1];
            for (int i = na - 1; i >= 0; i--) for (int j = nb - 1; j >= 0; j--)
                l[i, j] = a[p + i] == b[p + j] ? l[i + 1, j + 1] + 1
                    : Math.Max(l[i + 1, j], l[i, j + 1]);
            int x = 0, y = 0;
            while (x < na || y < nb)
            {
                // Ties prefer additions, so a=[x], b=[y] gives +y then -x.
                if (x < na && y < nb && a[p + x] == b[p + y]) { r.Add(new Op(' ', a[p + x])); x++; y++; }
                else if (y < nb && (x == na || l[x, y + 1] >= l[x + 1, y])) r.Add(new Op('+', b[p + y++]));
                else r.Add(new Op('-', a[p + x++]));
            }
        }
        for (int i = a.Length - s; i < a.Length; i++) r.Add(new Op(' ', a[i]));
        return r;
    }
}
