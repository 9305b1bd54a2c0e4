// Stands in for GirCore's Gtk.TextView and its text model (TextBuffer, TextIter, TextTag, TextTagTable,
// TextMark): the buffer keeps the text, the cursor, the selection and the tagged ranges, and raises
// insert-text and changed as GTK does.
namespace Gtk;

using GObject;

public class TextView : Widget
{
    TextBuffer _buffer = TextBuffer.New(null);
    bool _editable = true, _cursorVisible = true, _monospace, _acceptsTab = true;
    WrapMode _wrap;
    public static TextView New() => new();
    public static TextView NewWithBuffer(TextBuffer buffer) => new() { _buffer = buffer };

    public event SignalHandler<TextView>? OnPasteClipboard;
    public event SignalHandler<TextView>? OnCopyClipboard;
    public event SignalHandler<TextView>? OnCutClipboard;

    public TextBuffer Buffer { get => _buffer; set => SetBuffer(value); }
    public TextBuffer GetBuffer() => _buffer;
    public void SetBuffer(TextBuffer? buffer) { _buffer = buffer ?? TextBuffer.New(null); Notify("buffer"); }
    public bool Editable { get => _editable; set => Set(ref _editable, value, "editable"); }
    public bool GetEditable() => _editable;
    public void SetEditable(bool e) => Editable = e;
    public WrapMode WrapMode { get => _wrap; set => _wrap = value; }
    public void SetWrapMode(WrapMode m) => _wrap = m;
    public WrapMode GetWrapMode() => _wrap;
    public bool CursorVisible { get => _cursorVisible; set => _cursorVisible = value; }
    public void SetCursorVisible(bool v) => _cursorVisible = v;
    public bool Monospace { get => _monospace; set => _monospace = value; }
    public void SetMonospace(bool m) => _monospace = m;
    public bool AcceptsTab { get => _acceptsTab; set => _acceptsTab = value; }
    public void SetAcceptsTab(bool a) => _acceptsTab = a;
    public int TopMargin { get; set; }
    public int BottomMargin { get; set; }
    public int LeftMargin { get; set; }
    public int RightMargin { get; set; }
    public void SetTopMargin(int m) => TopMargin = m;
    public void SetBottomMargin(int m) => BottomMargin = m;
    public void SetLeftMargin(int m) => LeftMargin = m;
    public void SetRightMargin(int m) => RightMargin = m;
    /// <summary>
    /// These setters and the scroll and IM calls below keep nothing here. GTK applies them to
    /// layout and scrolling.
    /// </summary>
    public void SetPixelsAboveLines(int p) { }
    public void SetPixelsBelowLines(int p) { }
    public void SetPixelsInsideWrap(int p) { }
    public void SetJustification(Justification j) { }
    public void SetIndent(int i) { }
    public void SetInputPurpose(InputPurpose p) { }
    public void SetInputHints(InputHints h) { }
    public void SetExtraMenu(Gio.MenuModel? m) { }
    public void ScrollToIter(TextIter iter, double withinMargin, bool useAlign, double xalign, double yalign) { }
    public void ScrollToMark(TextMark mark, double withinMargin, bool useAlign, double xalign, double yalign) { }
    public void ScrollMarkOnscreen(TextMark mark) { }
    public bool PlaceCursorOnscreen() => true;
    public void GetIterLocation(TextIter iter, out Gdk.Rectangle location) => location = default;
    /// <summary>
    /// Gives the buffer coordinates back unchanged, without the scroll offset GTK applies.
    /// </summary>
    public void BufferToWindowCoords(TextWindowType win, int bx, int by, out int wx, out int wy) { wx = bx; wy = by; }
    /// <summary>
    /// Always the start of the buffer, whatever x and y are. GTK finds the iter at that point of
    /// the layout.
    /// </summary>
    public bool GetIterAtLocation(out TextIter iter, int x, int y) { _buffer.GetStartIter(out iter); return true; }
    public void ResetImContext() { }

