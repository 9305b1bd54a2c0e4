/*
 * Exercises the Brain page of the desktop program: knowledge text, links, uploaded documents,
 * availability slots, products with images, forms, the chat preview and dictation. Each test signs
 * in, opens the page with the go-brain action and acts on widgets found by tooltip, label or CSS
 * class. Where data is saved, it is read back through a BrainService for the same email, so screen
 * and server are checked together. Every test ends with the go-chat action, which returns the
 * shared program to the chat. Temporary files handed to FileDialog.Answer are deleted, and the
 * answer reset to null, in finally blocks.
 */
using Gtk;
using Telronex.Core.Brain;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J55 the Brain, reached from Go › Brain.
[Collection("desk")]
public class BrainTests(DeskProgram desk)
{
    /// <summary>
    /// Every widget under each visible toplevel window, flattened through DeskApp.All into one
    /// list.
    /// </summary>
    static List<Widget> Shown() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All).ToList();

    /// <summary>
    /// Only visible and sensitive buttons match. A button that is disabled during a save is
    /// therefore waited out rather than pressed.
    /// </summary>
    static Button Tip(string tip) => DeskApp.WaitFor<Button>(b => b.GetTooltipText() == tip && b.GetVisible() && b.GetSensitive());

    /// <summary>
    /// Matches a button by any Label inside it. This is for buttons whose text is a child label
    /// rather than a tooltip.
    /// </summary>
    static Button Named(string label) => DeskApp.WaitFor<Button>(b => b.GetVisible() && b.GetSensitive() && DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == label));

    /// <summary>
    /// Reads the whole buffer between its start and end iterators. Passing false leaves out hidden
    /// characters.
    /// </summary>
    static string Text(TextView tv) => DeskApp.OnLoop(() => { var b = tv.GetBuffer(); b.GetBounds(out var s, out var e); return b.GetText(s, e, false); });

    /// <summary>
    /// Returns once any toast overlay holds a toast with this exact title. A timeout in WaitFor is
    /// what fails the test.
    /// </summary>
    static void Toast(string title) => DeskApp.WaitFor<Adw.ToastOverlay>(o => o.Toasts.Any(t => t.GetTitle() == title));

    [Fact]
    public async Task J55_KnowledgeLinksDocumentsSlotsProductsFormsAndThePreview()
    {
        var (_, email) = await desk.SignedInAsync();
        DeskProgram.Action("go-brain");
        var knowledge = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-bk-area"));
        DeskProgram.WaitLabel(l => l == "brain.brain_no_docs");                // loaded
        // The knowledge text is set straight into the buffer; only the save button sends it to the
        // server.
        DeskApp.OnLoop(() => knowledge.GetBuffer().SetText("We open at nine. Parking is free.", -1));
        DeskApp.OnLoop(Named("brain.brain_btn_save_knowledge").Activate);
        Toast("brain.brain_knowledge_saved");
        // A second client, signed in as the same user, reads back what the page saved.
        var brain = new BrainService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), new BrainHttp(() => null, "linux", "1.2.99"));
        Assert.Equal("We open at nine. Parking is free.", (await brain.KnowledgeAsync()).Text);
        // Pressing generate makes the button insensitive while the AI works. Waiting for Tip
        // again, which requires a sensitive button, waits for that run to end.
        DeskApp.OnLoop(Tip("brain.fld.gen").Activate);                     // improved by the AI, then saved
        Tip("brain.fld.gen");
        var improved = Text(knowledge);
        Assert.NotEqual("We open at nine. Parking is free.", improved);
        // The improved text must differ from what was typed and must already be saved on the
        // server.
        Assert.Equal(improved, (await brain.KnowledgeAsync()).Text);

        var url = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "https://yourwebsite.com/page");
        // Each address is typed without a scheme and submitted with Enter. A label containing the
        // typed text confirms the link was listed.
        foreach (var typed in new[] { "shop.example/prices", "shop.example/about" })
        {
            DeskApp.OnLoop(() => { url.SetText(typed); url.Activate(); });
            DeskProgram.WaitLabel(l => l.Contains(typed));
        }
        DeskApp.OnLoop(() => { url.SetText("not a link"); url.Activate(); });   // refused by the server
        Toast("brain.dash_toast_error");
        // Only the two accepted links are kept, so the refused entry added nothing.
        Assert.Equal(2, (await brain.KnowledgeAsync()).Links!.Count);

        // A unique file name keeps runs from colliding. The dialog answer returns this path
        // whatever was asked.
        var doc = Path.Combine(Path.GetTempPath(), $"prices-{Guid.NewGuid():N}.txt");
        File.WriteAllText(doc, "Shoes cost 40 euros.");
        FileDialog.Answer = (_, _) => [doc];
        try
        {
            DeskApp.OnLoop(Tip("brain.brain_btn_upload_doc").Activate);
            DeskProgram.WaitLabel(l => l.Contains(Path.GetFileName(doc)));
        }
        finally { FileDialog.Answer = null; File.Delete(doc); }

        DeskApp.OnLoop(Tip("brain.avail_add").Activate);                  // a slot: its instruction is required
        DeskApp.OnLoop(Named("brain.avail_save").Activate);
        Toast("brain.avail_instruction_required");
        // The slot's instruction area is taken as the last ory-bk-area text view other than the
        // knowledge one. The new slot form's area must therefore come after the knowledge area.
        DeskApp.OnLoop(() => Shown().OfType<TextView>().Last(t => t.HasCssClass("ory-bk-area") && t != knowledge).GetBuffer().SetText("Say we are at lunch.", -1));
        DeskApp.OnLoop(Named("brain.avail_save").Activate);
        Tip("brain.avail_add");                                           // the form closes once saved
        // Exactly one slot exists, holding the typed instruction.
        Assert.Equal("Say we are at lunch.", Assert.Single(await brain.SlotsAsync()).AiInstruction);

        foreach (var product in new[] { "Red shoes", "Blue hat" })          // products: the name is required
        {
            DeskApp.OnLoop(Tip("brain.brain_btn_add_product").Activate);
            DeskApp.OnLoop(Named("brain.brain_btn_save_product").Activate);
            Toast("brain.brain_name_required");
            // The name entry is looked up after the failed save, and it is filled in for both
            // products.
            var name = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "brain.brain_ph_product_name");
            DeskApp.OnLoop(() => name.SetText(product));
            if (product == "Red shoes")                                     // with an image
            {
                var png = Path.Combine(Path.GetTempPath(), $"shoes-{Guid.NewGuid():N}.png");
                // Only a short header is written to the file. The test waits for a thumbnail
                // Picture, not for a decoded image.
                File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
                FileDialog.Answer = (_, _) => [png];
                try
                {
                    DeskApp.OnLoop(Tip("brain.brain_btn_add_image").Activate);
                    DeskApp.WaitFor<Picture>(p => p.HasCssClass("ory-bk-thumb"));
                }
                finally { FileDialog.Answer = null; File.Delete(png); }
            }
            DeskApp.OnLoop(Named("brain.brain_btn_save_product").Activate);
            // The product's name label in the list confirms the save before the next product
            // starts.
            DeskProgram.WaitLabel(l => l == product);
        }
        var products = await brain.ProductsAsync();
        Assert.Equal(2, products.Count);
        // Of the two products, only the one given an image has a gallery entry.
        Assert.Single(products.Single(p => p.Name == "Red shoes").Gallery);

        DeskApp.OnLoop(Tip("brain.brain_btn_create_form").Activate);       // a form with a field
        var formName = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "brain.brain_ph_form_name");
        DeskApp.OnLoop(() => formName.SetText("Booking"));
        DeskApp.OnLoop(Named("brain.brain_btn_save_form").Activate);
        DeskProgram.WaitLabel(l => l == "Booking");
        // The form is saved with only a name and no fields.
        Assert.Equal("Booking", Assert.Single(await brain.FormsAsync()).Name);

        var ask = DeskApp.WaitFor<Entry>(e => e.HasCssClass("ory-bk-chatinput"));   // the preview knows the products
        DeskApp.OnLoop(() => { ask.SetText("Do you sell shoes?"); ask.Activate(); });
        // Empty incoming labels are skipped until one with text appears. The preview's reply must
        // name a product saved above.
        var reply = DeskApp.WaitFor<Label>(l => l.HasCssClass("ory-bk-in") && (l.GetLabel() ?? "").Length > 0).GetLabel()!;
        Assert.Contains("Red shoes", reply);
        DeskProgram.Action("go-chat");
    }

    // Links: a site discovered from a link's row, its pages picked and added; then the whole domain removed.
    [Fact]
    public async Task J55_LinksDiscoveredFromASiteThenTheDomainRemoved()
    {
        var (_, email) = await desk.SignedInAsync();
        var brain = new BrainService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), new BrainHttp(() => null, "linux", "1.2.99"));
        DeskProgram.Action("go-brain");
        DeskProgram.WaitLabel(l => l == "brain.brain_no_links");
        var url = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "https://yourwebsite.com/page");
        // The link is entered first, so the discover action has a link to work from.
        DeskApp.OnLoop(() => { url.SetText("shop.example/prices"); url.Activate(); });
        DeskApp.OnLoop(Tip("brain.brain_btn_discover_title").Activate);
        Adw.AlertDialog? dialog = null;                                     // the pages found: the link's and the front page
        // Polls up to 100 times, 100 ms apart, for an alert dialog whose label reports that two
        // URLs were found.
        for (var i = 0; i < 100 && dialog is null; i++, Thread.Sleep(100))
            dialog = DeskApp.OnLoop(() => Adw.Dialog.OpenDialogs().OfType<Adw.AlertDialog>().LastOrDefault(d => DeskApp.All(d).OfType<Label>().Any(l => l.GetLabel() == "2 brain.brain_discover_urls_found")));
        Assert.NotNull(dialog);
        // The add response puts the found pages among the links.
        DeskApp.OnLoop(() => dialog.Response("add"));
        Toast("1 brain.brain_discover_links_added");                        // the page already there isn't added twice
        Assert.Equal(2, (await brain.KnowledgeAsync()).Links!.Count);
        // removeLinks clears every link of the domain. Both the empty-list label and an empty
        // Links list on the server confirm it.
        DeskApp.OnLoop(Tip("brain.removeLinks").Activate);
        DeskProgram.WaitLabel(l => l == "brain.brain_no_links");
        Assert.Empty((await brain.KnowledgeAsync()).Links!);
        DeskProgram.Action("go-chat");
    }

    // A product edited (its price) from its row, then deleted after confirming.
    [Fact]
    public async Task J55_AProductEditedThenDeletedAfterConfirming()
    {
        var (_, email) = await desk.SignedInAsync();
        var brain = new BrainService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), new BrainHttp(() => null, "linux", "1.2.99"));
        DeskProgram.Action("go-brain");
        DeskProgram.WaitLabel(l => l == "brain.brain_no_products");
        // The first pass adds the product at 3.50. The second pass opens the edit button that sits
        // beside the Tea label and changes the price to 4.25.
        foreach (var price in new[] { "3.50", "4.25" })
        {
            DeskApp.OnLoop((price == "3.50" ? Tip("brain.brain_btn_add_product")
                : DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "brain.edit" && DeskApp.All(b.GetParent()!).OfType<Label>().Any(l => l.GetLabel() == "Tea"))).Activate);
            var (name, cost) = (DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "brain.brain_ph_product_name"), DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "0.00"));
            DeskApp.OnLoop(() => { name.SetText("Tea"); cost.SetText(price); });
            DeskApp.OnLoop(Named("brain.brain_btn_save_product").Activate);
            // Polls the server up to 100 times, 100 ms apart, until its single product has the
            // typed price. The price is parsed with the invariant culture, so "4.25" reads as 4.25
            // under any locale.
            for (var i = 0; i < 100 && (await brain.ProductsAsync()).SingleOrDefault()?.Price != double.Parse(price, System.Globalization.CultureInfo.InvariantCulture); i++) await Task.Delay(100);
            // GetMapped requires the Tea label to be on screen after the list is drawn again.
            DeskApp.WaitFor<Label>(l => l.GetLabel() == "Tea" && l.GetMapped());
        }
        Assert.Equal(4.25, Assert.Single(await brain.ProductsAsync()).Price);

        // Like the edit button, the delete button is found through a Tea label in the same parent.
        DeskApp.OnLoop(DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "brain.delete" && DeskApp.All(b.GetParent()!).OfType<Label>().Any(l => l.GetLabel() == "Tea")).Activate);
        Adw.AlertDialog? confirm = null;
        // The confirmation dialog is told apart from any other open dialog by its body text.
        for (var i = 0; i < 100 && confirm is null; i++, Thread.Sleep(100))
            confirm = DeskApp.OnLoop(Adw.Dialog.OpenDialogs).OfType<Adw.AlertDialog>().LastOrDefault(d => d.GetBody() == "brain.delProduct");
        // Answering yes deletes the product. The empty-list label and an empty product list
        // confirm it.
        DeskApp.OnLoop(() => confirm!.Response("yes"));
        DeskProgram.WaitLabel(l => l == "brain.brain_no_products");
        Assert.Empty(await brain.ProductsAsync());
        DeskProgram.Action("go-chat");
    }

    // A form with its fields (the name is required), listed, then deleted after confirming.
    [Fact]
    public async Task J55_FormFieldsThenTheFormDeletedAfterConfirming()
    {
        var (_, email) = await desk.SignedInAsync();
        var brain = new BrainService(await DeskProgram.ApiAsAsync(email, "secret-pass-1"), new BrainHttp(() => null, "linux", "1.2.99"));
        DeskProgram.Action("go-brain");
        DeskProgram.WaitLabel(l => l == "brain.brain_no_forms");
        DeskApp.OnLoop(Tip("brain.brain_btn_create_form").Activate);
        DeskApp.OnLoop(Named("brain.brain_btn_save_form").Activate);
        Toast("brain.brain_form_name_required");
        var formName = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "brain.brain_ph_form_name");
        DeskApp.OnLoop(() => formName.SetText("Booking"));
        // Each tuple holds a field name, a dropdown index and the required flag. As asserted
        // below, index 1 saves as email and index 4 saves as date.
        foreach (var (field, type, required) in new[] { ("Email", 1u, true), ("Day", 4u, false) })
        {
            DeskApp.OnLoop(Named("brain.brain_btn_add_field").Activate);
            // Waiting for an empty fieldName entry picks the row just added, not the one filled in
            // on the previous pass.
            var name = DeskApp.WaitFor<Entry>(e => e.GetPlaceholderText() == "brain.fieldName" && e.GetText() == "");
            // The entry's parent is the field row that holds its single DropDown and its single
            // CheckButton.
            var row = DeskApp.OnLoop(name.GetParent)!;
            DeskApp.OnLoop(() =>
            {
                name.SetText(field);
                DeskApp.All(row).OfType<DropDown>().Single().SetSelected(type);
                DeskApp.All(row).OfType<CheckButton>().Single().SetActive(required);
            });
        }
        DeskApp.OnLoop(Named("brain.brain_btn_save_form").Activate);
        // The form's row reports its field count, here "2 brain.brain_fields_n".
        DeskProgram.WaitLabel(l => l == "2 brain.brain_fields_n");
        // FormField values compare by name, type and required, in the order they were added.
        Assert.Equal([new FormField("Email", "email", true), new FormField("Day", "date", false)], Assert.Single(await brain.FormsAsync()).Fields!);

        // The delete button is found through the Booking label in the same parent.
        var delete = DeskApp.WaitFor<Button>(b => b.GetTooltipText() == "brain.delete" && DeskApp.All(b.GetParent()!).OfType<Label>().Any(l => l.GetLabel() == "Booking"));
        DeskApp.OnLoop(delete.Activate);
        Adw.AlertDialog? confirm = null;
        // The form's confirmation dialog is found by its body text, brain.delForm.
        for (var i = 0; i < 100 && confirm is null; i++, Thread.Sleep(100))
            confirm = DeskApp.OnLoop(Adw.Dialog.OpenDialogs).OfType<Adw.AlertDialog>().LastOrDefault(d => d.GetBody() == "brain.delForm");
        DeskApp.OnLoop(() => confirm!.Response("yes"));
        DeskProgram.WaitLabel(l => l == "brain.brain_no_forms");
        Assert.Empty(await brain.FormsAsync());
        DeskProgram.Action("go-chat");
    }

    // Dictation through the microphone (Debian's PulseAudio, a null sink: silence, heard as no words).
    [Fact]
    public async Task J55_DictationRecordsAndSendsTheRecordingToBeTranscribed()
    {
        await desk.SignedInAsync();
        DeskProgram.Action("go-brain");
        var knowledge = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-bk-area"));
        DeskProgram.WaitLabel(l => l == "brain.brain_no_docs");
        // The mic button's tooltip switches to aix.fld.rec while recording and back to aix.fld.mic
        // when recording ends.
        var mic = Tip("aix.fld.mic");
        DeskApp.OnLoop(mic.Activate);
        DeskApp.WaitFor<Button>(b => b == mic && b.GetTooltipText() == "aix.fld.rec");
        Thread.Sleep(3000);                                                // past the shortest recording kept
        DeskApp.OnLoop(mic.Activate);
        // The button must also be sensitive again, which waits out the transcription request.
        DeskApp.WaitFor<Button>(b => b == mic && b.GetTooltipText() == "aix.fld.mic" && b.GetSensitive());
        // Neither a transcription error toast nor a microphone error toast may appear. With no
        // words heard, the knowledge area stays empty.
        Assert.DoesNotContain(DeskApp.OnLoop(() => Shown().OfType<Adw.ToastOverlay>().SelectMany(o => o.Toasts).Select(t => t.GetTitle()).ToList()), t => t is "aix.fld.trerr" or "aix.fld.micerr");
        Assert.Equal("", Text(knowledge));
        DeskProgram.Action("go-chat");
    }
}
