// Stands in for GirCore's Gtk containers and controls: thin subclasses of the headless Widget that keep
// their text, labels, active/selected state and children, and raise clicked/toggled/changed/notify when
// GTK would.
namespace Gtk;

using GObject;

/// <summary>A widget with one child slot (SetChild/GetChild).</summary>
public class SingleChild : Widget
{
    Widget? _child;
    public Widget? Child { get => _child; set => SetChild(value); }
    public Widget? GetChild() => _child;
    public virtual void SetChild(Widget? child)
    {
        if (_child == child) return;
        SetSlot(ref _child, child, 0);
        Notify("child");
    }
    protected override void ChildRemoved(Widget child) { if (child == _child) _child = null; }
}

public class Box : Widget
{
    Orientation _orientation;
    int _spacing;
    bool _homogeneous;
    public Box() { }
    public static Box New(Orientation orientation, int spacing) => new() { _orientation = orientation, _spacing = spacing };
    public Orientation Orientation { get => _orientation; set => Set(ref _orientation, value, "orientation"); }
    public int Spacing { get => _spacing; set => Set(ref _spacing, value, "spacing"); }
    public bool Homogeneous { get => _homogeneous; set => Set(ref _homogeneous, value, "homogeneous"); }
    public Orientation GetOrientation() => _orientation;
    public void SetOrientation(Orientation o) => Orientation = o;
    public int GetSpacing() => _spacing;
    public void SetSpacing(int s) => Spacing = s;
    public bool GetHomogeneous() => _homogeneous;
    public void SetHomogeneous(bool h) => Homogeneous = h;
    public void SetBaselinePosition(BaselinePosition p) { }
    public void Append(Widget child) => AddChild(child);
    public void Prepend(Widget child) => AddChild(child, 0);
    public void Remove(Widget child) => RemoveChild(child);
    public void InsertChildAfter(Widget child, Widget? sibling)
    {
        if (child.GetParent() == this) RemoveChild(child);
        AddChild(child, sibling == null ? 0 : IndexOfChild(sibling) + 1);
    }
    public void ReorderChildAfter(Widget child, Widget? sibling)
    {
        if (child.GetParent() != this) return;
        MoveChild(child, sibling == null ? 0 : IndexOfChild(sibling) + (IndexOfChild(sibling) < IndexOfChild(child) ? 1 : 0));
    }
}

public enum BaselinePosition { Top, Center, Bottom }

public class CenterBox : Widget
{
    Widget? _start, _center, _end;
    public static CenterBox New() => new();
    public Orientation Orientation { get; set; }
    public void SetOrientation(Orientation o) => Orientation = o;
    public void SetStartWidget(Widget? w) => SetSlot(ref _start, w);
    public void SetCenterWidget(Widget? w) => SetSlot(ref _center, w);
    public void SetEndWidget(Widget? w) => SetSlot(ref _end, w);
    public Widget? GetStartWidget() => _start;
    public Widget? GetCenterWidget() => _center;
    public Widget? GetEndWidget() => _end;
    public bool ShrinkCenterLast { get; set; }
    public void SetShrinkCenterLast(bool s) => ShrinkCenterLast = s;
    protected override void ChildRemoved(Widget c) { if (c == _start) _start = null; if (c == _center) _center = null; if (c == _end) _end = null; }
}

public class Label : Widget
{
    string _label = "";
    bool _useMarkup, _wrap, _selectable, _singleLine;
    float _xalign = 0.5f, _yalign = 0.5f;
    int _maxWidthChars = -1, _widthChars = -1, _lines = -1;
    public Label() { }
    public static Label New(string? str) => new() { _label = str ?? "" };
    /// <summary>
    /// Unlike GTK, which turns a doubled underscore into one literal underscore and uses only the
    /// first single underscore as the mnemonic, this stub removes every underscore, so "Save__As"
    /// reads "SaveAs".
    /// </summary>
    public static Label NewWithMnemonic(string? str) => new() { _label = (str ?? "").Replace("_", "") };

    /// <summary>The label text as set (markup included when UseMarkup).</summary>
    public string LabelProp { get => _label; set => SetLabel(value); }
    public string Text { get => GetText(); set => SetText(value); }
    public string GetLabel() => _label;
    public void SetLabel(string? str) { if (Set(ref _label, str ?? "", "label")) Notify("text"); }
    public void SetText(string? str) { _useMarkup = false; SetLabel(str); }
    public void SetMarkup(string? str) { _useMarkup = true; SetLabel(str); }
    /// <summary>
    /// In GTK, markup set with a mnemonic also turns on use-underline, so get_text leaves the
    /// underline character out. This stub keeps that character in the text GetText returns.
    /// </summary>
    public void SetMarkupWithMnemonic(string? str) => SetMarkup(str);
    public void SetTextWithMnemonic(string? str) => SetText(str);

    /// <summary>The text shown: markup tags removed and entities decoded when the label uses markup.</summary>
    public string GetText() => _useMarkup ? Pango.Markup.Strip(_label) : _label;

    public bool UseMarkup { get => _useMarkup; set => Set(ref _useMarkup, value, "use-markup"); }
    public void SetUseMarkup(bool u) => UseMarkup = u;
    public bool GetUseMarkup() => _useMarkup;
    /// <summary>
    /// Ignored here. In GTK, use-underline makes the label treat an underscore as a mnemonic
    /// marker.
    /// </summary>
    public void SetUseUnderline(bool u) { }
    public bool Wrap { get => _wrap; set => Set(ref _wrap, value, "wrap"); }
    public void SetWrap(bool w) => Wrap = w;
    public bool GetWrap() => _wrap;
    public Pango.WrapMode WrapMode { get; set; }
    public void SetWrapMode(Pango.WrapMode m) => WrapMode = m;
    public NaturalWrapMode NaturalWrapMode { get; set; }
    public void SetNaturalWrapMode(NaturalWrapMode m) => NaturalWrapMode = m;
    public bool Selectable { get => _selectable; set => Set(ref _selectable, value, "selectable"); }
    public void SetSelectable(bool s) => Selectable = s;
    public bool GetSelectable() => _selectable;
    public float Xalign { get => _xalign; set => Set(ref _xalign, value, "xalign"); }
    public float Yalign { get => _yalign; set => Set(ref _yalign, value, "yalign"); }
    public void SetXalign(float x) => Xalign = x;
    public void SetYalign(float y) => Yalign = y;
    public float GetXalign() => _xalign;
    public float GetYalign() => _yalign;
    public Pango.EllipsizeMode Ellipsize { get; set; }
    public void SetEllipsize(Pango.EllipsizeMode m) => Ellipsize = m;
    public Pango.EllipsizeMode GetEllipsize() => Ellipsize;
    public Justification Justify { get; set; }
    public void SetJustify(Justification j) => Justify = j;
    public int MaxWidthChars { get => _maxWidthChars; set => Set(ref _maxWidthChars, value, "max-width-chars"); }
    public void SetMaxWidthChars(int n) => MaxWidthChars = n;
    public int WidthChars { get => _widthChars; set => Set(ref _widthChars, value, "width-chars"); }
    public void SetWidthChars(int n) => WidthChars = n;
    public int Lines { get => _lines; set => Set(ref _lines, value, "lines"); }
    public void SetLines(int n) => Lines = n;
    public bool SingleLineMode { get => _singleLine; set => _singleLine = value; }
    public void SetSingleLineMode(bool s) => _singleLine = s;
    public Pango.AttrList? Attributes { get; set; }
    public void SetAttributes(Pango.AttrList? a) => Attributes = a;
    public void SetMnemonicWidget(Widget? w) { }
    public void SetTabs(Pango.TabArray? tabs) { }
    public Pango.Layout GetLayout() => Pango.Layout.New(new Pango.Context()).WithText(GetText());
    /// <summary>
    /// On a selectable GTK label, select_region sets a selection that get_selection_bounds reports.
    /// Here the call does nothing, and the next method always reports no selection, with both
    /// bounds at 0.
    /// </summary>
    public void SelectRegion(int start, int end) { }
    public bool GetSelectionBounds(out int start, out int end) { start = end = 0; return false; }
    public string? GetCurrentUri() => null;

    public sealed class ActivateLinkSignalArgs : SignalArgs
    {
        public ActivateLinkSignalArgs(string uri) => Uri = uri;
        public string Uri { get; }
    }

    /// <summary>Raised for a link in the markup; a handler returns true when it opened the link itself.</summary>
    public event ReturnSignalHandler<Label, ActivateLinkSignalArgs, bool>? OnActivateLink;

    /// <summary>Follows a link of this label as a click on it would.</summary>
    public bool ActivateLink(string uri)
    {
        if (OnActivateLink?.Invoke(this, new ActivateLinkSignalArgs(uri)) == true) return true;
        Gio.AppInfoHelper.LaunchDefaultForUri(uri, null);
        return true;
    }

    /// <summary>The href targets of the &lt;a&gt; tags in the markup.</summary>
    public IEnumerable<string> Links => _useMarkup
        ? System.Text.RegularExpressions.Regex.Matches(_label, "<a\\s+href=[\"']([^\"']*)[\"']").Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value))
        : [];
}

public class Button : Widget
{
    string? _label, _icon;
    Widget? _child;
    bool _hasFrame = true, _useUnderline, _canShrink;
    string? _actionName;
    GLib.Variant? _actionTarget;
    public Button() { }
    public static Button New() => new();
    public static Button NewWithLabel(string label) => new() { _label = label };
    /// <summary>
    /// Every underscore is removed here, as in Label.NewWithMnemonic, where GTK would turn "__"
    /// into a literal underscore.
    /// </summary>
    public static Button NewWithMnemonic(string label) => new() { _label = label.Replace("_", "") };
    public static Button NewFromIconName(string? iconName) => new() { _icon = iconName };

    public event SignalHandler<Button>? OnClicked;
    public event SignalHandler<Button>? OnActivate;

    public string? Label { get => _label; set => SetLabel(value); }
    public string? GetLabel() => _label;
    public void SetLabel(string? label)
    {
        if (_child != null && _label == null) { RemoveChild(_child); _child = null; }
        Set(ref _label, label, "label");
    }
    public string? IconName { get => _icon; set => SetIconName(value); }
    public string? GetIconName() => _icon;
    public void SetIconName(string? name) => Set(ref _icon, name, "icon-name");
    public Widget? Child { get => _child; set => SetChild(value); }
    public Widget? GetChild() => _child;
    public void SetChild(Widget? child)
    {
        if (child != _child && Refused(child)) return;
        if (_child != null) RemoveChild(_child);
        _child = child;
        _label = null;
        if (child != null) AddChild(child, 0);
        Notify("child");
    }
    protected override void ChildRemoved(Widget child) { if (child == _child) _child = null; }
    public bool HasFrame { get => _hasFrame; set => Set(ref _hasFrame, value, "has-frame"); }
    public void SetHasFrame(bool f) => HasFrame = f;
    public bool GetHasFrame() => _hasFrame;
    public bool UseUnderline { get => _useUnderline; set => _useUnderline = value; }
    public void SetUseUnderline(bool u) => _useUnderline = u;
    public bool CanShrink { get => _canShrink; set => _canShrink = value; }
    public void SetCanShrink(bool s) => _canShrink = s;