    /// <summary>Pastes as Ctrl+V would: paste-clipboard handlers run first (they may take the paste over);
    /// the clipboard's text is then inserted at the cursor.</summary>
    public void PasteClipboard()
    {
        OnPasteClipboard?.Invoke(this, EventArgs.Empty);
        if (!_stopPaste && GetClipboard().Text is { } t) _buffer.InsertAtCursor(t, -1);
        _stopPaste = false;
    }

    bool _stopPaste;

    /// <summary>GtkTextView's clipboard.cut/copy/paste and selection.select-all.</summary>
    protected override bool BuiltInAction(string name)
    {
        switch (name)
        {
            case "selection.select-all": _buffer.GetStartIter(out var s); _buffer.GetEndIter(out var e); _buffer.SelectRange(s, e); return true;
            case "text.undo": if (_editable) _buffer.Undo(); return true;
            case "text.redo": if (_editable) _buffer.Redo(); return true;
            case "clipboard.copy": _buffer.CopyClipboard(GetClipboard()); return true;
            case "clipboard.cut": _buffer.CutClipboard(GetClipboard(), _editable); return true;
            case "clipboard.paste": if (_editable) PasteClipboard(); return true;
            default: return false;
        }
    }
    /// <summary>g_signal_stop_emission_by_name(view, "paste-clipboard") for the paste under way.</summary>
    public void StopPasteEmission() => _stopPaste = true;
}

public sealed class TextTag : GObject.Object
{
    TextTag(string? name) => Name = name;
    public static TextTag New(string? name) => new(name);
    public string? Name { get; }
    public string? Foreground { get; set; }
    public string? Background { get; set; }
    public Gdk.RGBA? ForegroundRgba { get; set; }
    public Gdk.RGBA? BackgroundRgba { get; set; }
    public int Weight { get; set; }
    public Pango.Style Style { get; set; }
    public Pango.Underline Underline { get; set; }
    public bool Strikethrough { get; set; }
    public double Scale { get; set; } = 1;
    public string? Family { get; set; }
    public int LeftMargin { get; set; }
    public int RightMargin { get; set; }
    public int Indent { get; set; }
    public int PixelsAboveLines { get; set; }
    public int PixelsBelowLines { get; set; }
    public bool Invisible { get; set; }
    public bool Editable { get; set; } = true;
    public double SizePoints { get; set; }
    public Justification Justification { get; set; }
    public int Priority { get; set; }
    public string? Font { get; set; }
    public int Size { get; set; }
    public int Rise { get; set; }
    public WrapMode WrapMode { get; set; }
    public Pango.FontDescription? FontDesc { get; set; }
    public string? ParagraphBackground { get; set; }
}

public sealed class TextTagTable : GObject.Object
{
    readonly List<TextTag> _tags = new();
    public static TextTagTable New() => new();
    public bool Add(TextTag tag)
    {
        // Keeps GTK's rule on duplicate names. An anonymous tag added twice is listed twice,
        // though, while GTK refuses a tag that is already in a table.
        if (tag.Name != null && _tags.Any(t => t.Name == tag.Name)) return false;
        _tags.Add(tag);
        return true;
    }
    public void Remove(TextTag tag) => _tags.Remove(tag);
    public TextTag? Lookup(string name) => _tags.FirstOrDefault(t => t.Name == name);
    public int GetSize() => _tags.Count;
    public void Foreach(Action<TextTag> func) { foreach (var t in _tags.ToArray()) func(t); }
}

public sealed class TextMark : GObject.Object
{
    internal int Offset;
    internal TextMark(string? name, int offset, bool leftGravity) { Name = name; Offset = offset; LeftGravity = leftGravity; }
    public static TextMark New(string? name, bool leftGravity) => new(name, 0, leftGravity);
    public string? Name { get; }
    public bool LeftGravity { get; }
    public string? GetName() => Name;
}

