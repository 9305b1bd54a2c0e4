/*
 * Drives the running desktop program's Activity hub: agenda views, the conversation pane, leads,
 * bookings, events, availability, event types, tasks and automations. Each change is checked on
 * screen and in the server's Store. Small helpers find widgets by CSS class, tooltip or label,
 * activate them inside DeskApp.OnLoop and poll in 100 ms steps, while Stored reads an account's
 * server state under Store.Lock. Some tests first create records through ActivityBData. Others
 * seed a whole account from a JSON file via SeededAsync, which also completes onboarding and signs
 * the program in. Gtk.FileDialog.Answer is set before a file pick and reset to null afterwards.
 */
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// Issue 9 (J45-J53): the Activity hub's sub-parts beyond the lists: agenda views, sheets, availability, record extras.
[Collection("desk")]
public class ActivityMoreTests(DeskProgram desk)
{
    /// <summary>
    /// Only mapped buttons match, so copies of the same button on pages not on screen are skipped.
    /// </summary>
    static Button Mapped(Func<Button, bool> which) => DeskApp.WaitFor<Button>(b => b.GetMapped() && which(b));

    /// <summary>
    /// The wait runs outside the loop, and only the activation runs on it.
    /// </summary>
    static void Tap(Func<Button, bool> which)
    {
        var b = Mapped(which);
        DeskApp.OnLoop(b.Activate);
    }