    public string? ActionName { get => _actionName; set => _actionName = value; }
    public void SetActionName(string? name) => _actionName = name;
    public string? GetActionName() => _actionName;
    public void SetActionTargetValue(GLib.Variant? target) => _actionTarget = target;
    public void SetDetailedActionName(string name) => _actionName = name;

    /// <summary>Emits clicked, as a click or a key press on the button does; then runs the button's action.</summary>
    public void EmitClicked()
    {
        OnClicked?.Invoke(this, EventArgs.Empty);
        Clicked();
        if (_actionName != null) ActivateAction(_actionName, _actionTarget);
    }

    protected virtual void Clicked() { }

    protected override bool ActivateSelf()
    {
        OnActivate?.Invoke(this, EventArgs.Empty);
        EmitClicked();
        return true;
    }
}

public class LinkButton : Button
{
    string _uri = "";
    public static LinkButton New(string uri) => new() { _uri = uri, Label = uri };
    public static LinkButton NewWithLabel(string uri, string? label) => new() { _uri = uri, Label = label ?? uri };
    public string Uri { get => _uri; set => _uri = value; }
    public string GetUri() => _uri;
    public void SetUri(string uri) => _uri = uri;
    public bool Visited { get; set; }
    public void SetVisited(bool v) => Visited = v;

    public event ReturnSignalHandler<LinkButton, bool>? OnActivateLink;

    protected override void Clicked()
    {
        if (OnActivateLink?.Invoke(this, EventArgs.Empty) == true) return;
        Gio.AppInfoHelper.LaunchDefaultForUri(_uri, null);
        Visited = true;
    }
}

public class ToggleButton : Button
{
    bool _active;
    ToggleButton? _group;
    readonly List<ToggleButton> _members = new();
    public static new ToggleButton New() => new();
    public static new ToggleButton NewWithLabel(string label) { var b = new ToggleButton(); b.SetLabel(label); return b; }
    public event SignalHandler<ToggleButton>? OnToggled;

    public bool Active { get => _active; set => SetActive(value); }
    public bool GetActive() => _active;
    public void SetActive(bool active)
    {
        if (_active == active) return;
        if (!active && _group != null && (_group.GroupMembers.All(m => m == this || !m._active))) return; // a radio group keeps one on
        _active = active;
        if (active) foreach (var m in GroupMembers.Where(m => m != this && m._active)) m.SetActive(false);
        OnToggled?.Invoke(this, EventArgs.Empty);
        Notify("active");
    }

    IEnumerable<ToggleButton> GroupMembers => _group == null ? _members.Prepend(this) : _group.GroupMembers;

    public void SetGroup(ToggleButton? group)
    {
        if (group == null) { _group = null; return; }
        var root = group._group ?? group;
        _group = root;
        root._members.Add(this);
        if (_active) foreach (var m in GroupMembers.Where(m => m != this && m._active)) m.SetActive(false);
    }

    public void Toggled() => OnToggled?.Invoke(this, EventArgs.Empty);

    protected override void Clicked()
    {
        if (_group != null && _active) return;
        SetActive(!_active);
    }
}

public class CheckButton : Widget
{
    bool _active, _inconsistent;
    string? _label;
    Widget? _child;
    CheckButton? _group;
    readonly List<CheckButton> _members = new();
    public CheckButton() { }
    public static CheckButton New() => new();
    public static CheckButton NewWithLabel(string? label) => new() { _label = label };
    /// <summary>
    /// Every underscore is removed here too. SetUseUnderline below is ignored, so the mnemonic
    /// never takes effect.
    /// </summary>
    public static CheckButton NewWithMnemonic(string? label) => new() { _label = label?.Replace("_", "") };

    public event SignalHandler<CheckButton>? OnToggled;
    public event SignalHandler<CheckButton>? OnActivate;

    public bool Active { get => _active; set => SetActive(value); }
    public bool GetActive() => _active;
    public void SetActive(bool active)
    {
        if (_active == active) return;
        _active = active;
        if (active) foreach (var m in GroupMembers.Where(m => m != this && m._active)) m.SetActive(false);
        OnToggled?.Invoke(this, EventArgs.Empty);
        Notify("active");
    }

    IEnumerable<CheckButton> GroupMembers => _group == null ? _members.Prepend(this) : _group.GroupMembers;

    /// <summary>Joins the radio group of another check button: one active at a time.</summary>
    public void SetGroup(CheckButton? group)
    {
        if (group == null) { _group = null; return; }
        var root = group._group ?? group;
        if (root == this) return;
        _group = root;
        root._members.Add(this);
        if (_active) foreach (var m in GroupMembers.Where(m => m != this && m._active)) m.SetActive(false);
    }

    public string? Label { get => _label; set { _label = value; Notify("label"); } }
    public string? GetLabel() => _label;
    public void SetLabel(string? label) => Label = label;
    public Widget? GetChild() => _child;
    public void SetChild(Widget? child) => SetSlot(ref _child, child);
    public bool Inconsistent { get => _inconsistent; set => _inconsistent = value; }
    public void SetInconsistent(bool i) => _inconsistent = i;
    public bool GetInconsistent() => _inconsistent;
    public void SetUseUnderline(bool u) { }
    public string? ActionName { get; set; }
    public void SetActionName(string? n) => ActionName = n;

    protected override bool ActivateSelf()
    {
        OnActivate?.Invoke(this, EventArgs.Empty);
        if (_group != null || _members.Count > 0) { if (!_active) SetActive(true); }
        else SetActive(!_active);
        return true;
    }
}

public class Switch : Widget
{
    bool _active, _state;
    public static Switch New() => new();

    public sealed class StateSetSignalArgs : SignalArgs
    {
        public StateSetSignalArgs(bool s) => State = s;
        public bool State { get; }
    }

    /// <summary>state-set: a handler returning true keeps the state from following (it sets it later itself).</summary>
    public event ReturnSignalHandler<Switch, StateSetSignalArgs, bool>? OnStateSet;
    public event SignalHandler<Switch>? OnActivate;

    public bool Active { get => _active; set => SetActive(value); }
    public bool GetActive() => _active;
    public void SetActive(bool active)
    {
        if (_active == active) return;
        _active = active;
        var handled = false;
        if (OnStateSet != null)
            foreach (ReturnSignalHandler<Switch, StateSetSignalArgs, bool> h in OnStateSet.GetInvocationList())
                handled |= h(this, new StateSetSignalArgs(active));
        if (!handled) SetState(active);
        Notify("active");
    }

    public bool State { get => _state; set => SetState(value); }
    public bool GetState() => _state;
    public void SetState(bool state) => Set(ref _state, state, "state");

    protected override bool ActivateSelf()
    {
        OnActivate?.Invoke(this, EventArgs.Empty);
        SetActive(!_active);
        return true;
    }
}

/// <summary>Widgets whose text can be edited (Entry, SearchEntry, PasswordEntry, SpinButton, Text).</summary>
public interface Editable
{
    string GetText();
    void SetText(string text);
    string Text { get; set; }
    event SignalHandler<Editable>? OnChanged;
    int GetPosition();
    void SetPosition(int position);
    bool GetEditable();
    void SetEditable(bool editable);
    void SelectRegion(int startPos, int endPos);
    bool GetSelectionBounds(out int startPos, out int endPos);
    void InsertText(string text, int length, ref int position);
    void DeleteText(int startPos, int endPos);
    void SetMaxWidthChars(int nChars);
    void SetWidthChars(int nChars);
    void SetAlignment(float xalign);
    int GetMaxWidthChars();
    bool GrabFocus();
    bool GetSensitive();
    void SetSensitive(bool sensitive);
    Widget? GetParent();
    Root? GetRoot();
}

/// <summary>The editable text shared by entries: text, cursor, changed.</summary>
public abstract class EditableWidget : Widget, Editable
{
    string _text = "";
    int _pos, _selStart, _selEnd;
    bool _editable = true;
    int _maxLength, _maxWidthChars = -1, _widthChars = -1;

    public event SignalHandler<Editable>? OnChanged;
    readonly TextHistory _history;
    protected EditableWidget() => _history = new((at, t) => Change(_text.Insert(at, t)), (a, b) => Change(_text.Remove(a, b - a)));

    public sealed class InsertTextSignalArgs : SignalArgs
    {
        public InsertTextSignalArgs(string text, int length, int position) { Text = text; Length = length; Position = position; }
        public string Text { get; }
        public int Length { get; }
        public int Position { get; }
    }

    public event SignalHandler<Editable, InsertTextSignalArgs>? OnInsertText;

    public string Text { get => _text; set => SetText(value); }
    public virtual string GetText() => _text;

    /// <summary>Sets the text (cut to max-length) and raises changed when it differs; as GtkText's, not an undo step.</summary>
    public virtual void SetText(string? text)
    {
        _history.Clear();
        Change(text);
    }

    void Change(string? text)
    {
        text ??= "";
        if (_maxLength > 0 && text.Length > _maxLength) text = text[.._maxLength];
        if (_text == text) return;
        _text = text;
        _pos = Math.Min(_pos, _text.Length);
        OnChanged?.Invoke(this, EventArgs.Empty);
        Notify("text");
        TextChanged();
    }

    void Editable.SetText(string text) => SetText(text);

    protected virtual void TextChanged() { }

    /// <summary>Types text at the cursor, as a person would (insert-text, then changed).</summary>
    public void InsertText(string text, int length, ref int position)
    {
        if (length >= 0 && length < text.Length) text = text[..length];
        position = Math.Clamp(position, 0, _text.Length);
        OnInsertText?.Invoke(this, new InsertTextSignalArgs(text, text.Length, position));
        _history.Inserted(position, text);
        Change(_text.Insert(position, text));
        position += text.Length;
        _pos = position;
    }

    public void DeleteText(int startPos, int endPos)
    {
        if (endPos < 0 || endPos > _text.Length) endPos = _text.Length;
        startPos = Math.Clamp(startPos, 0, endPos);
        _history.Deleted(startPos, _text[startPos..endPos]);
        Change(_text.Remove(startPos, endPos - startPos));
    }