/// <summary>A position in a buffer. Moving methods change this iter; Copy makes another.</summary>
public sealed class TextIter
{
    internal TextBuffer Buffer;
    internal int Offset;
    /// <summary>
    /// Offsets count UTF-16 code units of the string, not Unicode characters as in GTK. A character
    /// outside the BMP therefore spans two offsets, and GetChar returns half of it.
    /// </summary>
    internal TextIter(TextBuffer b, int o) { Buffer = b; Offset = Math.Clamp(o, 0, b.Length); }

    public TextIter Copy() => new(Buffer, Offset);
    public TextBuffer GetBuffer() => Buffer;
    public int GetOffset() => Offset;
    public void SetOffset(int o) => Offset = Math.Clamp(o, 0, Buffer.Length);
    public int GetLine() => Buffer.LineOf(Offset);
    public int GetLineOffset() => Offset - Buffer.LineStart(GetLine());
    public void SetLine(int line) => Offset = Buffer.LineStart(line);
    public void SetLineOffset(int o) => Offset = Math.Min(Buffer.LineStart(GetLine()) + o, Buffer.LineEnd(GetLine()));
    public int GetCharsInLine() => Buffer.LineEnd(GetLine()) - Buffer.LineStart(GetLine()) + (Buffer.LineEnd(GetLine()) < Buffer.Length ? 1 : 0);
    public uint GetChar() => Offset < Buffer.Length ? Buffer.Content[Offset] : 0u;
    public bool IsEnd() => Offset >= Buffer.Length;
    public bool IsStart() => Offset == 0;
    public bool StartsLine() => Offset == 0 || Buffer.Content[Offset - 1] == '\n';
    public bool EndsLine() => Offset >= Buffer.Length || Buffer.Content[Offset] == '\n';
    /// <summary>
    /// Word bounds here are runs of letters and digits, not Pango's word-break rules.
    /// </summary>
    public bool StartsWord() => Offset < Buffer.Length && char.IsLetterOrDigit(Buffer.Content[Offset]) && (Offset == 0 || !char.IsLetterOrDigit(Buffer.Content[Offset - 1]));
    public bool EndsWord() => Offset > 0 && char.IsLetterOrDigit(Buffer.Content[Offset - 1]) && (Offset >= Buffer.Length || !char.IsLetterOrDigit(Buffer.Content[Offset]));
    public bool InsideWord() => Offset < Buffer.Length && char.IsLetterOrDigit(Buffer.Content[Offset]);
    public bool Equal(TextIter other) => Offset == other.Offset;
    public int Compare(TextIter other) => Offset.CompareTo(other.Offset);
    public bool InRange(TextIter start, TextIter end) => Offset >= start.Offset && Offset < end.Offset;

    public bool ForwardChar() => ForwardChars(1);
    public bool BackwardChar() => BackwardChars(1);
    public bool ForwardChars(int count) { var before = Offset; Offset = Math.Min(Buffer.Length, Offset + count); return Offset != before && !IsEnd(); }
    public bool BackwardChars(int count) { var before = Offset; Offset = Math.Max(0, Offset - count); return Offset != before; }
    public bool ForwardLine()
    {
        var line = GetLine();
        if (line + 1 >= Buffer.LineCount) { Offset = Buffer.Length; return false; }
        Offset = Buffer.LineStart(line + 1);
        return true;
    }
    public bool BackwardLine()
    {
        var line = GetLine();
        if (line == 0) { var moved = Offset != 0; Offset = 0; return moved; }
        Offset = Buffer.LineStart(line - 1);
        return true;
    }
    public bool ForwardToLineEnd()
    {
        var line = GetLine();
        if (EndsLine())
        {
            if (line + 1 >= Buffer.LineCount) return false;
            line++;
        }
        Offset = Buffer.LineEnd(line);
        return !IsEnd() || Offset > 0;
    }
    public void ForwardToEnd() => Offset = Buffer.Length;
    public bool ForwardWordEnd()
    {
        var s = Buffer.Content;
        var i = Offset;
        while (i < s.Length && !char.IsLetterOrDigit(s[i])) i++;
        while (i < s.Length && char.IsLetterOrDigit(s[i])) i++;
        var moved = i != Offset;
        Offset = i;
        return moved && !IsEnd();
    }
    public bool BackwardWordStart()
    {
        var s = Buffer.Content;
        var i = Offset;
        while (i > 0 && !char.IsLetterOrDigit(s[i - 1])) i--;
        while (i > 0 && char.IsLetterOrDigit(s[i - 1])) i--;
        var moved = i != Offset;
        Offset = i;
        return moved;
    }

