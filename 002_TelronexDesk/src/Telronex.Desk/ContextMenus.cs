/*
 * Gives a window a right-click menu for text entries, text views, and labels that are selectable
 * or hold a link. Attach adds one capture-phase gesture that picks the widget under the pointer.
 * Target then walks up from it to the nearest such field, and the click point, converted into that
 * field's coordinates, goes to Show. Show builds a popover of flat buttons, each firing one of the
 * widget's built-in actions such as clipboard.copy, and enables each button from the target's
 * selection, editability and visibility.
 */
using System;
using Gdk;
using GLib;
using Gtk;
using Telronex.Core.I18n;

namespace Telronex.Desk
{
    internal static class ContextMenus
    {
        private static string T(string key) => Strings.Get(TelronexApp.Lang, key);

        /// <summary>One window, one gesture: a secondary click,
        /// caught in the capture phase, opens a menu over the field
        /// or link under the pointer.</summary>
        public static void Attach(Window window)
        {
            var click = GestureClick.New();
            // Button 3 is the secondary button, and the capture phase lets this gesture see the
            // press before the field's own handlers do.
            click.Button = 3;
            click.PropagationPhase = PropagationPhase.Capture;
            click.OnPressed += (g, e) =>
            {
                var target = window.Pick(e.X, e.Y, PickFlags.Default);
                if (target == null) return;
                var hit = Target(target);
                if (hit == null) return;
                // Only a press over a field that Target accepts is claimed, so other gestures on
                // that field stop handling it; any other click passes through untouched.
                g.SetState(EventSequenceState.Claimed);
                // The event point is in window coordinates, and ComputePoint converts it into
                // hit's coordinates, which SetPointingTo needs because the popover is parented to
                // hit.
                window.ComputePoint(hit,
                    new Graphene.Point { X = (float)e.X, Y = (float)e.Y }, out var p);
                Show(hit, (int)p.X, (int)p.Y);
            };
            window.AddController(click);
        }

        /// <summary>Where the click lands: an editable or selectable
        /// field, a link, or nothing that is worth a menu.</summary>
        private static Widget Target(Widget w)
        {
            // Walking up through the parents lets a click on a widget nested inside a field still
            // find that field.
            for (Widget cur = w; cur != null; cur = cur.GetParent())
            {
                switch (cur)
                {
                    case Text:
                    case TextView:
                        return cur;
                    // A label counts only if it is selectable or the pointer is over a link;
                    // otherwise the walk goes on to its parent.
                    case Label { } label:
                        if (label.GetSelectable()
                            || !string.IsNullOrEmpty(label.GetCurrentUri()))
                            return cur;
                        break;
                    case Window:
                        return null;
                }
            }
            return null;
        }

        private static void Show(Widget target, int x, int y)
        {
            // Popover takes the items as its child and draws its own
            // surface around them, so a button gets the hover the
            // theme gives every button.
            var items = Box.New(Orientation.Vertical, 0);
            // A height of -1 leaves the height to the items.
            items.SetSizeRequest(190, -1);

            var pop = Popover.New();
            pop.AddCssClass("ory-cm-pop");
            pop.SetHasArrow(false);
            pop.Halign = Align.Start;
            pop.SetChild(items);
            pop.SetParent(target);
            // The rectangle points at the real click inside the
            // target, so the menu opens where the pointer is instead
            // of the middle of whatever field was hit.
            pop.SetPointingTo(new Rectangle { X = x, Y = y, Width = 1, Height = 1 });
            // Unparent on idle once the popover has closed.
            pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(0, () =>
            {
                // Deferring this keeps the popover parented while its own closed signal is still
                // running, and returning false makes the idle callback run once.
                pop.Unparent();
                return false;
            });

            void Add(string text, bool enabled, Action run)
            {
                var b = Button.NewWithLabel(text);
                b.AddCssClass("flat");
                b.AddCssClass("ory-cm-pop-item");
                if (b.GetChild() is Label l) l.Xalign = 0;
                b.Sensitive = enabled;
                b.OnClicked += (_, _) =>
                {
                    // The menu is closed before the action runs, so it is gone whatever the action
                    // does.
                    pop.Popdown();
                    run();
                };
                items.Append(b);
            }
            void Line()
            {
                var sep = Separator.New(Orientation.Horizontal);
                sep.AddCssClass("ory-cm-pop-line");
                items.Append(sep);
            }

            void Do(string action) => target.ActivateAction(action, null);
            switch (target)
            {
                case Text text:
                    // Cut needs a selection, an editable field and visible text, and copy needs a
                    // selection and visible text, so an entry with hidden characters never offers
                    // either.
                    bool has = text.GetSelectionBounds(out _, out _);
                    bool editable = text.Editable, visible = text.Visibility;
                    Add(T("am.cut"), has && editable && visible, () => Do("clipboard.cut"));
                    Add(T("am.copy"), has && visible, () => Do("clipboard.copy"));
                    Add(T("am.paste"), editable, () => Do("clipboard.paste"));
                    Line();
                    Add(T("am.select_all"), text.GetText().Length > 0,
                        () => Do("selection.select-all"));
                    if (editable && visible)
                    {
                        Line();
                        Add("Emoji", true, () => Do("misc.insert-emoji"));
                    }
                    break;
                case TextView tv:
                    var buf = tv.GetBuffer();
                    bool sel = buf.GetHasSelection();
                    bool ed = tv.Editable;
                    Add(T("am.cut"), sel && ed, () => Do("clipboard.cut"));
                    Add(T("am.copy"), sel, () => Do("clipboard.copy"));
                    Add(T("am.paste"), ed, () => Do("clipboard.paste"));
                    Line();
                    Add(T("am.select_all"), buf.GetCharCount() > 0,
                        () => Do("selection.select-all"));
                    if (ed)
                    {
                        Line();
                        Add("Emoji", true, () => Do("misc.insert-emoji"));
                    }
                    break;
                case Label label:
                    var link = label.GetCurrentUri();
                    if (!string.IsNullOrEmpty(link))
                    {
                        // The link's own item copies the URI itself to the default display's
                        // clipboard, and the null check skips the copy when there is no display.
                        Add(T("lk.copy"), true, () =>
                            Gdk.Display.GetDefault()?.GetClipboard().SetText(link));
                        Line();
                    }
                    if (label.GetSelectable())
                    {
                        // Copy is enabled only when there is a selection, while select-all is
                        // always offered.
                        Add(T("am.copy"), label.GetSelectionBounds(out _, out _),
                            () => Do("clipboard.copy"));
                        Add(T("am.select_all"), true, () => Do("selection.select-all"));
                    }
                    break;
            }
            pop.Popup();
        }
    }
}