    public int GetPosition() => _pos;
    public void SetPosition(int position) => _pos = position < 0 ? _text.Length : Math.Min(position, _text.Length);
    public int Position { get => _pos; set => SetPosition(value); }
    public bool Editable { get => _editable; set => Set(ref _editable, value, "editable"); }
    public bool GetEditable() => _editable;
    public void SetEditable(bool editable) => Editable = editable;
    public void SelectRegion(int startPos, int endPos)
    {
        _selStart = Math.Clamp(startPos, 0, _text.Length);
        _selEnd = endPos < 0 ? _text.Length : Math.Clamp(endPos, 0, _text.Length);
    }
    public bool GetSelectionBounds(out int startPos, out int endPos)
    {
        startPos = Math.Min(_selStart, _selEnd); endPos = Math.Max(_selStart, _selEnd);
        return startPos != endPos;
    }
    public int MaxLength { get => _maxLength; set => Set(ref _maxLength, value, "max-length"); }
    public void SetMaxLength(int max) => MaxLength = max;
    public int GetMaxLength() => _maxLength;
    public int MaxWidthChars { get => _maxWidthChars; set => _maxWidthChars = value; }
    public void SetMaxWidthChars(int n) => _maxWidthChars = n;
    public int GetMaxWidthChars() => _maxWidthChars;
    public int WidthChars { get => _widthChars; set => _widthChars = value; }
    public void SetWidthChars(int n) => _widthChars = n;
    public int GetWidthChars() => _widthChars;
    public void SetAlignment(float xalign) => Alignment = xalign;
    public float Alignment { get; set; }
    public float Xalign { get => Alignment; set => Alignment = value; }
    public float GetAlignment() => Alignment;
    public void SetEnableUndo(bool e) => _history.Enabled = e;
    /// <summary>
    /// GtkEntry, GtkSpinButton, GtkSearchEntry and GtkPasswordEntry return their inner GtkText as
    /// the delegate. Here every editable returns null.
    /// </summary>
    public Editable? GetDelegate() => null;
    public void SetPlaceholderText(string? text) => PlaceholderText = text;
    public string? GetPlaceholderText() => PlaceholderText;
    public string? PlaceholderText { get; set; }
    public string? Placeholder { get => PlaceholderText; set => PlaceholderText = value; }

    public override bool GrabFocus() { base.GrabFocus(); SelectRegion(0, -1); return true; }

    /// <summary>GtkText's clipboard.cut/copy/paste and selection.select-all, on the clipboard of the display.</summary>
    protected override bool BuiltInAction(string name)
    {
        var has = GetSelectionBounds(out var s, out var e);
        switch (name)
        {
            case "selection.select-all": SelectRegion(0, -1); return true;
            case "text.undo": if (_editable) _history.Undo(); return true;
            case "text.redo": if (_editable) _history.Redo(); return true;
            case "clipboard.copy": if (has) GetClipboard().SetText(_text[s..e]); return true;
            case "clipboard.cut": if (has && _editable) { GetClipboard().SetText(_text[s..e]); DeleteText(s, e); SelectRegion(s, s); } return true;
            case "clipboard.paste":
                if (_editable && GetClipboard().Text is { } t) { if (has) DeleteText(s, e); var at = has ? s : _pos; InsertText(t, -1, ref at); SelectRegion(at, at); }
                return true;
            default: return false;
        }
    }
    public bool GrabFocusWithoutSelecting() => base.GrabFocus();
}

public enum EntryIconPosition { Primary, Secondary }

public class Entry : EditableWidget
{
    bool _visibility = true, _hasFrame = true, _activatesDefault;
    InputPurpose _purpose;
    public Entry() { }
    public static Entry New() => new();
    /// <summary>
    /// The buffer argument is ignored, so the entry starts empty. GTK would show the buffer's text
    /// and keep that buffer as its own.
    /// </summary>
    public static Entry NewWithBuffer(EntryBuffer buffer) => new();

    public event SignalHandler<Entry>? OnActivate;

    public sealed class IconPressSignalArgs : SignalArgs
    {
        public IconPressSignalArgs(EntryIconPosition p) => IconPos = p;
        public EntryIconPosition IconPos { get; }
    }
    public event SignalHandler<Entry, IconPressSignalArgs>? OnIconPress;
    public event SignalHandler<Entry, IconPressSignalArgs>? OnIconRelease;

    public bool Visibility { get => _visibility; set => Set(ref _visibility, value, "visibility"); }
    public void SetVisibility(bool v) => Visibility = v;
    public bool GetVisibility() => _visibility;
    public void SetInvisibleChar(uint ch) { }
    public bool HasFrame { get => _hasFrame; set => _hasFrame = value; }
    public void SetHasFrame(bool f) => _hasFrame = f;
    public InputPurpose InputPurpose { get => _purpose; set => _purpose = value; }
    public void SetInputPurpose(InputPurpose p) => _purpose = p;
    public InputPurpose GetInputPurpose() => _purpose;
    public void SetInputHints(InputHints h) { }
    public bool ActivatesDefault { get => _activatesDefault; set => _activatesDefault = value; }
    public void SetActivatesDefault(bool a) => _activatesDefault = a;
    public void SetIconFromIconName(EntryIconPosition pos, string? iconName) { }
    public void SetIconActivatable(EntryIconPosition pos, bool activatable) { }
    public void SetIconTooltipText(EntryIconPosition pos, string? tooltip) { }
    public void SetProgressFraction(double f) { }
    public void SetAttributes(Pango.AttrList? a) { }
    /// <summary>
    /// GTK's get_buffer returns the entry's one buffer object. This stub makes a new wrapper on
    /// each call, and the wrapper reads and writes through to the entry.
    /// </summary>
    public EntryBuffer GetBuffer() => new(this);
    public int GetTextLength() => GetText().Length;
    public void SetExtraMenu(Gio.MenuModel? model) { }
    public void PressIcon(EntryIconPosition pos) { OnIconPress?.Invoke(this, new IconPressSignalArgs(pos)); OnIconRelease?.Invoke(this, new IconPressSignalArgs(pos)); }

    /// <summary>Enter pressed in the entry: raises activate (and activates the window's default widget when asked).</summary>
    protected override bool ActivateSelf()
    {
        OnActivate?.Invoke(this, EventArgs.Empty);
        if (_activatesDefault && GetRoot() is Window w && w.GetDefaultWidget() is { } d) d.Activate();
        return true;
    }
}

[Flags]
public enum InputHints { None = 0, Spellcheck = 1, NoSpellcheck = 2, WordCompletion = 4, Lowercase = 8, UppercaseChars = 16, UppercaseWords = 32, UppercaseSentences = 64, InhibitOsk = 128, VerticalWriting = 256, Emoji = 512, NoEmoji = 1024, Private = 2048 }

public sealed class EntryBuffer : GObject.Object
{
    readonly Entry? _entry;
    internal EntryBuffer(Entry? e) => _entry = e;
    /// <summary>
    /// Both arguments are ignored, and the buffer is tied to no entry, so GetText returns "" and
    /// SetText does nothing. A GtkEntryBuffer made this way would hold the initial text.
    /// </summary>
    public static EntryBuffer New(string? text, int n) => new(null);
    public string GetText() => _entry?.GetText() ?? "";
    public void SetText(string text, int n) => _entry?.SetText(text);
    public uint GetLength() => (uint)GetText().Length;
}

public class PasswordEntry : EditableWidget
{
    public static PasswordEntry New() => new();
    public event SignalHandler<PasswordEntry>? OnActivate;
    public bool ShowPeekIcon { get; set; }
    public void SetShowPeekIcon(bool s) => ShowPeekIcon = s;
    public void SetExtraMenu(Gio.MenuModel? m) { }
    public bool ActivatesDefault { get; set; }
    public void SetActivatesDefault(bool a) => ActivatesDefault = a;
    protected override bool ActivateSelf() { OnActivate?.Invoke(this, EventArgs.Empty); return true; }
}

public class SearchEntry : EditableWidget
{
    uint _delay = 150;
    public static SearchEntry New() => new();
    public event SignalHandler<SearchEntry>? OnSearchChanged;
    public event SignalHandler<SearchEntry>? OnActivate;
    public event SignalHandler<SearchEntry>? OnStopSearch;
    public event SignalHandler<SearchEntry>? OnNextMatch;
    public event SignalHandler<SearchEntry>? OnPreviousMatch;
    public uint SearchDelay { get => _delay; set => _delay = value; }
    public void SetSearchDelay(uint delay) => _delay = delay;
    public void SetKeyCaptureWidget(Widget? w) { }
    public void SetInputPurpose(InputPurpose p) { }
    public void SetInputHints(InputHints h) { }

    /// <summary>search-changed follows each change (GTK delays it by search-delay; headless it comes at once).</summary>
    protected override void TextChanged() => OnSearchChanged?.Invoke(this, EventArgs.Empty);
    protected override bool ActivateSelf() { OnActivate?.Invoke(this, EventArgs.Empty); return true; }
    public void StopSearch() => OnStopSearch?.Invoke(this, EventArgs.Empty);
}

public class Text : EditableWidget
{
    public bool Visibility { get; set; } = true;
    public void SetVisibility(bool v) => Visibility = v;
    public static Text New() => new();
    public event SignalHandler<Text>? OnActivate;
    protected override bool ActivateSelf() { OnActivate?.Invoke(this, EventArgs.Empty); return true; }
}