    public bool HasTag(TextTag? tag) => tag != null && Buffer.TagAt(tag, Offset);
    public TextTag[] GetTags() => Buffer.TagsAt(Offset).ToArray();
    public bool StartsTag(TextTag? tag) => tag == null ? Buffer.TagsAt(Offset).Any(t => !Buffer.TagAt(t, Offset - 1)) : HasTag(tag) && !Buffer.TagAt(tag, Offset - 1);
    public bool EndsTag(TextTag? tag) => tag == null ? Buffer.TagsAt(Offset - 1).Any(t => !Buffer.TagAt(t, Offset)) : Buffer.TagAt(tag, Offset - 1) && !HasTag(tag);
    public bool TogglesTag(TextTag? tag) => StartsTag(tag) || EndsTag(tag);

    /// <summary>Moves to the next place where the tag (any tag when null) turns on or off.</summary>
    public bool ForwardToTagToggle(TextTag? tag)
    {
        for (var i = Offset + 1; i <= Buffer.Length; i++)
        {
            Offset = i;
            if (TogglesTag(tag)) return true;
        }
        return false;
    }

    public bool BackwardToTagToggle(TextTag? tag)
    {
        for (var i = Offset - 1; i >= 0; i--)
        {
            Offset = i;
            if (TogglesTag(tag)) return true;
        }
        return false;
    }

    public string GetText(TextIter end) => Buffer.Slice(Offset, end.Offset);
    public string GetSlice(TextIter end) => GetText(end);
    /// <summary>
    /// Invisible text is returned too. GTK's GetVisibleText leaves out text under tags with
    /// Invisible set.
    /// </summary>
    public string GetVisibleText(TextIter end) => GetText(end);

    public bool ForwardSearch(string str, TextSearchFlags flags, out TextIter matchStart, out TextIter matchEnd, TextIter? limit)
    {
        // The VisibleOnly and TextOnly flags have no effect here.
        var i = Buffer.Content.IndexOf(str, Offset, flags.HasFlag(TextSearchFlags.CaseInsensitive) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        matchStart = new TextIter(Buffer, Math.Max(0, i));
        matchEnd = new TextIter(Buffer, Math.Max(0, i) + str.Length);
        return i >= 0 && (limit == null || i + str.Length <= limit.Offset);
    }
}

[Flags]
public enum TextSearchFlags { VisibleOnly = 1, TextOnly = 2, CaseInsensitive = 4 }

public class TextBuffer : GObject.Object
{
    string _text = "";
    readonly TextTagTable _table;
    readonly Dictionary<TextTag, List<(int Start, int End)>> _tagged = new();
    readonly TextMark _insert, _selection;
    readonly List<TextMark> _marks = new();
    bool _modified;
    readonly TextHistory _history;

    TextBuffer(TextTagTable? table)
    {
        _history = new(InsertAt, DeleteRange);
        _table = table ?? TextTagTable.New();
        _insert = new TextMark("insert", 0, false);
        _selection = new TextMark("selection_bound", 0, false);
        _marks.Add(_insert);
        _marks.Add(_selection);
    }

    public static TextBuffer New(TextTagTable? table) => new(table);

    public sealed class InsertTextSignalArgs : SignalArgs
    {
        public InsertTextSignalArgs(TextIter location, string text, int len) { Location = location; Text = text; Len = len; }
        public TextIter Location { get; }
        public string Text { get; }
        public int Len { get; }
    }
    public sealed class DeleteRangeSignalArgs : SignalArgs
    {
        public DeleteRangeSignalArgs(TextIter s, TextIter e) { Start = s; End = e; }
        public TextIter Start { get; }
        public TextIter End { get; }
    }
    public sealed class MarkSetSignalArgs : SignalArgs
    {
        public MarkSetSignalArgs(TextIter l, TextMark m) { Location = l; Mark = m; }
        public TextIter Location { get; }
        public TextMark Mark { get; }
    }