    /// <summary>
    /// Matches a button by its own label or by any label inside it, since some buttons keep their
    /// text in a child label.
    /// </summary>
    static bool Says(Button b, string text) => b.GetLabel() == text || DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == text);

    /// <summary>
    /// Opens the Activity hub, then taps the side item whose tooltip is cm.n_ followed by key, e.g.
    /// cm.n_leads.
    /// </summary>
    static void Section(string key)
    {
        DeskProgram.Action("go-activity");
        Tap(b => b.HasCssClass("ory-act-item") && b.GetTooltipText() == "cm.n_" + key);
    }

    /// <summary>
    /// Local date in the yyyy-MM-dd form that the booking records are created with and compared
    /// against.
    /// </summary>
    static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Searches every open dialog's widgets up to 200 times, 100 ms apart (about 20 s), and throws
    /// TimeoutException if nothing matches.
    /// </summary>
    static T InDialog<T>(Func<T, bool> which) where T : Widget
    {
        for (var i = 0; i < 200; i++)
        {
            if (DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().SelectMany(DeskApp.All).OfType<T>().FirstOrDefault(which)) is { } hit) return hit;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no such widget in an open dialog");
    }

    static void Yes()
    {
        // Answers whichever alert dialog is presented with the yes response.
        var ask = InDialog<Adw.AlertDialog>(d => d.IsPresented);
        DeskApp.OnLoop(() => ask.Response("yes"));
    }

    /// <summary>What the server keeps for the account (read under its lock).</summary>
    static T Stored<T>(string email, Func<Telronex.Server.Account, T> read) { lock (Telronex.Server.Store.Lock) return read(Telronex.Server.Store.ByEmail[email]); }

    /// <summary>
    /// Collects the toast titles from every overlay in every top-level window.
    /// </summary>
    static List<string> Toasts() => DeskApp.OnLoop(() => Window.ListToplevels().SelectMany(DeskApp.All).OfType<Adw.ToastOverlay>().SelectMany(o => o.Toasts).Select(t => t.Title).ToList());

    /// <summary>
    /// Waits up to 10 s for a toast title starting with start, then asserts that one is there.
    /// </summary>
    static void Toasted(string start)
    {
        for (var i = 0; i < 100 && !Toasts().Any(t => t.StartsWith(start)); i++) Thread.Sleep(100);
        Assert.Contains(Toasts(), t => t.StartsWith(start));
    }

    /// <summary>
    /// Polls ok up to 100 times, 100 ms apart, then asserts it once more, so a late success passes
    /// and a condition never met fails the test.
    /// </summary>
    static void Until(Func<bool> ok) { for (var i = 0; i < 100 && !ok(); i++) Thread.Sleep(100); Assert.True(ok()); }

    /// <summary>An account whose customer conversations arrive through the server's seed file, signed in.</summary>
    static async Task<(Telronex.Core.Api.TelronexApi Api, string Email)> SeededAsync(DeskProgram desk, string data)
    {
        // A fresh address per call keeps seeded accounts apart in the shared Store.
        var email = $"s{Guid.NewGuid():N}@example.com";
        var file = Path.GetTempFileName();
        // The $$ raw string uses double braces for holes, so the JSON's single braces stay
        // literal; data is inserted as the account's data object.
        File.WriteAllText(file, $$"""{"accounts":[{"email":"{{email}}","password":"secret-pass-1","name":"Ana","data":{{data}}}]}""");
        lock (Telronex.Server.Store.Lock) Telronex.Server.Store.Seed(file);
        var api = await DeskProgram.ApiAsAsync(email, "secret-pass-1");
        var onboarding = new Telronex.Core.Auth.OnboardingService(api);
        // CompleteAsync returns null when the steps are accepted, and FinishAsync ends onboarding
        // before the program signs in. Sign-in counts as done once a widget with class
        // ory-chatbody exists.
        Assert.Null(await onboarding.CompleteAsync(await onboarding.StepsAsync(), "Ana", "Ana Lda", true, Lang.En));
        await onboarding.FinishAsync("services", null, Lang.En);
        desk.SubmitSignIn(email, "secret-pass-1");
        DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody"));
        return (api, email);
    }

    /// <summary>
    /// Two seeded conversations: the first holds a text message and an audio message, whose data is
    /// base64 of Telronex.Server.Misc.Wav(1); the second holds one web message. Tests that send to
    /// the first conversation count on its two messages.
    /// </summary>
    static string Convs => $$"""
        {"conversations":[
          {"phone":"+351912345678","name":"Ana Sousa","channel":"whatsapp","needs":true,"messages":[
            {"role":"user","content":"Hi, what are your prices?","ts":1765357200},
            {"role":"user","content":"","kind":"audio","mid":"mseed1","mimetype":"audio/wav","data":"{{Convert.ToBase64String(Telronex.Server.Misc.Wav(1))}}","ts":1765357260}]},
          {"phone":"+351913333333","name":"Rui Lopes","channel":"web","needs":false,"messages":[{"role":"user","content":"Thanks!","ts":1765357300}]}]}
        """;

    static void OpenConversation(string name)
    {
        Section("conversations");
        // Conversations are matched by tooltip prefix, so the customer's name must begin the
        // tooltip.
        Tap(b => b.HasCssClass("ory-aa-conv") && (b.GetTooltipText() ?? "").StartsWith(name));
    }

    /// <summary>
    /// Messages are deep-cloned so they can be read after the lock is released; an unknown phone
    /// gives an empty list.
    /// </summary>
    static List<JsonObject> Messages(string email, string phone) => Stored(email, a => a.Col("conversations").Where(c => Telronex.Server.Req.Str(c["phone"]) == phone)
        .SelectMany(c => (c["messages"] as JsonArray ?? []).OfType<JsonObject>()).Select(m => (JsonObject)m.DeepClone()).ToList());

    /// <summary>The agenda's items in the view on show, by their tooltip ("10:00 Marta").</summary>
    static List<string> Items(string css) => DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All)
        .OfType<Button>().Where(b => b.GetMapped() && b.HasCssClass(css)).Select(b => b.GetTooltipText() ?? "").ToList());

    /// <summary>
    /// Waits up to 10 s for all tips to be shown, then asserts they are among the items on show;
    /// extra items do not fail it.
    /// </summary>
    static void WaitItems(string css, params string[] tips)
    {
        for (var i = 0; i < 100 && !tips.All(t => Items(css).Contains(t)); i++) Thread.Sleep(100);
        Assert.Superset(tips.ToHashSet(), Items(css).ToHashSet());
    }

    [Fact]
    public async Task J49_DayWeekMonthViewsShowTheBookingsAndEvents()
    {
        var (api, email) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        // Two bookings share the 10:00 slot to test overlapping items. The event sits today at
        // 13:00 for 60 minutes.
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Marta", ["date"] = Today, ["time"] = "10:00", ["duration"] = 30, ["service"] = "Cut" });
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Joana", ["date"] = Today, ["time"] = "10:00", ["duration"] = 60, ["service"] = "Colour" });
        await data.CreateAsync("events", new JsonObject { ["title"] = "Team lunch", ["starts_at"] = DateTime.Today.AddHours(13).ToString("yyyy-MM-ddTHH:mm:ss"), ["duration_min"] = 60 });
        Section("agenda");
        Tap(b => b.HasCssClass("ory-ag-x"));                                                      // the availability tip, dismissed for good
        // The dismissal must persist as tip_off in the account's availability document, not just
        // hide the tip.
        Until(() => Stored(email, a => a.Docs.TryGetValue("availability", out var c) && Telronex.Server.Req.True(c["tip_off"], false)));
        Tap(b => Says(b, "act.agenda.agv_day"));
        WaitItems("ory-ag-ev", "10:00 Marta", "10:00 Joana", "13:00 Team lunch");   // two at once: side by side
        Tap(b => Says(b, "act.agenda.agv_week"));
        WaitItems("ory-ag-ev", "10:00 Marta", "10:00 Joana", "13:00 Team lunch");
        Tap(b => Says(b, "act.agenda.agv_month"));
        // The month view shows its items with class ory-ag-it rather than ory-ag-ev.
        WaitItems("ory-ag-it", "10:00 Marta", "10:00 Joana", "13:00 Team lunch");
        Tap(b => b.HasCssClass("ory-ag-it") && b.GetTooltipText() == "13:00 Team lunch");
        // The item's card must open a sheet showing the event's title.
        Tap(b => b.HasCssClass("ory-ag-rb") && b.GetTooltipText() == "act.agenda.agv_open");   // the item's card opens its sheet
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "Team lunch");
        Section("agenda");
        Tap(b => Says(b, "act.agenda.agv_list"));                                            // leave the list view for the others
    }

    [Fact]
    public async Task J47_PaneSendsFilesAndVoiceNotesAndPlaysMedia()
    {
        var (_, email) = await SeededAsync(desk, Convs);
        OpenConversation("Ana Sousa");
        Tap(b => b.HasCssClass("ory-aa-media") && Says(b, "🎙️ act.conv.listen"));           // the customer's voice note plays
        // Allows half a second for a missing-media toast to appear if playback failed.
        Thread.Sleep(500);
        Assert.DoesNotContain("act.conv.no_media", Toasts());
        var file = Path.Combine(Path.GetTempPath(), $"price-list-{Guid.NewGuid():N}.txt");
        File.WriteAllText(file, "Cut 19 EUR");
        // Setting Answer makes the next file dialog return that path; here it is the file to
        // attach.
        Gtk.FileDialog.Answer = (_, _) => [file];
        Tap(b => b.GetTooltipText() == "act.conv.attach");
        // The attachment counts as sent once a message named after the file is stored in the
        // conversation.
        Until(() => Messages(email, "+351912345678").Any(m => Telronex.Server.Req.Str(m["name"]) == Path.GetFileName(file)));
        var copy = Path.Combine(Path.GetTempPath(), $"copy-{Guid.NewGuid():N}.txt");
        // Opening the sent file asks where to save it, answered with copy, and the saved content
        // must match what was sent.
        Gtk.FileDialog.Answer = (_, _) => [copy];
        Tap(b => b.HasCssClass("ory-aa-media") && DeskApp.All(b).OfType<Label>().Any(l => (l.GetLabel() ?? "").StartsWith(Path.GetFileName(file))));   // the sent file opens (saved)
        Until(() => File.Exists(copy) && File.ReadAllText(copy) == "Cut 19 EUR");
        Gtk.FileDialog.Answer = null;
        Tap(b => b.GetTooltipText() == "act.conv.attach");                                      // dismissed: nothing sent
        Tap(b => b.GetTooltipText() == "act.conv.vn_mic");                                      // a voice note: record, then stop and send
        Mapped(b => b.GetTooltipText() == "act.conv.vn_mic" && b.HasCssClass("rec"));
        Thread.Sleep(2500);                                                                     // past the shortest note kept
        Tap(b => b.GetTooltipText() == "act.conv.vn_mic");
        // Two audio messages, the seeded one and the recorded note, and four messages in all with
        // the text and the file.
        Until(() => Messages(email, "+351912345678").Count(m => Telronex.Server.Req.Str(m["kind"]) == "audio") == 2);
        Assert.Equal(4, Messages(email, "+351912345678").Count);
    }

    [Fact]
    public async Task J47_PaneAiRuleMemoryLeadCardAndDelete()
    {
        var (_, email) = await SeededAsync(desk, Convs);
        OpenConversation("Ana Sousa");
        var ai = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "act.conv.ai_label" && w.GetSensitive());
        DeskApp.OnLoop(() => ai.SetActive(false));                                                // the AI stays quiet with this contact
        // The stored rule's phone carries no leading plus, unlike the conversation's number.
        Until(() => Stored(email, a => a.Col("brain_rules").Any(r => Telronex.Server.Req.Str(r["phone"]) == "351912345678" && !Telronex.Server.Req.True(r["ai_enabled"], true))));
        // The switch must also come back inactive and sensitive once the server has answered.
        DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "act.conv.ai_label" && w.GetSensitive() && !w.GetActive());   // the pane took the answer
        Tap(b => b.GetTooltipText() == "Brain");                                                 // what the AI is told about this contact
        var rule = DeskApp.WaitFor<TextView>(t => t.GetMapped() && t.HasCssClass("ory-aa-area"));
        // The Brain box edits the contact's instructions, which must be stored word for word.
        DeskApp.OnLoop(() => rule.GetBuffer().SetText("Speak Portuguese.", -1));
        Tap(b => Says(b, "act.conv.save"));
        Toasted("act.conv.saved");                                                                // saved, and the box closed
        Assert.True(Stored(email, a => a.Col("brain_rules").Any(r => Telronex.Server.Req.Str(r["instructions"]) == "Speak Portuguese.")));
        Tap(b => b.GetTooltipText() == "Brain");
        // The l_tab_l toggle shows the contact memory, which must list an item mentioning prices,
        // taken from the seeded first message.
        var learn = DeskApp.WaitFor<ToggleButton>(t => t.GetMapped() && t.GetLabel() == "act.conv.l_tab_l");
        DeskApp.OnLoop(() => learn.SetActive(true));                                              // contact memory
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.HasCssClass("ory-learn-item") && (l.GetLabel() ?? "").Contains("prices"));
        // The card button's tooltip is open_card or open_lead. Either way the hub must switch to
        // the leads section, with a lead stored under the conversation's name.
        Tap(b => b.GetTooltipText() is "act.conv.open_card" or "act.conv.open_lead");             // the lead card: made from the conversation
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-act-item") && b.HasCssClass("active") && b.GetTooltipText() == "cm.n_leads" && b.GetMapped());
        Assert.True(Stored(email, a => a.Col("leads").Any(l => Telronex.Server.Req.Str(l["name"]) == "Ana Sousa")));
        OpenConversation("Rui Lopes");
        Tap(b => b.GetTooltipText() == "act.conv.del_tt");
        Yes();
        // Deleting the second conversation after the confirmation leaves one stored.
        Until(() => Stored(email, a => a.Col("conversations").Count == 1));
    }

    [Fact]
    public async Task J48_NewLeadAiFillThenRecordPhotoMemoryAndMoveToContacts()
    {
        var (_, email) = await desk.SignedInAsync();
        Section("leads");
        Tap(b => Says(b, "act.lead.add_lead"));
        var ai = DeskApp.WaitFor<Box>(b => b.GetMapped() && b.HasCssClass("ory-aa-ai"));
        var text = DeskApp.OnLoop(() => DeskApp.All(ai).OfType<TextView>().First());
        Tap(b => Says(b, "act.lead.ai_fill"));                                                    // nothing written: nothing asked
        DeskApp.OnLoop(() => text.GetBuffer().SetText("Paula Reis paula@reis.pt +351 910 000 009", -1));
        // With text in the box, AI fill must announce act.lead.ai_filled and supply the name and
        // e-mail that the create step stores.
        Tap(b => Says(b, "act.lead.ai_fill"));
        Toasted("act.lead.ai_filled");
        Tap(b => Says(b, "act.lead.create"));
        Until(() => Stored(email, a => a.Col("leads").Any(l => Telronex.Server.Req.Str(l["email"]) == "paula@reis.pt" && Telronex.Server.Req.Str(l["name"]) == "Paula Reis")));
        Mapped(b => Says(b, "act.lead.move"));                                                    // made: its record sheet shows
        var photo = Path.Combine(Path.GetTempPath(), $"paula-{Guid.NewGuid():N}.png");
        // A copy of the bundled avatar, under a unique name, is the photo to upload.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "avatar.png"), photo);
        Gtk.FileDialog.Answer = (_, _) => [photo];
        Tap(b => b.GetTooltipText() == "act.lead.photo");
        // The account has only this lead, so index 0 is it, and a non-empty photo field shows the
        // upload arrived.
        Until(() => Stored(email, a => Telronex.Server.Req.Str(a.Col("leads")[0]["photo"]) is { Length: > 0 }));
        Gtk.FileDialog.Answer = null;
        var memory = DeskApp.OnLoop(() => Window.ListToplevels().SelectMany(DeskApp.All).OfType<Button>().First(b => b.GetMapped() && Says(b, "act.lead.mem_save")));
        // Climbs from the memory save button through its parents until one holds a TextView, then
        // takes the first as the memory field.
        var area = DeskApp.OnLoop(() => { Widget w = memory; while (!DeskApp.All(w).OfType<TextView>().Any()) w = w.GetParent()!; return DeskApp.All(w).OfType<TextView>().First(); });
        DeskApp.OnLoop(() => area.GetBuffer().SetText("Prefers mornings.", -1));
        DeskApp.OnLoop(memory.Activate);
        Until(() => Stored(email, a => Telronex.Server.Req.Str(a.Col("leads")[0]["memory"]) == "Prefers mornings."));
        Tap(b => Says(b, "act.lead.move"));                                                       // move to contacts
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-act-item") && b.HasCssClass("active") && b.GetTooltipText() == "cm.n_contacts" && b.GetMapped());
        // Moving sets is_contact on the stored lead and switches the hub to the contacts section.
        Until(() => Stored(email, a => Telronex.Server.Req.True(a.Col("leads")[0]["is_contact"], false)));
    }

    [Fact]
    public async Task J48_LeadsCsvExportAndEnrichFromTheConversation()
    {
        var (api, email) = await SeededAsync(desk, Convs);
        var crm = new CrmA(api, () => "");
        // With create set, CardOfAsync makes the lead for the seeded conversation; its Id is then
        // used to add an e-mail.
        var card = await crm.CardOfAsync("+351912345678", create: true);                          // the lead the conversation's card makes
        await new ActivityBData(api, Lang.En).UpdateAsync("leads", card.Id!.Value, new JsonObject { ["email"] = "ana@sousa-lda.pt" });
        await new ActivityBData(api, Lang.En).CreateAsync("leads", new JsonObject { ["name"] = "Tiago Neves", ["phone"] = "+351910000002" });
        Section("leads");
        var csv = Path.Combine(Path.GetTempPath(), $"leads-{Guid.NewGuid():N}.csv");
        Gtk.FileDialog.Answer = (_, _) => [csv];
        Tap(b => Says(b, "CSV"));
        // The export is complete once the file holds the second lead, and the first must be in it
        // too.
        Until(() => File.Exists(csv) && File.ReadAllText(csv).Contains("Tiago Neves"));
        Gtk.FileDialog.Answer = null;
        Assert.Contains("Ana Sousa", File.ReadAllText(csv));
        var search = DeskApp.WaitFor<SearchEntry>(e => e.GetMapped() && e.GetPlaceholderText() == "act.lead.search_leads");
        // Searching for the first lead's surname keeps its check box mapped and hides the other
        // lead's.
        DeskApp.OnLoop(() => search.SetText("Sousa"));
        DeskApp.WaitFor<CheckButton>(c => c.GetMapped() && c.GetTooltipText() == "Ana Sousa");
        Until(() => DeskApp.OnLoop(() => Window.ListToplevels().SelectMany(DeskApp.All).OfType<CheckButton>().Count(c => c.GetMapped() && c.GetTooltipText() == "Tiago Neves")) == 0);
        Tap(b => b.GetTooltipText() == "act.lead.sel_view");
        Tap(b => Says(b, "act.lead.enrich"));
        Toasted("act.lead.ai_filled");
        // Enriching the selected lead stamps a non-empty ai_enriched_at on it.
        Assert.True(Stored(email, a => Telronex.Server.Req.Str(a.Col("leads").First(l => Telronex.Server.Req.Str(l["name"]) == "Ana Sousa")["ai_enriched_at"]) is { Length: > 0 }));
    }

    [Fact]
    public async Task J49_BookingSheetAiSummaryThenAvailabilityHoursDaysOffPreviewAndLink()
    {
        var (api, email) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);                                              // booked on a service of the catalogue
        // A 45-minute catalogue service. The booking refers to it only by service_id, yet the
        // summary must show the service name and the 45 minutes.
        var cut = await data.CreateAsync("services", new JsonObject { ["name"] = "Cut", ["duration_min"] = 45 });
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Marta", ["date"] = Today, ["time"] = "23:00", ["service_id"] = cut["id"]!.DeepClone() });
        // Saving a handle gives the account the public booking link checked at the end; six hex
        // characters from a GUID keep it unique.
        await new Telronex.Core.Account.AccountService(api, () => "").SaveHandleAsync("ana" + Guid.NewGuid().ToString("N")[..6], Lang.En);
        Section("agenda");
        Tap(b => Says(b, "act.agenda.agv_list"));
        Tap(b => b.HasCssClass("ory-b-row") && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == "Marta"));   // the booking sheet
        // The summary button is found by its label ending in the ⚡1 mark.
        Tap(b => DeskApp.All(b).OfType<Label>().Any(l => (l.GetLabel() ?? "").EndsWith("⚡1")));                   // its AI summary
        DeskApp.WaitFor<Label>(l => l.GetMapped() && (l.GetLabel() ?? "").StartsWith("Marta — Cut") && l.GetLabel()!.Contains("(45 min)"));

        Section("agenda");
        Tap(b => Says(b, "act.agenda.agx_avail"));
        var on = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "act.avail.on");
        DeskApp.OnLoop(() => on.SetActive(true));
        var tomorrow = DateTime.Today.AddDays(1);
        // Maps DayOfWeek, where Sunday is 0, onto 1 to 7: Sunday gives (0+6)%7+1 = 7 and Monday
        // gives (1+6)%7+1 = 1.
        var wd = ((int)tomorrow.DayOfWeek + 6) % 7 + 1;                                            // 1 Monday … 7 Sunday
        var day = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "act.avail.days" + wd);
        DeskApp.OnLoop(() => day.SetActive(true));                                                // 09:00-18:00 that weekday
        Thread.Sleep(300);
        var add = Mapped(b => Says(b, "act.avail.add_off"));
        DeskApp.OnLoop(add.Activate);                                                              // no date yet: refused
        // With the date entry empty, adding a day off is refused by an act.avail.off_bad toast.
        Toasted("act.avail.off_bad");
        var from = DeskApp.OnLoop(() => DeskApp.All(add.GetParent()!).OfType<Entry>().First());
        // Seven days after tomorrow is the same weekday just switched on, so that date is an open
        // day marked off, and the preview must show act.avail.off_day.
        DeskApp.OnLoop(() => { from.SetText(ActivityBText.Dmy(tomorrow.AddDays(7))); add.Activate(); });   // a week later: off
        Tap(b => Says(b, "act.avail.save"));
        // Saved once the availability document holds one day off and one hours range under that
        // weekday's key.
        Until(() => Stored(email, a => a.Docs.TryGetValue("availability", out var c) && (c["off"] as JsonArray)?.Count == 1 && (c["hours"]?[wd.ToString()] as JsonArray)?.Count == 1));
        var preview = DeskApp.WaitFor<Label>(l => l.GetMapped() && l.HasCssClass("ory-av-pc") && l.GetLabel() == "09:00–18:00");   // the free slots a booking page offers
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "act.avail.off_day");
        Tap(b => Says(b, "act.avail.copyl"));                                                     // the public booking link
        // The copied link must end in /book/ followed by the handle saved above, ana plus six hex
        // characters.
        Assert.Matches("^http://[^/]+/book/ana[0-9a-f]{6}$", DeskApp.OnLoop(() => preview.GetClipboard().Text));
    }

    [Fact]
    public async Task J49_EventTypeWithAQuestion()
    {
        var (_, email) = await desk.SignedInAsync();
        Section("agenda");
        Tap(b => Says(b, "act.agenda.agx_avail"));
        Tap(b => Says(b, "act.avail.et_add"));
        var save = InDialog<Button>(b => DeskApp.All(b).OfType<Label>().Any(l => (l.GetLabel() ?? "").StartsWith("act.avail.et_save")));
        DeskApp.OnLoop(save.Activate);                                                            // no name: refused
        InDialog<Label>(l => l.GetLabel() == "act.avail.et_need");
        var name = InDialog<Entry>(e => e.GetPlaceholderText() == "act.avail.et_name_ph");
        DeskApp.OnLoop(() => name.SetText("Consultation"));
        var addQ = InDialog<Button>(b => Says(b, "act.avail.et_q_add"));
        // Adding a question creates the entry that is filled before the save.
        DeskApp.OnLoop(addQ.Activate);
        var q = InDialog<Entry>(e => e.GetPlaceholderText() == "act.avail.et_q_ph");
        DeskApp.OnLoop(() => { q.SetText("What do you need?"); save.Activate(); });
        // Saved once the event type is stored with that question among its questions.
        Until(() => Stored(email, a => a.Col("event_types").Any(t => Telronex.Server.Req.Str(t["name"]) == "Consultation"
            && (t["questions"] as JsonArray)?.OfType<JsonObject>().Any(x => Telronex.Server.Req.Str(x["label"]) == "What do you need?") == true)));
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "Consultation");             // listed among the types
    }

    [Fact]
    public async Task J51_TasksGroupedThenCheckedAndFromTheSheetDoneAndDeleted()
    {
        var (api, email) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        // Turns a local time into UTC ISO text ending in Z, the due_at form these tasks are
        // created with.
        string At(DateTime local) => local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Old call", ["due_at"] = At(DateTime.Now.AddDays(-2)) });
        // 23:59 today keeps the task due later today.
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Call today", ["due_at"] = At(DateTime.Today.AddHours(23).AddMinutes(59)) });
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Next week", ["due_at"] = At(DateTime.Today.AddDays(3).AddHours(10)) });
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Someday" });
        await data.CreateAsync("tasks", new JsonObject { ["title"] = "Filed", ["status"] = "done" });
        Section("tasks");
        // One heading per group must appear, each shown as the upper-cased key.
        foreach (var g in new[] { "TD_OVERDUE", "TD_TODAY", "TD_NEXT", "TD_NODATE", "TD_DONE" })
            DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "ACT.TASKS." + g);
        // True when the widget's parent is a task row (class ory-b-td) holding a label with that
        // title.
        static bool RowOf(Widget w, string title) => w.GetParent() is Box row && row.HasCssClass("ory-b-td") && DeskApp.All(row).OfType<Label>().Any(l => l.GetLabel() == title);
        Tap(b => b.HasCssClass("ory-b-check") && RowOf(b, "Someday"));                            // the row's check: done
        // The task is deep-cloned so it can be read after the lock is released.
        JsonObject Task(string title) => Stored(email, a => (JsonObject)a.Col("tasks").First(t => Telronex.Server.Req.Str(t["title"]) == title).DeepClone());
        Until(() => Telronex.Server.Req.Str(Task("Someday")["status"]) == "done");
        Tap(b => b.HasCssClass("ory-b-td-main") && RowOf(b, "Next week"));                         // the task sheet
        // The sheet's ok button marks the open task done.
        Tap(b => b.HasCssClass("ory-b-btn") && b.HasCssClass("ok"));
        Until(() => Telronex.Server.Req.Str(Task("Next week")["status"]) == "done");
        Tap(b => Says(b, "crm_delete"));
        Yes();
        // Deleting the open task from its sheet leaves four of the five.
        Until(() => Stored(email, a => a.Col("tasks").Count == 4));
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "Old call");                  // back on the list, whole again
    }

    [Fact]
    public async Task J52_RoutineCreateEditAndTheEmailAutopilotPausedAndResumed()
    {
        // Seeds an e-mail conversation and an active e-mail autopilot for the same address, so the
        // pane and the automation list show one state.
        var (_, email) = await SeededAsync(desk, """
            {"conversations":[{"phone":"email:joao@example.pt","name":"João","channel":"email","messages":[{"role":"user","content":"Quote please","ts":1765357200}]}],
             "automations":[{"kind":"email_autopilot","addr":"joao@example.pt","title":"Autopilot joao@example.pt","status":"active"}]}
            """);
        Section("automations");
        Tap(b => Says(b, "crm_au_new"));
        var create = InDialog<Button>(b => Says(b, "crm_au_create"));
        // Creating with an empty description must show crm_au_err_what in the dialog.
        DeskApp.OnLoop(create.Activate);                                                          // nothing to do yet: refused
        InDialog<Label>(l => l.GetLabel() == "crm_au_err_what");
        var what = InDialog<TextView>(t => t.HasCssClass("ory-b-area"));
        var name = InDialog<Entry>(e => e.GetPlaceholderText() == "crm_au_f_name_p");
        DeskApp.OnLoop(() => { what.GetBuffer().SetText("Send me the day's bookings", -1); name.SetText("Morning list"); create.Activate(); });
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "Morning list");
        Tap(b => b.GetTooltipText() == "crm_au_edit");                                            // only the routine is editable
        var rename = InDialog<Entry>(e => e.GetPlaceholderText() == "crm_au_f_name_p" && e.GetText() == "Morning list");
        var save = InDialog<Button>(b => Says(b, "crm_save"));
        DeskApp.OnLoop(() => { rename.SetText("Morning bookings"); save.Activate(); });
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "Morning bookings");
        // Single throws unless exactly one automation of that kind is stored, so the rename must
        // not have created a second routine.
        JsonObject Auto(string kind) => Stored(email, a => (JsonObject)a.Col("automations").Single(x => Telronex.Server.Req.Str(x["kind"]) == kind).DeepClone());
        Assert.Equal("Morning bookings", Telronex.Server.Req.Str(Auto("routine")["title"]));

        // The autopilot's switch is picked out by a grandparent that holds the autopilot's title
        // label.
        var pilot = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetSensitive() && w.GetTooltipText() == "crm_au_toggle"
            && DeskApp.All(w.GetParent()!.GetParent()!).OfType<Label>().Any(l => l.GetLabel() == "Autopilot joao@example.pt"));
        DeskApp.OnLoop(() => pilot.SetActive(false));                                            // the e-mail autopilot: paused
        Until(() => Telronex.Server.Req.Str(Auto("email_autopilot")["status"]) == "paused");
        OpenConversation("João");                                                                 // the contact's pane shows it off; on again
        // The conversation's pane must show the paused autopilot as an inactive switch, and
        // turning it on makes the stored automation active again.
        var ai = DeskApp.WaitFor<Switch>(w => w.GetMapped() && w.GetTooltipText() == "act.conv.ai_email_label" && w.GetSensitive() && !w.GetActive());
        DeskApp.OnLoop(() => ai.SetActive(true));
        Until(() => Telronex.Server.Req.Str(Auto("email_autopilot")["status"]) == "active");
    }

    [Fact]
    public async Task J48_PhoneFieldTakesTheCountryFromTheNumber()
    {
        var (api, email) = await desk.SignedInAsync();
        await new ActivityBData(api, Lang.En).CreateAsync("leads", new JsonObject { ["name"] = "Rita Gomes" });
        Section("leads");
        Tap(b => b.GetTooltipText() == "act.lead.sel_view");
        Tap(b => b.GetParent() is Box row && row.HasCssClass("ory-aa-frow") && DeskApp.All(row).OfType<Label>().Any(l => l.GetLabel() == "act.lead.f_phone"));
        var number = DeskApp.WaitFor<Entry>(e => e.GetMapped() && e.GetTooltipText() == "phone");
        DeskApp.OnLoop(() => number.SetText("+55 11 91234 5678"));                                  // the dial code picks Brazil
        // Once the dial code is read, the entry keeps only the national digits, while the saved
        // lead holds the full international number, spaces aside.
        Assert.Equal("11912345678", DeskApp.OnLoop(() => number.GetText()));
        Tap(b => b.GetTooltipText() == "act.lead.save");
        Until(() => Stored(email, a => Telronex.Server.Req.Str(a.Col("leads")[0]["phone"])?.Replace(" ", "") == "+5511912345678"));
    }

    [Fact]
    public async Task J49_BookingSheetCreateThenRowsSelectedAndDeleted()
    {
        var (api, email) = await desk.SignedInAsync();
        await new ActivityBData(api, Lang.En).CreateAsync("bookings", new JsonObject { ["client_name"] = "Joana", ["date"] = Today, ["time"] = "11:00" });
        Section("agenda");
        Tap(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_bookings");
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_bst_confirmed · 1");   // the status chips count
        Tap(b => Says(b, "crm_add_booking"));
        Tap(b => Says(b, "act.agenda.sh_create"));                                                 // no client nor date: refused
        Toasted("act.agenda.sh_need");
        // Opens a field's inline editor by its tooltip and finds the mapped widget whose
        // grandparent row holds an ok button. It sets that widget, then confirms with the ok
        // button.
        void Fill<T>(string field, Action<T> set) where T : Widget
        {
            Tap(b => b.GetTooltipText() == "act.agenda.sx_edit: " + field);
            var w = DeskApp.WaitFor<T>(x => x.GetMapped() && x.GetParent()?.GetParent() is Box row && DeskApp.All(row).OfType<Button>().Any(b => b.HasCssClass("ory-b-ok")));
            DeskApp.OnLoop(() => set(w));
            Tap(b => b.HasCssClass("ory-b-ok"));
        }
        Fill<Entry>("crm_f_date", e => e.SetText(ActivityBText.Dmy(DateTime.Today.AddDays(1))));
        Fill<TextView>("crm_f_client", t => t.GetBuffer().SetText("Marta Silva", -1));
        Tap(b => Says(b, "act.agenda.sh_create"));
        // The date entered through ActivityBText.Dmy must be stored in yyyy-MM-dd form.
        Until(() => Stored(email, a => a.Col("bookings").Any(b => Telronex.Server.Req.Str(b["client_name"]) == "Marta Silva" && Telronex.Server.Req.Str(b["date"]) == DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"))));
        Mapped(b => Says(b, "act.agenda.gv_edit"));                                                // the new booking's own page
        Section("agenda");
        Tap(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_bookings");
        foreach (var who in new[] { "Joana", "Marta Silva" })                                      // both rows picked, then one delete
        {
            var check = DeskApp.WaitFor<CheckButton>(c => c.GetMapped() && c.GetTooltipText() == who);
            DeskApp.OnLoop(() => check.SetActive(true));
        }
        Tap(b => Says(b, "act.lead.sel_del"));
        Yes();
        // Both picked rows go in one delete, leaving no bookings stored.
        Until(() => Stored(email, a => a.Col("bookings").Count == 0));
    }

    [Fact]
    public async Task J49_EventSheetCreateShowsOnTheDay()
    {
        var (_, email) = await desk.SignedInAsync();
        Section("agenda");
        Tap(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_events");
        Tap(b => Says(b, "crm_add_event"));
        Tap(b => Says(b, "act.agenda.sh_create"));                                                 // no title: refused
        Toasted("act.agenda.sh_need");
        // Opens a field's editor and returns the entries and text views beside its ok button; for
        // the date field that is the date and then the time.
        List<Widget> Editor(string field)
        {
            Tap(b => b.GetTooltipText() == "act.agenda.sx_edit: " + field);
            var ok = Mapped(b => b.HasCssClass("ory-b-ok"));
            return DeskApp.OnLoop(() => DeskApp.All(ok.GetParent()!).Where(w => w is Entry or TextView).ToList());
        }
        var title = DeskApp.WaitFor<TextView>(t => t.GetMapped() && t.HasCssClass("ory-b-area"));     // a new sheet opens on its title
        DeskApp.OnLoop(() => title.GetBuffer().SetText("Team lunch", -1));
        Tap(b => b.HasCssClass("ory-b-ok"));
        var when = Editor("crm_f_date").OfType<Entry>().ToList();
        // The date goes into the first entry and the time into the second, in the order the editor
        // returned them.
        DeskApp.OnLoop(() => { when[0].SetText(ActivityBText.Dmy(DateTime.Today)); when[1].SetText("13:00"); });
        Tap(b => b.HasCssClass("ory-b-ok"));
        Tap(b => Says(b, "act.agenda.sh_create"));
        Until(() => Stored(email, a => a.Col("events").Any(e => Telronex.Server.Req.Str(e["title"]) == "Team lunch")));
        Mapped(b => Says(b, "act.agenda.gv_edit"));                                                // the new event's own page
        Section("agenda");
        Tap(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_events");
        DeskApp.WaitFor<Button>(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_ev_upcoming · 1");   // the chips count the events
        Section("agenda");
        Tap(b => b.HasCssClass("ory-b-chip") && b.GetLabel() == "crm_ag_upcoming");
        Tap(b => Says(b, "act.agenda.agv_day"));
        // In the day view the new event shows under its 13:00 start.
        WaitItems("ory-ag-ev", "13:00 Team lunch");
        Tap(b => Says(b, "act.agenda.agv_list"));
    }
}