public class Adjustment : GObject.Object
{
    double _value, _lower, _upper, _step, _page, _pageSize;
    public static Adjustment New(double value, double lower, double upper, double stepIncrement, double pageIncrement, double pageSize)
        => new() { _value = value, _lower = lower, _upper = upper, _step = stepIncrement, _page = pageIncrement, _pageSize = pageSize };
    public event SignalHandler<Adjustment>? OnValueChanged;
    public event SignalHandler<Adjustment>? OnChanged;
    public double Value { get => _value; set => SetValue(value); }
    public double GetValue() => _value;
    public void SetValue(double value)
    {
        value = Math.Clamp(value, _lower, Math.Max(_lower, _upper - _pageSize));
        if (value == _value) return;
        _value = value;
        OnValueChanged?.Invoke(this, EventArgs.Empty);
        Notify("value");
    }
    public double Lower { get => _lower; set { _lower = value; OnChanged?.Invoke(this, EventArgs.Empty); } }
    public double Upper { get => _upper; set { _upper = value; OnChanged?.Invoke(this, EventArgs.Empty); } }
    public double GetLower() => _lower;
    public double GetUpper() => _upper;
    public void SetLower(double l) => Lower = l;
    public void SetUpper(double u) => Upper = u;
    public double GetPageSize() => _pageSize;
    public void SetPageSize(double p) => _pageSize = p;
    public double GetStepIncrement() => _step;
    public void SetStepIncrement(double s) => _step = s;
    public double GetPageIncrement() => _page;
    public void SetPageIncrement(double p) => _page = p;
    public void Configure(double value, double lower, double upper, double step, double page, double pageSize)
    { _lower = lower; _upper = upper; _step = step; _page = page; _pageSize = pageSize; SetValue(value); OnChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// GTK's clamp_page moves the value so that the range from lower to upper is as visible as it
    /// can be. Here the value does not change.
    /// </summary>
    public void ClampPage(double lower, double upper) { }
}

public class Range : Widget
{
    protected Adjustment _adj = Adjustment.New(0, 0, 100, 1, 10, 0);
    int _digits = 1;
    protected Range() => Hook(_adj);
    protected void Hook(Adjustment a) => a.OnValueChanged += (_, _) => { OnValueChanged?.Invoke(this, EventArgs.Empty); Notify("value"); };
    public event SignalHandler<Range>? OnValueChanged;
    public Adjustment GetAdjustment() => _adj;
    /// <summary>
    /// Only the field is replaced. The value-changed hook set up in the constructor stays on the
    /// old adjustment, so the range no longer raises value-changed for the new one. A GtkRange
    /// follows the adjustment it is given.
    /// </summary>
    public void SetAdjustment(Adjustment a) => _adj = a;
    public double GetValue() => _adj.GetValue();
    public void SetValue(double v) => _adj.SetValue(v);
    public double Value { get => GetValue(); set => SetValue(value); }
    public void SetRange(double min, double max) { _adj.SetLower(min); _adj.SetUpper(max); _adj.SetValue(_adj.GetValue()); }
    public void SetIncrements(double step, double page) { _adj.SetStepIncrement(step); _adj.SetPageIncrement(page); }
    public void SetInverted(bool i) { }
    public void SetRoundDigits(int d) => _digits = d;
    public int GetRoundDigits() => _digits;
    public void SetShowFillLevel(bool s) { }
    public void SetFillLevel(double f) { }
}

public class Scale : Range
{
    bool _drawValue;
    int _digits;
    /// <summary>
    /// The adjustment passed in is stored but never hooked, so changes to its value do not raise
    /// the scale's value-changed. GTK connects a scale to the adjustment it is given.
    /// </summary>
    public static Scale New(Orientation o, Adjustment? adj) { var s = new Scale(); if (adj != null) s._adj = adj; return s; }
    public static Scale NewWithRange(Orientation o, double min, double max, double step)
    {
        var s = new Scale();
        s._adj = Adjustment.New(min, min, max, step, step * 10, 0);
        s.Hook(s._adj);                      // value-changed follows the scale's own adjustment
        return s;
    }
    public bool DrawValue { get => _drawValue; set => _drawValue = value; }
    public void SetDrawValue(bool d) => _drawValue = d;
    public void SetDigits(int d) => _digits = d;
    public int GetDigits() => _digits;
    public void SetValuePos(PositionType p) { }
    public void SetHasOrigin(bool h) { }
    public void AddMark(double value, PositionType position, string? markup) { }
    public void ClearMarks() { }
    public void SetFormatValueFunc(Func<Scale, double, string>? f) { }
}

public class SpinButton : EditableWidget
{
    readonly Adjustment _adj;
    uint _digits;
    bool _numeric;
    SpinButton(double min, double max, double step)
    {
        _adj = Adjustment.New(min, min, max, step, step * 10, 0);
        _adj.OnValueChanged += (_, _) => { base.SetText(Format(_adj.GetValue())); OnValueChanged?.Invoke(this, EventArgs.Empty); Notify("value"); };
        base.SetText(Format(min));
    }
    public static SpinButton NewWithRange(double min, double max, double step) => new(min, max, step);
    /// <summary>
    /// The adjustment passed in is not used. Only its lower, upper and step are copied into a new
    /// adjustment, which starts at lower, not at the passed adjustment's value, and GetAdjustment
    /// returns the copy. The climb rate is dropped. GTK's spin button uses and shares the given
    /// adjustment itself.
    /// </summary>
    public static SpinButton New(Adjustment? adj, double climbRate, uint digits) => new(adj?.GetLower() ?? 0, adj?.GetUpper() ?? 100, adj?.GetStepIncrement() ?? 1) { _digits = digits };

    public event SignalHandler<SpinButton>? OnValueChanged;
    public event ReturnSignalHandler<SpinButton, bool>? OnOutput;
    public event SignalHandler<SpinButton>? OnActivate;

    string Format(double v) => v.ToString("F" + _digits, System.Globalization.CultureInfo.InvariantCulture);