    public event SignalHandler<TextBuffer>? OnChanged;
    public event SignalHandler<TextBuffer, InsertTextSignalArgs>? OnInsertText;
    public event SignalHandler<TextBuffer, DeleteRangeSignalArgs>? OnDeleteRange;
    public event SignalHandler<TextBuffer, MarkSetSignalArgs>? OnMarkSet;
    public event SignalHandler<TextBuffer>? OnModifiedChanged;
    public event SignalHandler<TextBuffer>? OnBeginUserAction;
    public event SignalHandler<TextBuffer>? OnEndUserAction;

    internal string Content => _text;
    internal int Length => _text.Length;
    internal int LineCount => _text.Count(c => c == '\n') + 1;
    internal int LineOf(int offset) { var n = 0; for (var i = 0; i < Math.Min(offset, _text.Length); i++) if (_text[i] == '\n') n++; return n; }
    internal int LineStart(int line)
    {
        if (line <= 0) return 0;
        var n = 0;
        for (var i = 0; i < _text.Length; i++)
            if (_text[i] == '\n' && ++n == line) return i + 1;
        return _text.Length;
    }
    internal int LineEnd(int line) { var s = LineStart(line); var e = _text.IndexOf('\n', s); return e < 0 ? _text.Length : e; }
    internal string Slice(int a, int b) { if (a > b) (a, b) = (b, a); a = Math.Clamp(a, 0, _text.Length); b = Math.Clamp(b, 0, _text.Length); return _text[a..b]; }
    internal bool TagAt(TextTag tag, int offset) => offset >= 0 && _tagged.TryGetValue(tag, out var r) && r.Any(x => offset >= x.Start && offset < x.End);
    internal IEnumerable<TextTag> TagsAt(int offset) => _tagged.Keys.Where(t => TagAt(t, offset));

    public string Text { get => _text; set => SetText(value, -1); }
    public TextTagTable GetTagTable() => _table;
    public TextTagTable TagTable => _table;
    public int GetCharCount() => _text.Length;
    public int GetLineCount() => LineCount;
    public bool GetModified() => _modified;
    public void SetModified(bool m) { if (_modified == m) return; _modified = m; OnModifiedChanged?.Invoke(this, EventArgs.Empty); }
    public bool GetHasSelection() => _insert.Offset != _selection.Offset;
    public bool HasSelection => GetHasSelection();

    /// <summary>Replaces the whole text: the old is deleted and the new inserted (changed follows each); as GTK's,
    /// an irreversible action.</summary>
    public void SetText(string text, int len)
    {
        if (len >= 0 && len < text.Length) text = text[..len];
        BeginIrreversibleAction();
        if (_text.Length > 0) DeleteRange(0, _text.Length);
        if (text.Length > 0) InsertAt(0, text);
        EndIrreversibleAction();
        SetCursor(0, 0);
    }

    /// <summary>
    /// includeHiddenChars is ignored, so text under invisible tags is always included. GTK drops
    /// that text when the flag is false.
    /// </summary>
    public string GetText(TextIter start, TextIter end, bool includeHiddenChars) => Slice(start.Offset, end.Offset);
    public string GetSlice(TextIter start, TextIter end, bool includeHiddenChars) => GetText(start, end, includeHiddenChars);

