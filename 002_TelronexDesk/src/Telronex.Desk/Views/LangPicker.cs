using System;
using System.Collections.Generic;
using System.Linq;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

// The native names for a dropdown's model, and where the active language sits.
// Kept apart so the mapping is testable without a GTK window.
internal static class LangPicker
{
    public static string[] Names(IReadOnlyList<LangInfo> langs)
        => langs.Select(l => l.NativeName).ToArray();

    public static int IndexOf(IReadOnlyList<LangInfo> langs, Lang current)
    {
        for (var i = 0; i < langs.Count; i++)
            if (langs[i].Lang == current) return i;
        return -1;
    }

    // The catalogue as a dropdown: presence is the catalogue's, so a language
    // that exists always has an entry.
    // `picked` takes the language, never an index into our own table.
    public static void Fill(Gtk.DropDown box, Lang current, Action<Lang> picked)
    {
        var langs = Strings.Languages;
        box.SetModel(Gtk.StringList.New(Names(langs)));
        var at = IndexOf(langs, current);
        // uint.MaxValue is GTK's invalid list position, so a language missing from the catalogue
        // shows no selection.
        box.SetSelected(at < 0 ? uint.MaxValue : (uint)at);
        // The handler is attached after the initial SetSelected, so filling the box never reports
        // a pick.
        box.OnNotify += (_, e) =>
        {
            // Notify fires for every property, so only changes to "selected" count.
            if (e.Pspec.GetName() != "selected") return;
            // The invalid position and any index past the list are ignored.
            if (box.GetSelected() is var i && i < (ulong)langs.Count)
                picked(langs[(int)i].Lang);
        };
    }
}