    public double Value { get => _adj.GetValue(); set => SetValue(value); }
    public double GetValue() => _adj.GetValue();
    public int GetValueAsInt() => (int)Math.Round(_adj.GetValue());
    public void SetValue(double v) { _adj.SetValue(v); if (OnOutput?.Invoke(this, EventArgs.Empty) != true) base.SetText(Format(_adj.GetValue())); }
    public Adjustment GetAdjustment() => _adj;
    /// <summary>
    /// GTK's set_range also moves the current value into the new range. Here the value and text
    /// stay as they were until the next SetValue. For example, a value of 50 stays 50 after
    /// SetRange(0, 10).
    /// </summary>
    public void SetRange(double min, double max) { _adj.SetLower(min); _adj.SetUpper(max); }
    public void SetIncrements(double step, double page) { _adj.SetStepIncrement(step); _adj.SetPageIncrement(page); }
    public void SetDigits(uint d) { _digits = d; base.SetText(Format(_adj.GetValue())); }
    public uint GetDigits() => _digits;
    public void SetNumeric(bool n) => _numeric = n;
    /// <summary>
    /// Wrapping and snapping to ticks are ignored here. In GTK, wrap makes the value go from the
    /// upper limit back to the lower one, and snap-to-ticks rounds to the nearest step.
    /// </summary>
    public void SetWrap(bool w) { }
    public void SetSnapToTicks(bool s) { }
    public void SetClimbRate(double r) { }
    public void SetUpdatePolicy(SpinButtonUpdatePolicy p) { }
    public void Update() { if (double.TryParse(GetText(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) _adj.SetValue(v); }
    protected override bool ActivateSelf() { Update(); OnActivate?.Invoke(this, EventArgs.Empty); return true; }
}

public enum SpinButtonUpdatePolicy { Always, IfValid }

public class Image : Widget
{
    string? _icon, _file;
    Gdk.Paintable? _paintable;
    int _pixelSize = -1;
    public static Image New() => new();
    public static Image NewFromIconName(string? iconName) => new() { _icon = iconName };
    public static Image NewFromFile(string filename) => new() { _file = filename };
    public static Image NewFromPaintable(Gdk.Paintable? paintable) => new() { _paintable = paintable };
    /// <summary>
    /// The pixbuf is ignored, so the image shows nothing. GTK would display it.
    /// </summary>
    public static Image NewFromPixbuf(GdkPixbuf.Pixbuf? pixbuf) => new();
    /// <summary>
    /// The icon is ignored, so the image has no icon name, file or paintable. GTK would display it.
    /// </summary>
    public static Image NewFromGicon(Gio.Icon icon) => new();
    public string? IconName { get => _icon; set => SetFromIconName(value); }
    public string? GetIconName() => _icon;
    public void SetFromIconName(string? name) { _icon = name; _file = null; _paintable = null; Notify("icon-name"); }
    public void SetFromFile(string? filename) { _file = filename; _icon = null; _paintable = null; Notify("file"); }
    public void SetFromPaintable(Gdk.Paintable? p) { _paintable = p; _icon = null; _file = null; Notify("paintable"); }
    /// <summary>
    /// Does nothing. In GTK this replaces whatever the image showed before.
    /// </summary>
    public void SetFromPixbuf(GdkPixbuf.Pixbuf? p) { }
    public void SetFromGicon(Gio.Icon? icon) { }
    public string? File => _file;
    public Gdk.Paintable? GetPaintable() => _paintable;
    public int PixelSize { get => _pixelSize; set => _pixelSize = value; }
    public void SetPixelSize(int s) => _pixelSize = s;
    public int GetPixelSize() => _pixelSize;
    public void SetIconSize(IconSize s) { }
    public void Clear() { _icon = null; _file = null; _paintable = null; }
}

public class Picture : Widget
{
    Gdk.Paintable? _paintable;
    string? _file;
    ContentFit _fit = ContentFit.Contain;
    bool _canShrink = true, _keepAspect = true;
    string? _alt;
    public static Picture New() => new();
    public static Picture NewForFilename(string? filename) => new() { _file = filename, _paintable = TryLoad(filename) };
    public static Picture NewForPaintable(Gdk.Paintable? paintable) => new() { _paintable = paintable };
    public static Picture NewForFile(Gio.File? file) => NewForFilename(file?.GetPath());
    public static Picture NewForPixbuf(GdkPixbuf.Pixbuf? pixbuf) => new();

    static Gdk.Paintable? TryLoad(string? f)
    {
        try { return f != null && System.IO.File.Exists(f) ? Gdk.Texture.NewFromFilename(f) : null; }
        catch (Exception e) when (e is GLib.GException or IOException) { return null; }
    }

    public Gdk.Paintable? Paintable { get => _paintable; set => SetPaintable(value); }
    public Gdk.Paintable? GetPaintable() => _paintable;
    public void SetPaintable(Gdk.Paintable? p) { _paintable = p; Notify("paintable"); }
    public void SetFilename(string? f) { _file = f; _paintable = TryLoad(f); Notify("file"); }
    public void SetFile(Gio.File? f) => SetFilename(f?.GetPath());
    public void SetPixbuf(GdkPixbuf.Pixbuf? p) { }
    public string? Filename => _file;
    public ContentFit ContentFit { get => _fit; set => _fit = value; }
    public void SetContentFit(ContentFit f) => _fit = f;
    public ContentFit GetContentFit() => _fit;
    public bool CanShrink { get => _canShrink; set => _canShrink = value; }
    public void SetCanShrink(bool c) => _canShrink = c;
    public void SetKeepAspectRatio(bool k) => _keepAspect = k;
    public string? AlternativeText { get => _alt; set => _alt = value; }
    public void SetAlternativeText(string? t) => _alt = t;
}

/// <summary>A media stream: keeps playing/ended/muted/volume state; no sound or picture comes out.</summary>
public class MediaStream : GObject.Object, Gdk.Paintable
{
    bool _playing, _ended, _muted, _loop;
    double _volume = 1;
    long _timestamp;
    GLib.GException? _error;
    public bool Playing { get => _playing; set => SetPlaying(value); }
    public bool GetPlaying() => _playing;
    public void SetPlaying(bool p) => Set(ref _playing, p, "playing");
    public void Play() => SetPlaying(true);
    public void Pause() => SetPlaying(false);
    public bool GetEnded() => _ended;
    /// <summary>Marks the stream finished, as the end of its data would.</summary>
    public void StreamEnded() { _playing = false; Notify("playing"); Set(ref _ended, true, "ended"); }
    public bool GetMuted() => _muted;
    public void SetMuted(bool m) => Set(ref _muted, m, "muted");
    public double GetVolume() => _volume;
    public void SetVolume(double v) => Set(ref _volume, v, "volume");
    public bool GetLoop() => _loop;
    public void SetLoop(bool l) => _loop = l;
    public long GetTimestamp() => _timestamp;
    /// <summary>
    /// Fixed values stand in for what GTK learns from the media. Duration is always 0, a stream
    /// always reports audio and never video, and it is prepared and seekable from the start.
    /// Intrinsic size is 0 by 0.
    /// </summary>
    public long GetDuration() => 0;
    public void Seek(long timestamp) { _timestamp = timestamp; Notify("timestamp"); }
    public bool IsPrepared() => true;
    public bool IsSeekable() => true;
    public GLib.GException? GetError() => _error;
    public void GError(GLib.GException e) { _error = e; Notify("error"); }
    public bool HasAudio() => true;
    public bool HasVideo() => false;
    public int GetIntrinsicWidth() => 0;
    public int GetIntrinsicHeight() => 0;
}

public class MediaFile : MediaStream
{
    public string? Filename { get; private set; }
    public Gio.InputStream? Stream { get; private set; }
    public static MediaFile New() => new();
    public static MediaFile NewForFilename(string filename) => new() { Filename = filename };
    public static MediaFile NewForFile(Gio.File file) => new() { Filename = file.GetPath() };
    public static MediaFile NewForInputStream(Gio.InputStream stream) => new() { Stream = stream };
    public static MediaFile NewForResource(string path) => new();
    public void SetFilename(string? f) => Filename = f;
    public void SetInputStream(Gio.InputStream? s, bool closeOnEnd) => Stream = s;
    public void Clear() { Filename = null; Stream = null; }

    // A file played is heard through Debian's paplay (PulseAudio), as GStreamer would send it to the sound server; the
    // tool's end is the stream's end. Without the tool or a sound server the stream stays playing, as before.
    System.Diagnostics.Process? _tool;
    public MediaFile() => OnNotify += (_, e) =>
    {
        if (e.Pspec.GetName() != "playing") return;
        try { if (_tool is { HasExited: false } old) old.Kill(); } catch (InvalidOperationException) { }
        _tool = null;
        if (!GetPlaying() || Filename is not { } f || !System.IO.File.Exists(f)) return;
        try
        {
            var tool = _tool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("paplay", [f]) { RedirectStandardError = true });
            if (tool is null) return;
            tool.EnableRaisingEvents = true;
            tool.Exited += (_, _) => GLib.Functions.IdleAdd(0, () => { if (_tool == tool && tool.ExitCode == 0) StreamEnded(); return false; });
        }
        catch (System.ComponentModel.Win32Exception) { }
    };
}

public class Video : Widget
{
    MediaStream? _stream;
    public static Video New() => new();
    public static Video NewForFilename(string? filename) => new() { _stream = filename == null ? null : MediaFile.NewForFilename(filename) };
    public static Video NewForMediaStream(MediaStream? stream) => new() { _stream = stream };
    public static Video NewForFile(Gio.File? file) => new() { _stream = file == null ? null : MediaFile.NewForFile(file) };
    public MediaStream? GetMediaStream() => _stream;
    public void SetMediaStream(MediaStream? s) => _stream = s;
    public void SetFilename(string? f) => _stream = f == null ? null : MediaFile.NewForFilename(f);
    /// <summary>
    /// The stream is started at once, and only when a stream is already set. The Autoplay property
    /// is not updated. GTK keeps the autoplay flag and starts a stream when it is ready and the
    /// video is mapped.
    /// </summary>
    public void SetAutoplay(bool a) { if (a) _stream?.Play(); }
    public void SetLoop(bool l) => _stream?.SetLoop(l);
    public bool Autoplay { get; set; }
    public bool Loop { get; set; }
    public ContentFit ContentFit { get; set; }
    public void SetGraphicsOffload(GraphicsOffloadEnabled e) { }
}

public enum GraphicsOffloadEnabled { Enabled, Disabled }

public class MediaControls : Widget
{
    MediaStream? _stream;
    public static MediaControls New(MediaStream? stream) => new() { _stream = stream };
    public MediaStream? GetMediaStream() => _stream;
    public void SetMediaStream(MediaStream? s) => _stream = s;
}

public class Overlay : Widget
{
    Widget? _child;
    public static Overlay New() => new();
    public Widget? Child { get => _child; set => SetChild(value); }
    public Widget? GetChild() => _child;
    public void SetChild(Widget? child)
    {
        SetSlot(ref _child, child, 0);
    }
    public void AddOverlay(Widget widget) => AddChild(widget);
    public void RemoveOverlay(Widget widget) => RemoveChild(widget);
    public void SetMeasureOverlay(Widget w, bool measure) { }
    public void SetClipOverlay(Widget w, bool clip) { }
    protected override void ChildRemoved(Widget c) { if (c == _child) _child = null; }
}

public class ScrolledWindow : SingleChild
{
    PolicyType _h = PolicyType.Automatic, _v = PolicyType.Automatic;
    Adjustment _hadj = Adjustment.New(0, 0, 0, 1, 10, 0), _vadj = Adjustment.New(0, 0, 0, 1, 10, 0);
    public static ScrolledWindow New() => new();
    public void SetPolicy(PolicyType h, PolicyType v) { _h = h; _v = v; }
    public void GetPolicy(out PolicyType h, out PolicyType v) { h = _h; v = _v; }
    public PolicyType HscrollbarPolicy { get => _h; set => _h = value; }
    public PolicyType VscrollbarPolicy { get => _v; set => _v = value; }
    public Adjustment GetVadjustment() => _vadj;
    public Adjustment GetHadjustment() => _hadj;
    public void SetVadjustment(Adjustment? a) { if (a != null) _vadj = a; }
    public void SetHadjustment(Adjustment? a) { if (a != null) _hadj = a; }
    public Adjustment Vadjustment => _vadj;
    public Adjustment Hadjustment => _hadj;
    public bool PropagateNaturalHeight { get; set; }
    public bool PropagateNaturalWidth { get; set; }
    public void SetPropagateNaturalHeight(bool p) => PropagateNaturalHeight = p;
    public void SetPropagateNaturalWidth(bool p) => PropagateNaturalWidth = p;
    public int MaxContentHeight { get; set; } = -1;
    public int MinContentHeight { get; set; } = -1;
    public int MaxContentWidth { get; set; } = -1;
    public int MinContentWidth { get; set; } = -1;
    public void SetMaxContentHeight(int h) => MaxContentHeight = h;
    public void SetMinContentHeight(int h) => MinContentHeight = h;
    public void SetMaxContentWidth(int w) => MaxContentWidth = w;
    public void SetMinContentWidth(int w) => MinContentWidth = w;
    public void SetHasFrame(bool f) { }
    public void SetKineticScrolling(bool k) { }
    public void SetOverlayScrolling(bool o) { }
    public void SetPlacement(CornerType c) { }
    public bool ScrollChild(ScrollType scroll, bool horizontal)
    {
        var a = horizontal ? _hadj : _vadj;
        a.SetValue(scroll == ScrollType.Start ? a.GetLower() : scroll == ScrollType.End ? a.GetUpper() : a.GetValue());
        return true;
    }
    public event ReturnSignalHandler<ScrolledWindow, bool>? OnScrollChild;
    public event SignalHandler<ScrolledWindow>? OnEdgeReached;
}

public enum CornerType { TopLeft, BottomLeft, TopRight, BottomRight }

public class Viewport : SingleChild
{
    public static Viewport New(Adjustment? h, Adjustment? v) => new();
    public void SetScrollToFocus(bool s) { }
    public void ScrollTo(Widget w, ScrollInfo? info) { }
}

public sealed class ScrollInfo : GObject.Object { public static ScrollInfo New() => new(); }

public class Frame : SingleChild
{
    public static Frame New(string? label) => new() { Label = label };
    public string? Label { get; set; }
    public void SetLabel(string? l) => Label = l;
    public void SetLabelWidget(Widget? w) { }
}

public class Revealer : SingleChild
{
    bool _reveal;
    public static Revealer New() => new();
    public bool RevealChild { get => _reveal; set => SetRevealChild(value); }
    public bool GetRevealChild() => _reveal;
    public void SetRevealChild(bool r)
    {
        if (!Set(ref _reveal, r, "reveal-child")) return;
        foreach (var c in Children) c.UpdateMapped();
        Notify("child-revealed");
    }
    public bool GetChildRevealed() => _reveal;
    protected override bool ChildShown(Widget child) => _reveal;
    public RevealerTransitionType TransitionType { get; set; }
    public void SetTransitionType(RevealerTransitionType t) => TransitionType = t;
    public void SetTransitionDuration(uint d) { }
}

public class Expander : Widget
{
    bool _expanded;
    string? _label;
    Widget? _child, _labelWidget;
    public static Expander New(string? label) => new() { _label = label };
    public event SignalHandler<Expander>? OnActivate;
    public bool Expanded { get => _expanded; set => SetExpanded(value); }
    public bool GetExpanded() => _expanded;
    public void SetExpanded(bool e)
    {
        if (!Set(ref _expanded, e, "expanded")) return;
        foreach (var c in Children) c.UpdateMapped();
    }
    protected override bool ChildShown(Widget child) => child != _child || _expanded;
    public string? Label { get => _label; set => _label = value; }
    public void SetLabel(string? l) => _label = l;
    public string? GetLabel() => _label;
    public Widget? GetChild() => _child;
    public void SetChild(Widget? child) => SetSlot(ref _child, child);
    public void SetLabelWidget(Widget? w) => SetSlot(ref _labelWidget, w, 0);
    public void SetUseMarkup(bool u) { }
    public void SetResizeToplevel(bool r) { }
    protected override bool ActivateSelf() { OnActivate?.Invoke(this, EventArgs.Empty); SetExpanded(!_expanded); return true; }
}

public class Separator : Widget
{
    public static Separator New(Orientation orientation) => new() { Orientation = orientation };
    public Orientation Orientation { get; set; }
}

public class Spinner : Widget
{
    bool _spinning;
    public static Spinner New() => new();
    public bool Spinning { get => _spinning; set => SetSpinning(value); }
    public bool GetSpinning() => _spinning;
    public void SetSpinning(bool s) => Set(ref _spinning, s, "spinning");
    public void Start() => SetSpinning(true);
    public void Stop() => SetSpinning(false);
}

public class ProgressBar : Widget
{
    double _fraction;
    public static ProgressBar New() => new();
    public double Fraction { get => _fraction; set => SetFraction(value); }
    public double GetFraction() => _fraction;
    public void SetFraction(double f) => Set(ref _fraction, Math.Clamp(f, 0, 1), "fraction");
    public string? Text { get; set; }
    public void SetText(string? t) => Text = t;
    public string? GetText() => Text;
    public void SetShowText(bool s) { }
    public void SetPulseStep(double s) { }
    public void Pulse() { }
    public void SetInverted(bool i) { }
    public void SetEllipsize(Pango.EllipsizeMode m) { }
}

public class LevelBar : Widget
{
    double _value, _min, _max = 1;
    public static LevelBar New() => new();
    public static LevelBar NewForInterval(double min, double max) => new() { _min = min, _max = max };
    public double Value { get => _value; set => SetValue(value); }
    public double GetValue() => _value;
    public void SetValue(double v) => Set(ref _value, Math.Clamp(v, _min, _max), "value");
    public double GetMinValue() => _min;
    public double GetMaxValue() => _max;
    public void SetMinValue(double v) => _min = v;
    public void SetMaxValue(double v) => _max = v;
    public void SetMode(LevelBarMode m) { }
    public void SetInverted(bool i) { }
    public void AddOffsetValue(string name, double value) { }
    public void RemoveOffsetValue(string? name) { }
}

/// <summary>A list of strings, the model of a drop-down.</summary>
public sealed class StringList : GObject.Object, Gio.ListModel
{
    readonly List<StringObject> _items = new();
    public static StringList New(string[]? strings) { var l = new StringList(); foreach (var s in strings ?? []) l.Append(s); return l; }
    public void Append(string s) { _items.Add(new StringObject(s)); Notify("n-items"); }
    public void Remove(uint position) { _items.RemoveAt((int)position); Notify("n-items"); }
    public void Splice(uint position, uint nRemovals, string[]? additions)
    {
        _items.RemoveRange((int)position, (int)nRemovals);
        _items.InsertRange((int)position, (additions ?? []).Select(a => new StringObject(a)));
        Notify("n-items");
    }
    public string? GetString(uint position) => position < _items.Count ? _items[(int)position].GetString() : null;
    public uint GetNItems() => (uint)_items.Count;
    public GObject.Object? GetObject(uint position) => position < _items.Count ? _items[(int)position] : null;
    public GObject.Object? GetItem(uint position) => GetObject(position);
}

public sealed class StringObject : GObject.Object
{
    readonly string _s;
    public StringObject(string s) => _s = s;
    public static StringObject New(string s) => new(s);
    public string GetString() => _s;
    public string String => _s;
}

public class DropDown : Widget
{
    Gio.ListModel? _model;
    uint _selected;
    bool _enableSearch;
    public const uint InvalidListPosition = uint.MaxValue;
    public static DropDown New(Gio.ListModel? model, Expression? expression) => new() { _model = model, _selected = model != null && model.GetNItems() > 0 ? 0 : InvalidListPosition };
    public static DropDown NewFromStrings(string[] strings) => New(StringList.New(strings), null);