    public void GetBounds(out TextIter start, out TextIter end) { start = new TextIter(this, 0); end = new TextIter(this, _text.Length); }
    public void GetStartIter(out TextIter iter) => iter = new TextIter(this, 0);
    public void GetEndIter(out TextIter iter) => iter = new TextIter(this, _text.Length);
    public void GetIterAtOffset(out TextIter iter, int charOffset) => iter = new TextIter(this, charOffset < 0 ? _text.Length : charOffset);
    public void GetIterAtLine(out TextIter iter, int lineNumber) => iter = new TextIter(this, LineStart(lineNumber));
    /// <summary>
    /// Always true here. GTK returns false when the line or offset is past the end and the iter was
    /// clamped.
    /// </summary>
    public bool GetIterAtLineOffset(out TextIter iter, int line, int offset) { iter = new TextIter(this, Math.Min(LineStart(line) + offset, LineEnd(line))); return true; }
    public void GetIterAtMark(out TextIter iter, TextMark mark) => iter = new TextIter(this, mark.Offset);

    public bool GetSelectionBounds(out TextIter start, out TextIter end)
    {
        int a = Math.Min(_insert.Offset, _selection.Offset), b = Math.Max(_insert.Offset, _selection.Offset);
        start = new TextIter(this, a);
        end = new TextIter(this, b);
        return a != b;
    }

    public TextMark GetInsert() => _insert;
    public TextMark GetSelectionBound() => _selection;
    public TextMark? GetMark(string name) => _marks.FirstOrDefault(m => m.Name == name);
    public TextMark CreateMark(string? name, TextIter where, bool leftGravity) { var m = new TextMark(name, where.Offset, leftGravity); _marks.Add(m); return m; }
    public void MoveMark(TextMark mark, TextIter where) { mark.Offset = where.Offset; OnMarkSet?.Invoke(this, new MarkSetSignalArgs(where, mark)); }
    public void DeleteMark(TextMark mark) => _marks.Remove(mark);
    public void AddMark(TextMark mark, TextIter where) { mark.Offset = where.Offset; _marks.Add(mark); }

    void SetCursor(int insert, int bound)
    {
        _insert.Offset = Math.Clamp(insert, 0, _text.Length);
        _selection.Offset = Math.Clamp(bound, 0, _text.Length);
        // Only the insert mark raises mark-set here. GTK also emits it for selection_bound.
        OnMarkSet?.Invoke(this, new MarkSetSignalArgs(new TextIter(this, _insert.Offset), _insert));
        Notify("cursor-position");
        Notify("has-selection");
    }

    public int CursorPosition => _insert.Offset;
    public void PlaceCursor(TextIter where) => SetCursor(where.Offset, where.Offset);
    public void SelectRange(TextIter ins, TextIter bound) => SetCursor(ins.Offset, bound.Offset);

    void InsertAt(int offset, string text)
    {
        offset = Math.Clamp(offset, 0, _text.Length);
        OnInsertText?.Invoke(this, new InsertTextSignalArgs(new TextIter(this, offset), text, text.Length));
        _history.Inserted(offset, text);
        _text = _text.Insert(offset, text);
        foreach (var ranges in _tagged.Values)
            for (var i = 0; i < ranges.Count; i++)
            {
                var (s, e) = ranges[i];
                if (s >= offset) ranges[i] = (s + text.Length, e + text.Length);
                else if (e > offset) ranges[i] = (s, e + text.Length);
            }
        foreach (var m in _marks)
            if (m.Offset > offset || (m.Offset == offset && !m.LeftGravity)) m.Offset += text.Length;
        // The flag is set without raising modified-changed, here and in DeleteRange. GTK emits
        // modified-changed when a change turns the flag on.
        _modified = true;
        OnChanged?.Invoke(this, EventArgs.Empty);
        Notify("text");
    }

    void DeleteRange(int a, int b)
    {
        if (a > b) (a, b) = (b, a);
        a = Math.Clamp(a, 0, _text.Length);
        b = Math.Clamp(b, 0, _text.Length);
        if (a == b) return;
        OnDeleteRange?.Invoke(this, new DeleteRangeSignalArgs(new TextIter(this, a), new TextIter(this, b)));
        var n = b - a;
        _history.Deleted(a, _text[a..b]);
        _text = _text.Remove(a, n);
        foreach (var ranges in _tagged.Values)
        {
            for (var i = 0; i < ranges.Count; i++)
            {
                var (s, e) = ranges[i];
                int Map(int x) => x <= a ? x : x >= b ? x - n : a;
                ranges[i] = (Map(s), Map(e));
            }
            ranges.RemoveAll(r => r.End <= r.Start);
        }
        foreach (var m in _marks)
            m.Offset = m.Offset <= a ? m.Offset : m.Offset >= b ? m.Offset - n : a;
        _modified = true;
        OnChanged?.Invoke(this, EventArgs.Empty);
        Notify("text");
    }

