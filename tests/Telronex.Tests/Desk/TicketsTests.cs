/*
 * Drives the desk app's ticket page end to end as a user would, then checks through the API what
 * the server stored. The test creates two tickets, opens one, replies to it, and presses back
 * while another ticket is still loading. Pages finds widgets by their visible label or tooltip. It
 * runs every widget read or action inside DeskApp.OnLoop and polls until the widget appears or a
 * deadline passes.
 */
using Gtk;
using Telronex.Core.Help;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J70: support tickets from the Go menu (list, a new one, one with its replies, a reply).
[Collection("desk")]
public class TicketsTests(DeskProgram desk)
{
    [Fact]
    public async Task J70_OpenListReadAndReply()
    {
        // The returned email is reused at the end to sign in to the API with the same password.
        var (_, email) = await desk.SignedInAsync();
        DeskProgram.Action("go-tickets");
        var page = Pages.Of("tickets");
        // The empty-state label confirms that the list starts with no tickets.
        DeskProgram.WaitLabel(l => l == "tk.empty_h");
        void New(string subject, string body, uint cat, uint pri)
        {
            Pages.Click(page, "tk.new");
            Pages.Click(page, "tk.submit");                                    // nothing filled in: told so, nothing sent
            DeskProgram.WaitLabel(l => l == "tk.need");
            // The first Entry and TextView and the first and last DropDown are taken to be the
            // subject, body, category and priority of the open form.
            DeskApp.OnLoop(() =>
            {
                DeskApp.All(page).OfType<Entry>().First().SetText(subject);
                DeskApp.All(page).OfType<TextView>().First().GetBuffer().SetText(body, -1);
                DeskApp.All(page).OfType<DropDown>().First().SetSelected(cat);
                DeskApp.All(page).OfType<DropDown>().Last().SetSelected(pri);
            });
            Pages.Click(page, "tk.submit");
            // The new subject showing as a label means the submit went through and the list was
            // drawn again.
            DeskProgram.WaitLabel(l => l == subject);
        }
        New("Printer jams", "It jams on page two.", 1, 2);
        New("Invoice copy", "Please resend it.", 0, 0);
        DeskProgram.WaitLabel(l => l == "Printer jams");
        Pages.Click(page, "Printer jams");
        DeskProgram.WaitLabel(l => l == "It jams on page two.");
        // Priority index 2 and category index 1 match the dropdown selections made for this
        // ticket.
        DeskProgram.WaitLabel(l => l.Contains($"tk.pri: {TicketsService.Priorities[2]}") && l.Contains($"tk.cat: {TicketsService.Categories[1]}"));
        DeskApp.OnLoop(() => DeskApp.All(page).OfType<TextView>().Last().GetBuffer().SetText("Any news?", -1));
        Pages.Click(page, "tk.reply_btn");
        DeskProgram.WaitLabel(l => l == "Any news?");
        Pages.Click(page, "tk.back");
        DeskProgram.WaitLabel(l => l == "Invoice copy");
        DeskApp.OnLoop(() =>                                                   // back again while that ticket still loads
        {
            // Both presses happen in one loop callback, so back is pressed before the ticket's
            // load can finish.
            foreach (var text in new[] { "Invoice copy", "tk.back" })
                DeskApp.All(page).OfType<Button>().Last(b => Pages.Says(b, text)).Activate();
        });
        DeskProgram.WaitLabel(l => l == "Printer jams");
        // This pause gives a late ticket load time to draw, so a stray body would show up in the
        // labels.
        Thread.Sleep(500);
        Assert.DoesNotContain("Please resend it.", DeskProgram.Labels());       // the list is drawn alone

        var stored = await new TicketsService(await DeskProgram.ApiAsAsync(email, "secret-pass-1")).ListAsync();
        Assert.Equal(2, stored.Count);
        // Only the first ticket got a reply.
        Assert.Equal(1, stored.Single(t => t.Subject == "Printer jams").ReplyCount);
    }
}

/// <summary>Finding the panel pages and their buttons the way a user sees them (a button's own label or the label inside it).</summary>
static class Pages
{
    /// <summary>
    /// Waits for a Stack holding a child named key and returns that child.
    /// </summary>
    public static Widget Of(string key) => DeskApp.WaitFor<Stack>(s => s.GetChildByName(key) is not null).GetChildByName(key)!;

    /// <summary>Whether a user can press it: it and every widget it sits in are sensitive.</summary>
    public static bool Usable(Widget w) => w.GetSensitive() && (w.GetParent() is not { } p || Usable(p));

    /// <summary>
    /// Matches the button's own label or any label nested inside it.
    /// </summary>
    public static bool Says(Button b, string text) => b.GetLabel() == text || DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == text);

    public static void Click(Widget root, string text)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        // The button is found and activated in the same callback, so it cannot change in between.
        // A false result retries every 100 ms until 20 seconds have passed.
        while (!DeskApp.OnLoop(() =>
        {
            var b = DeskApp.All(root).OfType<Button>().LastOrDefault(b => Says(b, text) && Usable(b));
            b?.Activate();
            return b is not null;
        }))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("no button " + text);
            Thread.Sleep(100);
        }
    }

    public static string Text(TextView t) { var b = t.GetBuffer(); b.GetBounds(out var a, out var e); return b.GetText(a, e, false); }

    public static Adw.AlertDialog Asked()
    {
        // The sleep in the loop header runs after each failed try, so this waits about 20 seconds.
        for (var i = 0; i < 200; i++, Thread.Sleep(100))
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault()) is { } d) return d;
        throw new TimeoutException("no question was asked");
    }

    public static void ClickTip(Widget root, string tip)
    {
        // The button must also lie under root, so a matching tooltip elsewhere is ignored.
        var b = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == tip && Usable(b) && DeskApp.All(root).Contains(b));
        DeskApp.OnLoop(b.Activate);
    }

    /// <summary>A seeded account (stubs/Server seed: data that only arrives from outside), onboarded, signed in.</summary>
    public static async Task SignedInSeededAsync(DeskProgram desk, string email)
    {
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        var onboarding = new Telronex.Core.Auth.OnboardingService(api);
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Telronex.Core.I18n.Lang.En));
        await onboarding.FinishAsync("services", null, Telronex.Core.I18n.Lang.En);
        desk.SubmitSignIn(email, "secret-pass-1");
        // A widget with this CSS class showing up is taken as the sign that sign-in finished.
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
    }
}