    public Gio.ListModel? Model { get => _model; set => SetModel(value); }
    public Gio.ListModel? GetModel() => _model;
    public void SetModel(Gio.ListModel? m)
    {
        _model = m;
        Notify("model");
        SetSelected(m != null && m.GetNItems() > 0 ? 0 : InvalidListPosition);
    }

    /// <summary>The selected position; notify::selected follows a change.</summary>
    public uint Selected { get => _selected; set => SetSelected(value); }
    public uint GetSelected() => _selected;
    public void SetSelected(uint position)
    {
        if (_model != null && position != InvalidListPosition && position >= _model.GetNItems()) position = InvalidListPosition;
        if (Set(ref _selected, position, "selected")) Notify("selected-item");
    }
    public GObject.Object? GetSelectedItem() => _model != null && _selected != InvalidListPosition ? _model.GetObject(_selected) : null;
    public GObject.Object? SelectedItem => GetSelectedItem();
    public bool EnableSearch { get => _enableSearch; set => _enableSearch = value; }
    public void SetEnableSearch(bool e) => _enableSearch = e;
    public void SetExpression(Expression? e) { }
    public void SetFactory(ListItemFactory? f) { }
    public void SetListFactory(ListItemFactory? f) { }
    public void SetShowArrow(bool s) { }
    public void SetSearchMatchMode(StringFilterMatchMode m) { }
    public void SetHeaderFactory(ListItemFactory? f) { }
}

public enum StringFilterMatchMode { Exact, Substring, Prefix }
public class Expression : GObject.Object { }
public class ListItemFactory : GObject.Object { }

public class ListBoxRow : SingleChild
{
    bool _activatable = true, _selectable = true;
    public static ListBoxRow New() => new();
    public event SignalHandler<ListBoxRow>? OnActivate;
    public bool Activatable { get => _activatable; set => _activatable = value; }
    public void SetActivatable(bool a) => _activatable = a;
    public bool GetActivatable() => _activatable;
    public bool Selectable { get => _selectable; set => _selectable = value; }
    public void SetSelectable(bool s) => _selectable = s;
    public bool GetSelectable() => _selectable;
    public int GetIndex() => GetParent() is ListBox lb ? lb.IndexOfRow(this) : -1;
    public bool IsSelected() => GetParent() is ListBox lb && lb.GetSelectedRows().Contains(this);
    public void Changed() { }
    public void SetHeader(Widget? header) { }
    protected override bool ActivateSelf()
    {
        if (!_activatable) return false;
        OnActivate?.Invoke(this, EventArgs.Empty);
        if (GetParent() is ListBox lb) lb.RowActivated(this);
        return true;
    }
}

public class ListBox : Widget
{
    SelectionMode _mode = SelectionMode.Single;
    readonly List<ListBoxRow> _selected = new();
    bool _single;
    Widget? _placeholder;
    public static ListBox New() => new();

    public sealed class RowActivatedSignalArgs : SignalArgs
    {
        public RowActivatedSignalArgs(ListBoxRow row) => Row = row;
        public ListBoxRow Row { get; }
    }
    public sealed class RowSelectedSignalArgs : SignalArgs
    {
        public RowSelectedSignalArgs(ListBoxRow? row) => Row = row;
        public ListBoxRow? Row { get; }
    }
    public event SignalHandler<ListBox, RowActivatedSignalArgs>? OnRowActivated;
    public event SignalHandler<ListBox, RowSelectedSignalArgs>? OnRowSelected;
    public event SignalHandler<ListBox>? OnSelectedRowsChanged;

    IEnumerable<ListBoxRow> Rows => Children.OfType<ListBoxRow>();
    internal int IndexOfRow(ListBoxRow r) => Rows.ToList().IndexOf(r);

    ListBoxRow Wrap(Widget child) => child as ListBoxRow ?? new ListBoxRow { Child = child };
    public void Append(Widget child) => AddChild(Wrap(child));
    public void Prepend(Widget child) => AddChild(Wrap(child), 0);
    public void Insert(Widget child, int position) => AddChild(Wrap(child), position);
    public void Remove(Widget child)
    {
        var row = child as ListBoxRow ?? child.GetParent() as ListBoxRow;
        if (row != null && row.GetParent() == this) RemoveChild(row);
    }
    public void RemoveAll() { foreach (var c in Children.ToArray()) if (c != _placeholder) RemoveChild(c); }
    protected override void ChildRemoved(Widget c)
    {
        if (c is ListBoxRow r && _selected.Remove(r)) { OnRowSelected?.Invoke(this, new RowSelectedSignalArgs(GetSelectedRow())); OnSelectedRowsChanged?.Invoke(this, EventArgs.Empty); }
    }
    public ListBoxRow? GetRowAtIndex(int index) => Rows.ElementAtOrDefault(index);
    public ListBoxRow? GetSelectedRow() => _selected.FirstOrDefault();
    public List<ListBoxRow> GetSelectedRows() => _selected.ToList();
    public SelectionMode SelectionMode { get => _mode; set => _mode = value; }
    public void SetSelectionMode(SelectionMode m) { _mode = m; if (m == SelectionMode.None) UnselectAll(); }
    public SelectionMode GetSelectionMode() => _mode;
    public void SelectRow(ListBoxRow? row)
    {
        if (_mode == SelectionMode.None) return;
        if (row == null) { UnselectAll(); return; }
        if (!row.Selectable || _selected.Contains(row)) return;
        if (_mode != SelectionMode.Multiple) _selected.Clear();
        _selected.Add(row);
        OnRowSelected?.Invoke(this, new RowSelectedSignalArgs(row));
        OnSelectedRowsChanged?.Invoke(this, EventArgs.Empty);
    }
    public void UnselectRow(ListBoxRow row) { if (_selected.Remove(row)) { OnRowSelected?.Invoke(this, new RowSelectedSignalArgs(GetSelectedRow())); OnSelectedRowsChanged?.Invoke(this, EventArgs.Empty); } }
    public void UnselectAll() { if (_selected.Count == 0) return; _selected.Clear(); OnRowSelected?.Invoke(this, new RowSelectedSignalArgs(null)); OnSelectedRowsChanged?.Invoke(this, EventArgs.Empty); }
    public void SelectAll() { foreach (var r in Rows) SelectRow(r); }
    public bool ActivateOnSingleClick { get => _single; set => _single = value; }
    public void SetActivateOnSingleClick(bool s) => _single = s;
    public void SetPlaceholder(Widget? p) => SetSlot(ref _placeholder, p);
    public void SetShowSeparators(bool s) { }
    /// <summary>
    /// Filter, sort and header functions are ignored, so rows always keep insertion order and all
    /// of them count. GTK applies these functions to the rows.
    /// </summary>
    public void SetFilterFunc(Func<ListBoxRow, bool>? f) { }
    public void SetSortFunc(Func<ListBoxRow, ListBoxRow, int>? f) { }
    public void SetHeaderFunc(Action<ListBoxRow, ListBoxRow?>? f) { }
    public void InvalidateFilter() { }
    public void InvalidateSort() { }
    public void InvalidateHeaders() { }
    /// <summary>
    /// Does nothing, so the list gets no rows from the model. GTK's bind_model creates one row per
    /// item and keeps the rows in step with the model.
    /// </summary>
    public void BindModel(Gio.ListModel? model, Func<GObject.Object, Widget>? create) { }

    /// <summary>A row was activated (a click on it, or Enter): selects it when single-click, raises row-activated.</summary>
    internal void RowActivated(ListBoxRow row)
    {
        if (_mode != SelectionMode.None) SelectRow(row);
        OnRowActivated?.Invoke(this, new RowActivatedSignalArgs(row));
    }
}

public class FlowBoxChild : SingleChild
{
    public static FlowBoxChild New() => new();
    public event SignalHandler<FlowBoxChild>? OnActivate;
    public int GetIndex() => GetParent() is FlowBox fb ? fb.Children.ToList().IndexOf(this) : -1;
    public bool IsSelected() => GetParent() is FlowBox fb && fb.GetSelectedChildren().Contains(this);
    public void Changed() { }
    protected override bool ActivateSelf()
    {
        OnActivate?.Invoke(this, EventArgs.Empty);
        if (GetParent() is FlowBox fb) fb.ChildActivated(this);
        return true;
    }
}

public class FlowBox : Widget
{
    SelectionMode _mode = SelectionMode.Single;
    readonly List<FlowBoxChild> _selected = new();
    uint _minPer = 0, _maxPer = 7;
    public static FlowBox New() => new();