    /// <summary>Inserts at the iter; the iter is moved past the new text, as GTK revalidates it.</summary>
    public void Insert(TextIter iter, string text, int len)
    {
        if (len >= 0 && len < text.Length) text = text[..len];
        var at = iter.Offset;
        InsertAt(at, text);
        iter.Offset = at + text.Length;
    }

    public void InsertAtCursor(string text, int len)
    {
        if (len >= 0 && len < text.Length) text = text[..len];
        // Deleting the selection first goes beyond GTK's insert_at_cursor, which only inserts at
        // the insert mark and leaves any selection in place.
        if (GetHasSelection()) DeleteSelection(true, true);
        InsertAt(_insert.Offset, text);
    }

    public void InsertWithTagsByName(TextIter iter, string text, int len, params string[] tags)
    {
        var at = iter.Offset;
        Insert(iter, text, len);
        foreach (var t in tags) ApplyTagByName(t, new TextIter(this, at), new TextIter(this, iter.Offset));
    }

    /// <summary>
    /// Markup is stripped, no tags are applied and len is ignored. GTK turns the markup's
    /// attributes into tags.
    /// </summary>
    public void InsertMarkup(TextIter iter, string markup, int len) => Insert(iter, Pango.Markup.Strip(markup), -1);

    public void Delete(TextIter start, TextIter end)
    {
        int a = Math.Min(start.Offset, end.Offset), b = Math.Max(start.Offset, end.Offset);
        DeleteRange(a, b);
        start.Offset = a;
        end.Offset = a;
    }

    /// <summary>
    /// interactive and defaultEditable are ignored, so text under tags with Editable false is
    /// deleted too, unlike GTK's interactive deletion.
    /// </summary>
    public bool DeleteSelection(bool interactive, bool defaultEditable)
    {
        if (!GetSelectionBounds(out var s, out var e)) return false;
        Delete(s, e);
        return true;
    }

    public bool Backspace(TextIter iter, bool interactive, bool defaultEditable)
    {
        // One UTF-16 unit is removed and the flags are ignored. GTK deletes the whole grapheme
        // before the iter and, when interactive, respects editability.
        if (iter.Offset == 0) return false;
        DeleteRange(iter.Offset - 1, iter.Offset);
        iter.Offset--;
        return true;
    }

    public TextTag? CreateTag(string? name)
    {
        var t = TextTag.New(name);
        return _table.Add(t) ? t : null;
    }

