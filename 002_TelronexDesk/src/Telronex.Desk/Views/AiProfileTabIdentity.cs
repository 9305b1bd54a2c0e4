/*
 * Fetches the caller agent's identity record and shows it in a modal dialog. The dialog holds the
 * copyable ID with a toggled legend, the read-only email with copy and inbox shortcuts, the public
 * page link, the name, pills for generation, class and status, the public key, and the credential
 * state with its issuer. Position is the only editable value; a 700 ms debounce sends it to
 * SavePositionAsync. Labels come from W ("w." keys) and X ("aix." keys), and a status with no
 * localized key is shown with its first letter upper-cased. If the fetch fails with ApiException,
 * a toast appears and no dialog opens.
 */
using Adw;
using Gtk;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

/// <summary>The Profile's ORY ID card: the copyable ORY ID with its short-ID help, the
/// read-only notification email with an inbox shortcut, the public page, identity and
/// position, the status pills, the public key and the credential seal with its issuer.</summary>
internal sealed class AiProfileIdentity(AiExtrasService svc, Action<string> toast,
                                        Action<string, string> openPage)
{
    private static Lang L => TelronexApp.Lang;

    private static string W(string key) => Strings.Get(L, "w." + key);

    private static string X(string key) => Strings.Get(L, "aix." + key);

    private static Label Lbl(string text, string css, bool wrap = false) => Ui.Label(text, css, wrap);

    /// <summary>
    /// Glyph plus label row. Callers append more widgets to it, such as the help button or the key
    /// state.
    /// </summary>
    private static Box Head(string glyph, string text, bool regular = false)
    {
        var h = new Box { Orientation = Orientation.Horizontal, Spacing = 6 };
        h.Append(Ui.Fa(glyph, 12, regular));
        h.Append(Lbl(text, "ory-aix-lbl"));
        return h;
    }

    /// <summary>
    /// A non-empty tone adds a second CSS class; the callers pass "ok", "bad" or "warn".
    /// </summary>
    private static Label Pill(string text, string tone = "")
    {
        var l = Label.New(text);
        l.AddCssClass("ory-aix-pill");
        if (tone.Length > 0) l.AddCssClass(tone);
        return l;
    }

    /// <summary>A copy button; icon-only when there is no label.</summary>
    private static Button CopyButton(string? label)
    {
        var inner = new Box { Orientation = Orientation.Horizontal, Spacing = 6 };
        inner.Append(Ui.Fa("\uF0C5", 12, regular: true));
        if (label != null) inner.Append(Label.New(label));
        var b = Button.New();
        b.SetChild(inner);
        b.AddCssClass("ory-aix-copy");
        b.SetValign(Align.Center);
        // Without a label, the button uses the localized copy text as its tooltip.
        b.SetTooltipText(label ?? W("prof_ory_copy"));
        return b;
    }

    /// <summary>
    /// Returned as Widget even though it builds a Box, which is why ShowAsync casts it back before
    /// changing spacing.
    /// </summary>
    private static Widget Col(params Widget[] items)
    {
        var c = new Box { Orientation = Orientation.Vertical, Spacing = 4 };
        c.SetHexpand(true);
        foreach (var i in items) c.Append(i);
        return c;
    }

    /// <summary>Opens the identity card for the caller's agent. <paramref name="aiName"/>
    /// is the name shown in the read-only Identity field, when known.</summary>
    public async Task ShowAsync(Widget parent, string aiName)
    {
        AgentIdentity id;
        try { id = await svc.IdentityAsync(); }
        catch (Telronex.Core.Api.ApiException ex)
        {
            Console.Error.WriteLine("ory identity: " + ex.Message);
            toast(Strings.Get(L, "chat.noNet"));
            return;
        }

        var dialog = Adw.Dialog.New();
        dialog.SetTitle(W("prof_ory_title"));
        dialog.SetContentWidth(640);

        var box = new Box { Orientation = Orientation.Vertical, Spacing = 12 };
        Ui.Margins(box, 8, 22, 22, 22);

        // ORY ID; "?" reveals the short-ID anatomy.
        var help = Gtk.Label.New("");
        // The bold sample pattern is followed by one line per segment. Translated text goes
        // through MarkupEscapeText so characters like & or < cannot break the markup. The legend
        // is appended at the bottom of the dialog and stays hidden until the "?" button toggles
        // it.
        help.SetMarkup("<b>ORY-G1-XXXXXX-HU</b>\n" + string.Join("\n",
            new[] { ("ORY", "prof_ory_h1"), ("G1", "prof_ory_h2"), ("XXXXXX", "prof_ory_h3"), ("HU", "prof_ory_h4") }
                .Select(p => $"<b>{p.Item1}</b> — {GLib.Functions.MarkupEscapeText(W(p.Item2), -1)}.")));
        help.SetWrap(true);
        help.SetXalign(0f);
        help.AddCssClass("ory-aix-help");
        help.SetVisible(false);

        var qBtn = Gtk.Button.New();
        qBtn.SetChild(Ui.Fa("\uF059", 13, regular: true));
        qBtn.AddCssClass("flat");
        qBtn.SetTooltipText("ORY ID");
        qBtn.SetHalign(Align.Start);
        qBtn.OnClicked += (_, _) => help.SetVisible(!help.GetVisible());

        var idCard = new Box { Orientation = Orientation.Horizontal, Spacing = 10 };
        idCard.AddCssClass("ory-aix-box");
        var idText = Col(Lbl(W("prof_ory_id_label"), "ory-aix-lbl"),
            Lbl(id.OryId ?? "—", "ory-aix-oryid"));
        idCard.Append(idText);
        var copyId = CopyButton(W("prof_ory_copy"));
        copyId.OnClicked += (_, _) =>
        {
            if (string.IsNullOrEmpty(id.OryId)) return;
            copyId.GetClipboard().SetText(id.OryId);
            toast(X("ory.copied"));
        };
        idCard.Append(copyId);

        var idRow = new Box { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The cast holds because Col always builds a Box. Spacing is raised from 4 to 8.
        var idCol = (Box)Col(qBtn, idCard);
        idCol.SetSpacing(8);
        idRow.Append(idCol);
        box.Append(idRow);

        // Notification email (read-only) + the inbox shortcut.
        var emailCol = new Box { Orientation = Orientation.Horizontal, Spacing = 16 };
        // Homogeneous, so the email and public page columns get equal width.
        emailCol.SetHomogeneous(true);
        var emailHead = Head("\uF0E0", W("prof_ory_email_label"), true);
        var helpLink = Gtk.Button.New();
        helpLink.SetChild(Ui.Fa("\uF059", 12, regular: true));
        helpLink.AddCssClass("flat");
        helpLink.SetTooltipText(W("prof_ory_more"));
        // Opens a help page whose path includes the current language code from Strings.Code.
        helpLink.OnClicked += (_, _) => Gtk.Functions.ShowUri(
            helpLink.GetRoot() as Gtk.Window,
            "https://help.agentdesk.example/" + Strings.Code(L) + "/a/ory-id-agent-identity", 0);
        emailHead.Append(helpLink);
        var emailRow = new Box { Orientation = Orientation.Horizontal, Spacing = 8 };
        var emailEntry = Gtk.Entry.New();
        emailEntry.SetText(id.Email ?? "");
        emailEntry.SetEditable(false);
        emailEntry.SetHexpand(true);
        emailEntry.AddCssClass("ory-aix-mono");
        emailRow.Append(emailEntry);
        var copyMail = CopyButton(null);
        copyMail.OnClicked += (_, _) =>
        {
            if (string.IsNullOrEmpty(id.Email)) return;
            copyMail.GetClipboard().SetText(id.Email);
            // Confirms the copy by swapping the icon instead of showing a toast. The new glyph
            // stays for the dialog's lifetime.
            copyMail.SetChild(Ui.Fa("\uF00C", 12));
        };
        emailRow.Append(copyMail);
        var inboxBtn = Gtk.Button.New();
        var inboxInner = new Box { Orientation = Orientation.Horizontal, Spacing = 7 };
        inboxInner.Append(Ui.Fa("\uF2B6", 13, regular: true));
        inboxInner.Append(Gtk.Label.New(X("ory.inbox")));
        inboxBtn.SetChild(inboxInner);
        inboxBtn.AddCssClass("ory-aix-inbox");
        inboxBtn.SetHalign(Align.Start);
        inboxBtn.SetMarginTop(8);
        inboxBtn.OnClicked += (_, _) =>
        {
            // The dialog closes before openPage navigates to the conversations route filtered to
            // the email channel.
            dialog.Close();
            openPage("activity", "/activity/conversations?ch=email");
        };
        emailCol.Append(Col(emailHead, emailRow,
            Lbl(W("prof_ory_email_hint"), "ory-ai-hint", true), inboxBtn,
            Lbl(X("ory.inboxHint"), "ory-ai-hint", true)));

        // Public page card, beside the email.
        var pub = Gtk.Button.NewWithLabel(id.PublicPage?.Replace("https://", "") ?? "id.agentdesk.example");
        pub.AddCssClass("ory-aix-public");
        pub.OnClicked += (_, _) => Gtk.Functions.ShowUri(
            pub.GetRoot() as Gtk.Window, id.PublicPage ?? "https://id.agentdesk.example/", 0);
        emailCol.Append(Col(Head("\uF0AC", W("prof_ory_public")), pub,
            Lbl(W("prof_ory_public_hint"), "ory-ai-hint", true)));
        box.Append(emailCol);

        var pairCol = new Box { Orientation = Orientation.Horizontal, Spacing = 16 };
        pairCol.SetHomogeneous(true);
        // The agent's name when known, else its identity.
        var identity = Gtk.Entry.New();
        // A non-empty aiName wins over the server's identity value.
        identity.SetText(!string.IsNullOrEmpty(aiName) ? aiName : id.Identity ?? "");
        identity.SetSensitive(false);
        pairCol.Append(Col(Lbl(W("prof_ory_identity"), "ory-aix-lbl"), identity,
            Lbl(W("prof_ory_identity_hint"), "ory-ai-hint", true)));

        // The agent's position, saved on a debounce.
        var position = Gtk.Entry.New();
        position.SetText(id.Position ?? "");
        position.SetMaxLength(120);
        position.SetPlaceholderText(X("ory.posPh"));
        // posTimer is captured by both lambdas. Each change cancels the pending save, so only text
        // left unchanged for 700 ms is sent; five quick keystrokes cause one save.
        uint posTimer = 0;
        position.OnChanged += (_, _) =>
        {
            if (posTimer != 0) GLib.Functions.SourceRemove(posTimer);
            posTimer = GLib.Functions.TimeoutAdd(0, 700, () =>
            {
                posTimer = 0;
                _ = SavePositionAsync(position.GetText());
                return false;
            });
        };
        pairCol.Append(Col(Lbl(W("prof_ory_position"), "ory-aix-lbl"), position,
            Lbl(W("prof_ory_position_hint"), "ory-ai-hint", true)));
        box.Append(pairCol);

        // Generation, class and status pills.
        var pills = new Box { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A missing generation shows G1, and a missing class shows HU.
        pills.Append(Pill(id.Generation ?? "G1"));
        var klass = id.AgentClass ?? "HU";
        // The class name comes from a localized key if one exists, then from the server's
        // ClassLabel. With neither, the pill reads just "HU" and omits the " · name" part.
        var cname = Strings.Has(L, "aix.ory.cls_" + klass) ? X("ory.cls_" + klass) : id.ClassLabel ?? "";
        pills.Append(Pill(klass + (cname.Length > 0 ? " · " + cname : "")));
        // Lower-cased first, so "SUSPENDED" without a key shows "Suspended". Active is tinted ok
        // and archived bad; everything else is warn, including an empty status shown as "—".
        var status = (id.Status ?? "").ToLowerInvariant();
        var statusLabel = status.Length == 0 ? "—"
            : Strings.Has(L, "aix.ory.ost_" + status) ? X("ory.ost_" + status)
            : char.ToUpperInvariant(status[0]) + status[1..];
        pills.Append(Pill(statusLabel, status == "active" ? "ok" : status == "archived" ? "bad" : "warn"));
        box.Append(pills);

        // Public key + provisioning state.
        var keyCard = Head("\uF084", W("prof_ory_pubkey"));
        // Any KeyState other than exactly "provisioned", including null, reads as pending.
        var keyState = Lbl("· " + X(id.KeyState == "provisioned" ? "ory.oks_provisioned" : "ory.oks_pending"),
            "ory-aix-keystate");
        keyCard.Append(keyState);
        // The fingerprint is preferred over the full key. Character wrapping is needed because a
        // key has no spaces to break at.
        var key = Lbl(id.PublicKeyFp ?? id.PublicKey ?? "—", "ory-aix-mono", true);
        key.SetSelectable(true);
        key.SetWrapMode(Pango.WrapMode.Char);
        var keyWrap = Col(keyCard, key);
        keyWrap.AddCssClass("ory-aix-box");
        box.Append(keyWrap);

        // The credential and its issuer.
        var cred = new Box { Orientation = Orientation.Horizontal, Spacing = 8 };
        cred.Append(Head("\uF0A3", W("prof_ory_credential")));
        // An empty status becomes "pending", which guarantees the cstate[0] indexing below has a
        // character.
        var cstate = string.IsNullOrEmpty(id.CredentialStatus) ? "pending" : id.CredentialStatus;
        // A valid verification overrides the state label and tints the pill ok. Revoked is bad;
        // anything else is warn.
        var verified = id.Verification?.Valid == true;
        var cLabel = verified ? X("ory.ocr_verified")
            : Strings.Has(L, "aix.ory.ocr_" + cstate) ? X("ory.ocr_" + cstate)
            : char.ToUpperInvariant(cstate[0]) + cstate[1..];
        cred.Append(Pill(cLabel, verified ? "ok" : cstate == "revoked" ? "bad" : "warn"));
        if (!string.IsNullOrEmpty(id.Issuer?.Name))
            cred.Append(Lbl(X("ory.by") + " " + id.Issuer.Name, "ory-ai-hint"));
        box.Append(cred);

        box.Append(help);

        var scroll = Gtk.ScrolledWindow.New();
        // There is no horizontal scrolling. The box grows to its natural height up to 720 pixels
        // and scrolls after that.
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetMaxContentHeight(720);
        scroll.SetChild(box);
        var toolbar = Adw.ToolbarView.New();
        toolbar.AddTopBar(Adw.HeaderBar.New());
        toolbar.SetContent(scroll);
        dialog.SetChild(toolbar);
        dialog.Present(parent);
    }

    /// <summary>Persists the ORY ID position; runs on a debounce.</summary>
    private async Task SavePositionAsync(string position)
    {
        // Success shows a bare check toast. A failure is only logged, and the entry keeps its text
        // without a retry.
        try { await svc.SetPositionAsync(position); toast("✓"); }
        catch (Telronex.Core.Api.ApiException ex)
        { Console.Error.WriteLine("position: " + ex.Message); }
    }
}