    public sealed class ChildActivatedSignalArgs : SignalArgs
    {
        public ChildActivatedSignalArgs(FlowBoxChild c) => Child = c;
        public FlowBoxChild Child { get; }
    }
    public event SignalHandler<FlowBox, ChildActivatedSignalArgs>? OnChildActivated;
    public event SignalHandler<FlowBox>? OnSelectedChildrenChanged;

    FlowBoxChild Wrap(Widget child) => child as FlowBoxChild ?? new FlowBoxChild { Child = child };
    public void Append(Widget child) => AddChild(Wrap(child));
    public void Prepend(Widget child) => AddChild(Wrap(child), 0);
    public void Insert(Widget child, int position) => AddChild(Wrap(child), position);
    public void Remove(Widget child)
    {
        var c = child as FlowBoxChild ?? child.GetParent() as FlowBoxChild;
        if (c != null && c.GetParent() == this) RemoveChild(c);
    }
    public void RemoveAll() { foreach (var c in Children.ToArray()) RemoveChild(c); }
    public FlowBoxChild? GetChildAtIndex(int index) => Children.OfType<FlowBoxChild>().ElementAtOrDefault(index);
    public List<FlowBoxChild> GetSelectedChildren() => _selected.ToList();
    public void SelectChild(FlowBoxChild c) { if (_mode == SelectionMode.None || _selected.Contains(c)) return; if (_mode != SelectionMode.Multiple) _selected.Clear(); _selected.Add(c); OnSelectedChildrenChanged?.Invoke(this, EventArgs.Empty); }
    public void UnselectAll() { _selected.Clear(); OnSelectedChildrenChanged?.Invoke(this, EventArgs.Empty); }
    public SelectionMode SelectionMode { get => _mode; set => _mode = value; }
    public void SetSelectionMode(SelectionMode m) => _mode = m;
    public uint MaxChildrenPerLine { get => _maxPer; set => _maxPer = value; }
    public uint MinChildrenPerLine { get => _minPer; set => _minPer = value; }
    public void SetMaxChildrenPerLine(uint n) => _maxPer = n;
    public void SetMinChildrenPerLine(uint n) => _minPer = n;
    public uint ColumnSpacing { get; set; }
    public uint RowSpacing { get; set; }
    public void SetColumnSpacing(uint s) => ColumnSpacing = s;
    public void SetRowSpacing(uint s) => RowSpacing = s;
    public bool Homogeneous { get; set; }
    public void SetHomogeneous(bool h) => Homogeneous = h;
    public Orientation Orientation { get; set; }
    public void SetOrientation(Orientation o) => Orientation = o;
    public void SetActivateOnSingleClick(bool s) { }
    /// <summary>
    /// The filter and sort functions are ignored, as in ListBox, so children keep insertion order.
    /// </summary>
    public void SetFilterFunc(Func<FlowBoxChild, bool>? f) { }
    public void SetSortFunc(Func<FlowBoxChild, FlowBoxChild, int>? f) { }
    public void InvalidateFilter() { }
    internal void ChildActivated(FlowBoxChild c)
    {
        if (_mode != SelectionMode.None) SelectChild(c);
        OnChildActivated?.Invoke(this, new ChildActivatedSignalArgs(c));
    }
}

public class Grid : Widget
{
    readonly Dictionary<Widget, (int Col, int Row, int W, int H)> _cells = new();
    public static Grid New() => new();
    public void Attach(Widget child, int column, int row, int width, int height)
    {
        if (AddChild(child)) _cells[child] = (column, row, width, height);
    }
    public void AttachNextTo(Widget child, Widget? sibling, PositionType side, int width, int height)
    {
        var (c, r, w, h) = sibling != null && _cells.TryGetValue(sibling, out var s) ? s : (0, 0, 1, 1);
        (c, r) = side switch { PositionType.Left => (c - width, r), PositionType.Right => (c + w, r), PositionType.Top => (c, r - height), _ => (c, r + h) };
        Attach(child, c, r, width, height);
    }
    public void Remove(Widget child) => RemoveChild(child);
    protected override void ChildRemoved(Widget c) => _cells.Remove(c);
    public Widget? GetChildAt(int column, int row)
        => _cells.FirstOrDefault(kv => column >= kv.Value.Col && column < kv.Value.Col + kv.Value.W && row >= kv.Value.Row && row < kv.Value.Row + kv.Value.H).Key;
    public void QueryChild(Widget child, out int column, out int row, out int width, out int height)
    {
        var (c, r, w, h) = _cells.GetValueOrDefault(child);
        column = c; row = r; width = w; height = h;
    }
    public void RemoveRow(int position) { foreach (var kv in _cells.Where(kv => kv.Value.Row == position).ToList()) RemoveChild(kv.Key); }
    public void RemoveColumn(int position) { foreach (var kv in _cells.Where(kv => kv.Value.Col == position).ToList()) RemoveChild(kv.Key); }
    public int ColumnSpacing { get; set; }
    public int RowSpacing { get; set; }
    public void SetColumnSpacing(uint s) => ColumnSpacing = (int)s;
    public void SetRowSpacing(uint s) => RowSpacing = (int)s;
    public bool ColumnHomogeneous { get; set; }
    public bool RowHomogeneous { get; set; }
    public void SetColumnHomogeneous(bool h) => ColumnHomogeneous = h;
    public void SetRowHomogeneous(bool h) => RowHomogeneous = h;
}

public class Fixed : Widget
{
    readonly Dictionary<Widget, (double X, double Y)> _pos = new();
    public static Fixed New() => new();
    public void Put(Widget w, double x, double y) { if (AddChild(w)) _pos[w] = (x, y); }
    public void Move(Widget w, double x, double y) { if (_pos.ContainsKey(w)) _pos[w] = (x, y); }
    public void Remove(Widget w) => RemoveChild(w);
    public void GetChildPosition(Widget w, out double x, out double y) { var p = _pos.GetValueOrDefault(w); x = p.X; y = p.Y; }
    public void SetChildTransform(Widget w, Gsk.Transform? t) { }
    protected override void ChildRemoved(Widget c) => _pos.Remove(c);
}

public class Paned : Widget
{
    Widget? _start, _end;
    int _position;
    public static Paned New(Orientation o) => new() { Orientation = o };
    public Orientation Orientation { get; set; }
    public void SetStartChild(Widget? w) => SetSlot(ref _start, w, 0);
    public void SetEndChild(Widget? w) => SetSlot(ref _end, w);
    public Widget? GetStartChild() => _start;
    public Widget? GetEndChild() => _end;
    public int Position { get => _position; set => SetPosition(value); }
    public int GetPosition() => _position;
    public void SetPosition(int p) => Set(ref _position, p, "position");
    public void SetResizeStartChild(bool r) { }
    public void SetResizeEndChild(bool r) { }
    public void SetShrinkStartChild(bool s) { }
    public void SetShrinkEndChild(bool s) { }
    public void SetWideHandle(bool w) { }
    protected override void ChildRemoved(Widget c) { if (c == _start) _start = null; if (c == _end) _end = null; }
}

public class Stack : Widget
{
    readonly Dictionary<Widget, (string? Name, string? Title)> _pages = new();
    Widget? _visible;
    public static Stack New() => new();
    public StackTransitionType TransitionType { get; set; }
    public void SetTransitionType(StackTransitionType t) => TransitionType = t;
    public void SetTransitionDuration(uint d) { }
    public void SetHhomogeneous(bool h) { }
    public void SetVhomogeneous(bool h) { }
    public void SetInterpolateSize(bool i) { }

    public StackPage AddChild(Widget child) => AddNamed(child, null);
    public StackPage AddNamed(Widget child, string? name) => AddTitled(child, name, null);
    public StackPage AddTitled(Widget child, string? name, string? title)
    {
        if (!base.AddChild(child)) return null!;
        _pages[child] = (name, title);
        if (_visible == null && child.GetVisible()) SetVisibleChild(child);
        else child.UpdateMapped();
        return new StackPage(this, child);
    }
    public void Remove(Widget child) => RemoveChild(child);
    protected override void ChildRemoved(Widget c)
    {
        _pages.Remove(c);
        if (_visible == c)
        {
            _visible = null;
            var next = Children.FirstOrDefault(w => w.GetVisible());
            if (next != null) SetVisibleChild(next); else { Notify("visible-child"); Notify("visible-child-name"); }
        }
    }
    protected override bool ChildShown(Widget child) => child == _visible;
    protected override void ChildVisibilityChanged(Widget child)
    {
        if (_visible == null && child.GetVisible()) SetVisibleChild(child);
    }

    public Widget? GetChildByName(string name) => _pages.FirstOrDefault(kv => kv.Value.Name == name).Key;
    public Widget? GetVisibleChild() => _visible;
    public string? GetVisibleChildName() => _visible != null && _pages.TryGetValue(_visible, out var p) ? p.Name : null;
    public Widget? VisibleChild { get => _visible; set { if (value != null) SetVisibleChild(value); } }
    public string? VisibleChildName { get => GetVisibleChildName(); set { if (value != null) SetVisibleChildName(value); } }

    public void SetVisibleChild(Widget child)
    {
        if (child.GetParent() != this || child == _visible) return;
        var old = _visible;
        _visible = child;
        old?.UpdateMapped();
        child.UpdateMapped();
        Notify("visible-child");
        Notify("visible-child-name");
    }

    public void SetVisibleChildName(string name)
    {
        var w = GetChildByName(name);
        if (w == null) { Console.Error.WriteLine($"Gtk-WARNING: stack has no child named '{name}'"); return; }
        SetVisibleChild(w);
    }