    /// <summary>
    /// Tags outside the buffer's table are accepted here and no apply-tag signal is raised. GTK
    /// requires the tag to be in that table.
    /// </summary>
    public void ApplyTag(TextTag tag, TextIter start, TextIter end)
    {
        int a = Math.Min(start.Offset, end.Offset), b = Math.Max(start.Offset, end.Offset);
        if (a == b) return;
        if (!_tagged.TryGetValue(tag, out var ranges)) _tagged[tag] = ranges = new();
        ranges.Add((a, b));
        // merge overlapping ranges
        ranges.Sort();
        var merged = new List<(int Start, int End)>();
        foreach (var r in ranges)
            if (merged.Count > 0 && r.Start <= merged[^1].End) merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, r.End));
            else merged.Add(r);
        _tagged[tag] = merged;
    }

    public void RemoveTag(TextTag tag, TextIter start, TextIter end)
    {
        if (!_tagged.TryGetValue(tag, out var ranges)) return;
        int a = Math.Min(start.Offset, end.Offset), b = Math.Max(start.Offset, end.Offset);
        var next = new List<(int Start, int End)>();
        foreach (var (s, e) in ranges)
        {
            if (e <= a || s >= b) { next.Add((s, e)); continue; }
            if (s < a) next.Add((s, a));
            if (e > b) next.Add((b, e));
        }
        _tagged[tag] = next;
    }

    public void ApplyTagByName(string name, TextIter start, TextIter end) { if (_table.Lookup(name) is { } t) ApplyTag(t, start, end); }
    public void RemoveTagByName(string name, TextIter start, TextIter end) { if (_table.Lookup(name) is { } t) RemoveTag(t, start, end); }
    public void RemoveAllTags(TextIter start, TextIter end) { foreach (var t in _tagged.Keys.ToList()) RemoveTag(t, start, end); }

    /// <summary>
    /// Each call raises its signal here. GTK counts nesting and emits begin-user-action and
    /// end-user-action only for the outermost pair.
    /// </summary>
    public void BeginUserAction() => OnBeginUserAction?.Invoke(this, EventArgs.Empty);
    public void EndUserAction() => OnEndUserAction?.Invoke(this, EventArgs.Empty);
    public void BeginIrreversibleAction() => _history.Irreversible++;
    public void EndIrreversibleAction() { _history.Irreversible--; _history.Clear(); }
    public void SetEnableUndo(bool e) => _history.Enabled = e;
    public void Undo() { _history.Undo(); SetCursor(_insert.Offset, _insert.Offset); }
    public void Redo() { _history.Redo(); SetCursor(_insert.Offset, _insert.Offset); }
    public bool GetCanUndo() => _history.CanUndo;

    public void PasteClipboard(Gdk.Clipboard clipboard, TextIter? overrideLocation, bool defaultEditable)
    {
        // Reads the clipboard's text at once and ignores defaultEditable. GTK reads the clipboard
        // asynchronously.
        if (clipboard.Text is { } t) { if (overrideLocation != null) Insert(overrideLocation, t, -1); else InsertAtCursor(t, -1); }
    }
    public void CopyClipboard(Gdk.Clipboard clipboard) { if (GetSelectionBounds(out var s, out var e)) clipboard.SetText(GetText(s, e, true)); }
    public void CutClipboard(Gdk.Clipboard clipboard, bool defaultEditable) { CopyClipboard(clipboard); DeleteSelection(true, defaultEditable); }
}

/// <summary>GtkTextHistory, the undo and redo of GtkText and GtkTextBuffer: each change is a step (typing on at the end
/// of the last insertion joins it); a new change empties redo, an irreversible one (set_text) both.</summary>
internal sealed class TextHistory(Action<int, string> insert, Action<int, int> delete)
{
    readonly List<(bool Insert, int At, string Text)> _undo = new(), _redo = new();
    bool _replaying;
    public bool Enabled { get; set; } = true;
    public int Irreversible { get; set; }
    public bool CanUndo => _undo.Count > 0;

    public void Clear() { if (!_replaying) { _undo.Clear(); _redo.Clear(); } }
    public void Inserted(int at, string text) => Record(true, at, text);
    public void Deleted(int at, string text) => Record(false, at, text);

    void Record(bool inserted, int at, string text)
    {
        if (_replaying || text.Length == 0) return;
        _redo.Clear();
        if (!Enabled || Irreversible > 0) _undo.Clear();
        else if (inserted && _undo.Count > 0 && _undo[^1] is { Insert: true } last && last.At + last.Text.Length == at)
            _undo[^1] = (true, last.At, last.Text + text);
        else _undo.Add((inserted, at, text));
    }

    public void Undo() => Replay(_undo, _redo, true);
    public void Redo() => Replay(_redo, _undo, false);

    void Replay(List<(bool Insert, int At, string Text)> from, List<(bool Insert, int At, string Text)> to, bool undo)
    {
        if (from.Count == 0) return;
        var step = from[^1];
        from.RemoveAt(from.Count - 1);
        _replaying = true;
        try { if (step.Insert == undo) delete(step.At, step.At + step.Text.Length); else insert(step.At, step.Text); }
        finally { _replaying = false; }
        to.Add(step);
    }
}