    public void SetVisibleChildFull(string name, StackTransitionType t) => SetVisibleChildName(name);
    public StackPage GetPage(Widget child) => new(this, child);
    public string? NameOf(Widget child) => _pages.TryGetValue(child, out var p) ? p.Name : null;
    public string? TitleOf(Widget child) => _pages.TryGetValue(child, out var p) ? p.Title : null;
    internal void SetTitleOf(Widget child, string? title) { if (_pages.TryGetValue(child, out var p)) _pages[child] = (p.Name, title); }
}

public sealed class StackPage : GObject.Object
{
    readonly Stack _stack;
    readonly Widget _child;
    internal StackPage(Stack s, Widget c) { _stack = s; _child = c; }
    public Widget GetChild() => _child;
    public string? GetName() => _stack.NameOf(_child);
    public string? GetTitle() => _stack.TitleOf(_child);
    public void SetTitle(string? t) => _stack.SetTitleOf(_child, t);
    public void SetIconName(string? n) { }
    public void SetNeedsAttention(bool n) { }
    public void SetVisible(bool v) => _child.SetVisible(v);
}

public class StackSwitcher : Widget
{
    public static StackSwitcher New() => new();
    public Stack? Stack { get; set; }
    public void SetStack(Stack? s) => Stack = s;
}

public class Calendar : Widget
{
    System.DateTime _date = System.DateTime.Today;
    public static Calendar New() => new();
    public event SignalHandler<Calendar>? OnDaySelected;
    public event SignalHandler<Calendar>? OnNextMonth;
    public event SignalHandler<Calendar>? OnPrevMonth;
    public void SelectDay(GLib.DateTime date)
    {
        _date = date.Value.Date;
        Notify("year"); Notify("month"); Notify("day");
        OnDaySelected?.Invoke(this, EventArgs.Empty);
    }
    public void SetDate(GLib.DateTime date) => SelectDay(date);
    public GLib.DateTime GetDate() => GLib.DateTime.NewLocal(_date.Year, _date.Month, _date.Day, 0, 0, 0);
    public int Year { get => _date.Year; set => _date = new System.DateTime(value, _date.Month, Math.Min(_date.Day, System.DateTime.DaysInMonth(value, _date.Month))); }
    public int Month { get => _date.Month - 1; set => _date = new System.DateTime(_date.Year, value + 1, Math.Min(_date.Day, System.DateTime.DaysInMonth(_date.Year, value + 1))); }
    public int Day { get => _date.Day; set => _date = new System.DateTime(_date.Year, _date.Month, value); }
    public void SetYear(int y) => Year = y;
    public void SetMonth(int m) => Month = m;
    public void SetDay(int d) { Day = d; OnDaySelected?.Invoke(this, EventArgs.Empty); }
    public int GetYear() => Year;
    public int GetMonth() => Month;
    public int GetDay() => Day;
    /// <summary>
    /// Marks are ignored. GTK draws marked days differently and reports them through
    /// get_day_is_marked.
    /// </summary>
    public void MarkDay(uint day) { }
    public void UnmarkDay(uint day) { }
    public void ClearMarks() { }
    public void SetShowHeading(bool s) { }
    public void SetShowDayNames(bool s) { }
    public void SetShowWeekNumbers(bool s) { }
}

public delegate void DrawingAreaDrawFunc(DrawingArea drawingArea, Cairo.Context cr, int width, int height);

/// <summary>Keeps its draw function; a headless display never calls it unless asked to (DrawNow).</summary>
public class DrawingArea : Widget
{
    DrawingAreaDrawFunc? _draw;
    int _cw, _ch;
    public static DrawingArea New() => new();
    public void SetDrawFunc(DrawingAreaDrawFunc? drawFunc) => _draw = drawFunc;
    public int ContentWidth { get => _cw; set => _cw = value; }
    public int ContentHeight { get => _ch; set => _ch = value; }
    public void SetContentWidth(int w) => _cw = w;
    public void SetContentHeight(int h) => _ch = h;
    public int GetContentWidth() => _cw;
    public int GetContentHeight() => _ch;
    public override int GetWidth() => Math.Max(base.GetWidth(), _cw);
    public override int GetHeight() => Math.Max(base.GetHeight(), _ch);
    /// <summary>Runs the draw function on a context that draws nothing.</summary>
    public void DrawNow() => _draw?.Invoke(this, new Cairo.Context(), GetWidth(), GetHeight());

    public sealed class ResizeSignalArgs : SignalArgs
    {
        public ResizeSignalArgs(int w, int h) { Width = w; Height = h; }
        public int Width { get; }
        public int Height { get; }
    }
    public event SignalHandler<DrawingArea, ResizeSignalArgs>? OnResize;
}

public class Popover : Widget
{
    Widget? _child;
    bool _popped, _autohide = true, _hasArrow = true;
    public Popover() => base.SetVisible(false);
    public static Popover New() => new();
    public event SignalHandler<Popover>? OnClosed;
    public event SignalHandler<Popover>? OnActivateDefault;

    public Widget? Child { get => _child; set => SetChild(value); }
    public Widget? GetChild() => _child;
    public void SetChild(Widget? child) => SetSlot(ref _child, child);
    protected override void ChildRemoved(Widget c) { if (c == _child) _child = null; }
    protected override bool SelfShown => _popped;

    /// <summary>Shows the popover: it becomes visible (show) and maps with its parent.</summary>
    public void Popup()
    {
        if (_popped) return;
        _popped = true;
        base.SetVisible(true);
        UpdateMapped();
    }

    /// <summary>Hides the popover and raises closed.</summary>
    public void Popdown()
    {
        if (!_popped) return;
        _popped = false;
        base.SetVisible(false);
        UpdateMapped();
        OnClosed?.Invoke(this, EventArgs.Empty);
    }

    public override void SetVisible(bool visible) { if (visible) Popup(); else Popdown(); }
    public bool IsPoppedUp => _popped;
    public bool Autohide { get => _autohide; set => _autohide = value; }
    public void SetAutohide(bool a) => _autohide = a;
    public bool HasArrow { get => _hasArrow; set => _hasArrow = value; }
    public void SetHasArrow(bool h) => _hasArrow = h;
    public PositionType Position { get; set; } = PositionType.Bottom;
    public void SetPosition(PositionType p) => Position = p;
    public void SetPointingTo(Gdk.Rectangle? rect) { }
    public void SetOffset(int x, int y) { }
    public void SetCascadePopdown(bool c) { }
    public void SetDefaultWidget(Widget? w) { }
    public void Present() { }
}

public class PopoverMenu : Popover
{
    public Gio.MenuModel? MenuModel { get; set; }
    public static PopoverMenu NewFromModel(Gio.MenuModel? model) => new() { MenuModel = model };
    public void SetMenuModel(Gio.MenuModel? m) => MenuModel = m;
}

public class MenuButton : Widget
{
    Popover? _popover;
    Widget? _child;
    string? _label, _icon;
    Gio.MenuModel? _menu;
    public static MenuButton New() => new();
    public event SignalHandler<MenuButton>? OnActivate;
    public Popover? Popover { get => _popover; set => SetPopover(value); }
    public Popover? GetPopover() => _popover;
    public void SetPopover(Widget? popover)
    {
        if (popover != _popover && Refused(popover)) return;
        if (_popover != null) RemoveChild(_popover);
        _popover = popover as Popover;
        if (_popover != null) AddChild(_popover);
    }
    public Gio.MenuModel? MenuModel { get => _menu; set => SetMenuModel(value); }
    public void SetMenuModel(Gio.MenuModel? m) { _menu = m; SetPopover(m == null ? null : PopoverMenu.NewFromModel(m)); }
    public Gio.MenuModel? GetMenuModel() => _menu;
    public string? Label { get => _label; set => _label = value; }
    public void SetLabel(string? l) => _label = l;
    public string? GetLabel() => _label;
    public string? IconName { get => _icon; set => _icon = value; }
    public void SetIconName(string? n) => _icon = n;
    public Widget? GetChild() => _child;
    public void SetChild(Widget? c) => SetSlot(ref _child, c, 0);
    public void SetHasFrame(bool f) { }
    public void SetAlwaysShowArrow(bool a) { }
    public void SetDirection(ArrowType d) { }
    public void SetCanShrink(bool c) { }
    public void SetPrimary(bool p) { }
    public bool Active { get => _popover?.IsPoppedUp == true; set { if (value) Popup(); else Popdown(); } }
    public bool GetActive() => Active;
    public void SetActive(bool a) => Active = a;
    public void Popup() => _popover?.Popup();
    public void Popdown() => _popover?.Popdown();
    public void SetCreatePopupFunc(Action<MenuButton>? f) { }
    protected override void ChildRemoved(Widget c) { if (c == _popover) _popover = null; if (c == _child) _child = null; }
    protected override bool ActivateSelf() { OnActivate?.Invoke(this, EventArgs.Empty); if (_popover?.IsPoppedUp == true) Popdown(); else Popup(); return true; }
}

public class ColorDialog : GObject.Object
{
    public static ColorDialog New() => new();
    public bool WithAlpha { get; set; }
    public void SetWithAlpha(bool a) => WithAlpha = a;
    public void SetTitle(string t) { }
    public void SetModal(bool m) { }
    /// <summary>
    /// The call always throws a GException, as if the user had closed the dialog. The method is not
    /// async, so the exception comes from the call itself, before any await, not from a faulted
    /// task. GTK shows a color chooser and completes the task with the chosen color.
    /// </summary>
    public Task<Gdk.RGBA> ChooseRgbaAsync(Window? parent, Gdk.RGBA? initial) => throw new GLib.GException("Dismissed by user");
}

public class ColorDialogButton : Widget
{
    Gdk.RGBA _rgba = new();
    ColorDialog? _dialog;
    public static ColorDialogButton New(ColorDialog? dialog) => new() { _dialog = dialog };
    public Gdk.RGBA Rgba { get => _rgba; set => SetRgba(value); }
    public Gdk.RGBA GetRgba() => _rgba;
    public void SetRgba(Gdk.RGBA color) { _rgba = color; Notify("rgba"); }
    public ColorDialog? GetDialog() => _dialog;
    public void SetDialog(ColorDialog? d) => _dialog = d;
}

public class EmojiChooser : Popover
{
    public static new EmojiChooser New() => new();
    public sealed class EmojiPickedSignalArgs : SignalArgs
    {
        public EmojiPickedSignalArgs(string t) => Text = t;
        public string Text { get; }
    }
    public event SignalHandler<EmojiChooser, EmojiPickedSignalArgs>? OnEmojiPicked;
    public void Pick(string emoji) => OnEmojiPicked?.Invoke(this, new EmojiPickedSignalArgs(emoji));
}

public class WindowHandle : SingleChild { public static WindowHandle New() => new(); }
public class AspectFrame : SingleChild { public static AspectFrame New(float xalign, float yalign, float ratio, bool obeyChild) => new(); }
public class HeaderBar : Widget
{
    Widget? _title;
    public static HeaderBar New() => new();
    public void PackStart(Widget w) => AddChild(w);
    public void PackEnd(Widget w) => AddChild(w);
    public void SetTitleWidget(Widget? w) => SetSlot(ref _title, w);
    public void SetShowTitleButtons(bool s) { }
    public void SetDecorationLayout(string? l) { }
    public void Remove(Widget w) => RemoveChild(w);
}
public class ActionBar : Widget
{
    public static ActionBar New() => new();
    public void PackStart(Widget w) => AddChild(w);
    public void PackEnd(Widget w) => AddChild(w);
    /// <summary>
    /// A null widget is ignored, and an earlier center widget stays as a child. GTK replaces the
    /// center widget, and null removes it.
    /// </summary>
    public void SetCenterWidget(Widget? w) { if (w != null) AddChild(w); }
    /// <summary>
    /// This changes the bar's visible property. GTK's set_revealed slides the bar's contents in or
    /// out with a revealer and leaves the visible property alone.
    /// </summary>
    public void SetRevealed(bool r) => SetVisible(r);
}
