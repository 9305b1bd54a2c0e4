/*
 * Builds connector detail sections for linked accounts, saved pages, direct-message status and
 * automation, a business signup box and per-channel collect switches. Browser linking follows one
 * pattern: open an external URL, then poll every 3 s through LoopAsync with a live cancellation
 * token until the server reports the change, then StopLive and reload. Sections start hidden or
 * with a placeholder and are filled by un-awaited loads, and each redraw clears the host and
 * rebuilds it from the latest data. The automation editor edits one JsonObject in place, so every
 * control writes straight into the object that Save sends.
 */
using Adw;
using GLib;
using Gdk;
using Gtk;
using Telronex.Core.Connectors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Telronex.Core.Api;
using Task = System.Threading.Tasks.Task;
using DateTime = System.DateTime;
namespace Telronex.Desk.Views;

/** Channels & tools: connector detail sections (email accounts, Meta Pages,
 *  Messenger / Instagram DM, WhatsApp Meta entry, per-channel collect toggles). */
internal sealed partial class ConnectorsPage : IPanelPage, IEmbeddable
{
	/// <summary>
	/// Polls for up to 10 minutes. It stops early if the user opens another connector (_slug
	/// changes) or once the count passes had. Example: had 2 and a reply with 3 accounts gives the
	/// toast and a reload.
	/// </summary>
	private void WatchAccounts(string slug, int had, Action reload)
	{
		var ct = NewLive();
		DateTime until = DateTime.UtcNow.AddMinutes(10);
		LoopAsync(async () =>
		{
			if (DateTime.UtcNow > until || _slug != slug) { StopLive(); return; }
			ConnAccounts r = await _svc.AccountsAsync(slug, ct);
			if ((r.Accounts?.Count ?? 0) > had) { StopLive(); Toast(T("ma_ok")); reload(); }
		}, 3000, ct);
	}

	/* Multi-account (channel) section — shown for every email connector that allows
	 * it (`allowed`), empty or not, as long as it is connected or has accounts. */
	private Box MultiAccAnySection(string slug)
	{
		var host = PanelKit.VBox(8);
		var sec = PanelKit.Section("\uF5FD", T("ma_t"), host, "solid");
		sec.SetVisible(false);
		MultiAccAnyAsync(sec, host, slug);
		return sec;
	}

	private async Task MultiAccAnyAsync(Box sec, Box host, string slug)
	{
		ConnAccounts r;
		try { r = await _svc.AccountsAsync(slug); }
		catch (ApiException e) { Console.Error.WriteLine("accounts " + slug + ": " + e.Message); return; }
		PanelKit.Clear(host);
		var list = r.Accounts ?? new List<ConnAccount>();
		// Hidden when not allowed, for mailbox connectors, or when there are no accounts and
		// nothing is connected.
		if (!r.Allowed || r.Mailbox || (list.Count == 0 && !r.Connected)) { sec.SetVisible(false); return; }
		sec.SetVisible(true);
		host.Append(PanelKit.Muted(T("maa_d")));
		foreach (var acc in list)
			host.Append(AccountRow(slug, acc, "\uF4FC", "solid", false, () => { _ = MultiAccAnyAsync(sec, host, slug); }));
		// The add button appears only while connected. It calls AccountStashAsync and then reopens
		// the detail with a cleared catalogue.
		if (r.Connected)
		{
			var add = PanelKit.Primary(T("ma_add"), "+", "solid");
			add.SetHalign(Align.Start);
			add.OnClicked += async (_, __) =>
			{
				if (!await AskAsync(T("maa_conf"), T("ma_add"))) return;
				try
				{
					await _svc.AccountStashAsync(slug);
					Toast(T("maa_kept"));
					_catalog = null;
					ShowDetailAsync(slug, false);
				}
				catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
			};
			host.Append(add);
		}
	}

	// -- Meta — saved Facebook Pages (organic) --------------------------

	private Box MetaPagesSection()
	{
		var host = PanelKit.VBox(8);
		var sec = PanelKit.Section("\uE49B", T("mp_t"), host, "brands", null);
		sec.SetVisible(false);
		MetaPagesAsync(sec, host);
		return sec;
	}

	private async Task MetaPagesAsync(Box sec, Box host)
	{
		MetaPages r;
		try { r = await _svc.MetaPagesAsync(); }
		catch (ApiException e) { Console.Error.WriteLine("meta pages: " + e.Message); return; }
		PanelKit.Clear(host);
		if (!r.Allowed) { sec.SetVisible(false); return; }
		sec.SetVisible(true);
		// The lead text depends on HasMain.
		host.Append(PanelKit.Muted(T(r.HasMain ? "mp_d" : "mp_none")));
		foreach (MetaPage p in r.Pages ?? new List<MetaPage>())
		{
			var name = Gtk.Label.New("");
			// Names are escaped because SetMarkup parses Pango markup; the page id stands in when
			// there is no name.
			name.SetMarkup("<b>" + PanelKit.Esc(p.Name ?? p.PageId) + "</b>"
				+ (string.IsNullOrEmpty(p.Instagram) ? "" : " · @" + PanelKit.Esc(p.Instagram)));
			name.AddCssClass("ory-cmb-text");
			// on and pid are copied for the handler, which sets the opposite state and reloads the
			// section.
			bool on = p.On;
			string pid = p.PageId;
			var act = on ? PanelKit.Secondary(T("mp_off")) : PanelKit.Primary(T("mp_on"));
			act.OnClicked += async (b, __) =>
			{
				try { await _svc.MetaPageSetAsync(pid, !on); _ = MetaPagesAsync(sec, host); }
				catch (ApiException e) { Toast(e.Detail ?? T("integ_ch_error")); }
			};
			host.Append(ListRow(Dot(on), Flow(name, LabelInput("meta", pid, p.LabelCustom, p.LabelDefault)), act));
		}
	}

	// -- Facebook Messenger — direct-message automation ------------------

	private Box MsgrAutoBox()
	{
		Box host = PanelKit.VBox(10);
		host.AddCssClass("ory-cmb-topline");
		host.SetMarginTop(4);
		host.SetMarginBottom(8);
		_ = LoadAsync();
		return host;

		// A failed load leaves the box empty, with no editor.
		async Task LoadAsync()
		{
			try { MsgrAutoDraw(host, await _svc.MsgrAutoAsync()); }
			catch (ApiException e) { Console.Error.WriteLine("msgr auto: " + e.Message); }
		}
	}

	/// <summary>
	/// Returns the wrapper and its TextView so the caller can hook the buffer.
	/// </summary>
	private static (Widget, TextView) AutoArea(string text, string placeholder, int height)
	{
		var box = PanelKit.VBox(4);
		box.Append(PanelKit.Muted(placeholder));
		var (area, view) = ActivityBUi.Area(text, height);
		box.Append(area);
		return (box, view);
	}

	/// <summary>
	/// Clears the host and makes sure au has rules and welcome, so handlers can write into them.
	/// Controls write straight into au. Adding, deleting or changing where redraws the whole editor
	/// from au, and unsaved text survives because it is already stored there.
	/// </summary>
	private void MsgrAutoDraw(Box host, JsonObject au)
	{
		Widget w;
		while ((w = host.GetFirstChild()) != null) host.Remove(w);
		JsonArray rules = au["rules"] as JsonArray;
		if (rules == null) au["rules"] = rules = new JsonArray();
		JsonObject welcome = au["welcome"] as JsonObject;
		if (welcome == null)
			au["welcome"] = welcome = new JsonObject { ["on"] = false, ["text"] = "" };
		host.Append(PanelKit.Row(6,
			PanelKit.Icon("\uF0E7", 13, "ory-cmb-accent", "solid"),
			Ui.Label(T(""), "ory-cmb-h3")));
		host.Append(PanelKit.Muted(T("")));
		var olist = rules.OfType<JsonObject>().ToList();
		if (olist.Count == 0) host.Append(PanelKit.Muted(T("mm_au_empty")));
		foreach (JsonObject r in olist)
		{
			var box = PanelKit.VBox(8);
			box.AddCssClass("ory-cmb-box");
			Switch sw = PanelKit.Switch(r["on"]?.GetValue<bool>() ?? true, T(""));
			// Returning false lets the default handler update the switch.
			sw.OnStateSet += (_, e) => { r["on"] = e.State; return false; };
			// Keywords as one comma-separated field
			Entry words = PanelKit.Entry(T("mm_au_words_ph"),
				r["words"] is JsonArray wa ? string.Join(",", wa.Select(x => x?.ToString() ?? "")) : "");
			words.SetHexpand(true);
			// Each edit rewrites the array from the text split on commas, without trimming.
			// Example: "a, b" becomes ["a", " b"].
			words.OnChanged += (_, __) =>
				r["words"] = new JsonArray(words.GetText().Split(',').Select(x =>
					(JsonNode)JsonValue.Create(x)).ToArray());
			string where = r["where"]?.ToString() ?? "both";
			DropDown wd = ActivityBUi.Combo([
				("both", T("mm_au_both")), ("comments", T("")), ("dm", T(""))], where, k =>
				{ r["where"] = k; MsgrAutoDraw(host, au); }, T("mm_au_both"));
			Button del = PanelKit.Danger("", "\uF1F8", "solid");
			del.SetTooltipText(T("mm_au_del"));
			del.OnClicked += (_, __) => { rules.Remove(r); MsgrAutoDraw(host, au); };
			sw.SetValign(Align.Center);
			box.Append(PanelKit.Row(10, sw, words, wd, del));
			var (dmBox, dm) = AutoArea(r["dm"]?.ToString() ?? "", T("mm_au_text_ph"), 72);
			dm.GetBuffer().OnChanged += (_, __) => r["dm"] = ActivityBUi.AreaText(dm);
			box.Append(dmBox);
			// The public reply entry appears only when the rule is not limited to direct messages.
			if (where != "dm")
			{
				Entry pub = PanelKit.Entry(T("mm_au_pub_ph"), r["public"]?.ToString() ?? "");
				pub.OnChanged += (_, __) => r["public"] = pub.GetText();
				box.Append(pub);
			}
			host.Append(box);
		}
		Button add = PanelKit.Secondary(T("mm_au_add"), "\uF067", "solid");
		add.SetHalign(Align.Start);
		add.OnClicked += (_, __) => { rules.Add(new JsonObject { ["words"] = new JsonArray(), ["where"] = "both", ["dm"] = "", ["public"] = "", ["on"] = true }); MsgrAutoDraw(host, au); };
		host.Append(add);
		// Greeting
		Switch wel = PanelKit.Switch(welcome["on"]?.GetValue<bool>() ?? false, T("mm_au_wel"));
		wel.OnStateSet += (_, e) => { welcome["on"] = e.State; return false; };
		host.Append(PanelKit.ToggleRow(T("mm_au_wel"), T("mm_au_wel_h"), wel));
		var (welBox, welText) = AutoArea(welcome["text"]?.ToString() ?? "", T("mm_au_wel_ph"), 48);
		welText.GetBuffer().OnChanged += (_, __) => welcome["text"] = ActivityBUi.AreaText(welText);
		host.Append(welBox);
		// Save
		Button save = PanelKit.Primary(T("mm_au_save"), "\uF00C", "solid");
		save.SetHalign(Align.Start);
		save.OnClicked += async (_, __) =>
		{
			// Incomplete rules block the save. On success the editor redraws from the object the
			// server returns; on failure au keeps the edits and the button is re-enabled.
			if (Telronex.Core.Connectors.ConnectorsService.MsgrAutoIncomplete(au))
			{ Toast(T("mm_au_need")); return; }
			save.SetSensitive(false);
			try { MsgrAutoDraw(host, await _svc.MsgrAutoSaveAsync(au)); Toast(T("mm_saved")); }
			catch (ApiException e) { Console.Error.WriteLine("msgr auto save: " + e.Message); Toast(T("mm_fail")); save.SetSensitive(true); }
		};
		host.Append(save);
	}

	// -- Facebook Messenger / Instagram DM ------------------------------

	private Box MsgrSection(ConnectorDetail d)
	{
		// The saved label starts hidden; the option switches flash it.
		var saved = Ui.Label("✓ " + T("mm_saved"), "ory-cmb-saved"); saved.SetVisible(false);
		var body = PanelKit.VBox(10);
		var content = PanelKit.VBox(12);
		content.Append(PanelKit.Muted(T("mm_d")));
		content.Append(body);
		body.Append(PanelKit.Muted("…")); // loading
		_ = MsgrAsync(d.Slug, body, saved);
		return PanelKit.Section("\uF16D", T("mm_t"), content, "brands",
			PanelKit.Row(6, PanelKit.Icon("\uF39F", 13, "ory-cmb-accent", "brands"), saved));
	}

	private async Task MsgrAsync(string slug, Box body, Label saved)
	{
		MsgrStatus st;
		try { st = await _svc.MsgrStatusAsync(); }
		catch (ApiException e) { Console.Error.WriteLine("msgr: " + e.Message); st = new MsgrStatus(false, null, null, null, null, null, null, null, null, null); }
		PanelKit.Clear(body);
		bool fb = slug == "facebook";
		var poll = PanelKit.Row(6, PanelKit.Icon("\uF017", 11, "ory-cmb-muted", "regular"),
			PanelKit.Muted(T("")));

		if (!st.Connected)
		{
			// Not connected — pitch first, then the Meta hop
			body.Append(PanelKit.Status(false, T("mm_no")));
			Button go = PanelKit.Primary(T(fb ? "mm_btnfb" : "mm_btn"),
				fb ? "\uF39F" : "\uF16D", "brands");
			go.SetHalign(Align.Start);
			// go is passed in so LinkMsgrAsync can disable it during the request.
			go.OnClicked += (b, e) => _ = LinkMsgrAsync(go, st, fb, slug, body, saved);
			body.Append(go);
			body.Append(poll);
			return;
		}

		// Connected
		body.Append(PanelKit.Status(true, T("mm_on")));
		body.Append(Row(T("mm_page"), PanelKit.Row(6, PanelKit.Icon("\uF09A", 12, "ory-cmb-accent", "brands"),
			Cell(st.PageName ?? st.PageKey, "ory-cmb-row-title"))));
		body.Append(Row(T("mm_ig"), PanelKit.Row(6, PanelKit.Icon("\uF16D", 12, "ory-cmb-accent", "brands"),
			string.IsNullOrEmpty(st.Instagram)
				? Cell(T("mm_noig"), "ory-cmb-muted")
				: Cell("@" + st.Instagram.TrimStart('@'), "ory-cmb-row-title"))));
		if (!string.IsNullOrEmpty(st.ConnectedAt))
			body.Append(Row(T("mm_since"), Cell(Rel(st.ConnectedAt), "ory-cmb-row-title")));
		body.Append(Row(T("mm_last"), string.IsNullOrEmpty(st.LastInboundAt)
			? Cell(T("mm_never"), "ory-cmb-muted") : Cell(Rel(st.LastInboundAt), "ory-cmb-row-title")));
		if (!string.IsNullOrEmpty(st.LastError))
			body.Append(Row(T("mm_err"), Cell(st.LastError, "ory-cmb-danger")));

		// Subscribed Pages (when more than one)
		var pages = (st.Pages ?? new List<MsgrPage>()).Where(p => p.Key.Length > 0).ToList();
		if (pages.Count > 1)
			body.Append(Row(T("mm_pages"), Cell(string.Join(" · ", pages.Select(p =>
				(p.Page ?? p.Key) + (p.Messaging ? "" : " (" + T("mm_draft") + ")"))), "ory-cmb-text")));

		// Settings toggles
		body.Append(PanelKit.ToggleRow(T(""), T(""), MsgrToggle("dm_ai", st.DmAi != false, T(""), saved)));
		body.Append(PanelKit.ToggleRow(T(""), T(""), MsgrToggle("comments_ai", st.CommentsAi == true, T(""), saved)));
		body.Append(poll);
		body.Append(MsgrAutoBox());

		// Actions
		Button conv = PanelKit.Primary(T("mm_conv"), "\uF086", "regular");
		conv.OnClicked += (_, __) => _openPage("activity", null);
		var again = PanelKit.Secondary(T("mm_again"), "\uF2F1", "solid");
		again.OnClicked += (b, e) => _ = LinkMsgrAsync(again, st, fb, slug, body, saved);
		Button off = PanelKit.Danger(T("mm_off"), "\uE576", "solid");
		off.OnClicked += (_, __) => DisconnectMsgrAsync(slug, body, saved);
		body.Append(Flow(conv, again, off));
	}

	/// <summary>Meta-native WhatsApp entry: embedded-signup box (overview + warning +
	/// primary CTA) or the connected business block. <paramref name="only"/> renders one
	/// box alone ("new" the regular box, with its own heading; "coex" the Coexistence box
	/// alone).</summary>
	private Box WaMetaBox(MetaEsLink d, Action reload, string only = null)
	{
		// A connected account wins over only. When the URL needed is empty the method returns
		// null, so callers must handle null.
		MetaEsStatus meta = d.Status;
		var s = PanelKit.VBox(10);
		// The local Row skips empty values; this.Row is the class method.
		void Row(string key, string value, string css = "ory-cmb-text")
		{
			if (string.IsNullOrEmpty(value)) return;
			s.Append(this.Row(key, Cell(value, css)));
		}
		if (meta?.Connected == true)
		{
			// Business block: Meta Business ID / name / verification / WABA / number / display name
			s.Append(Ui.Label("● " + T("wa_meta_on").Replace("{n}", meta.DisplayPhone ?? ""), "ory-cmb-saved"));
			s.Append(PanelKit.Muted(meta.Coexist ? T("wa_ui_coex") : T("wa_meta_on_hint")));
			Row(T(""), string.IsNullOrEmpty(meta.BusinessName) ? null
				: meta.BusinessName + (string.IsNullOrEmpty(meta.BusinessId) ? "" : " · ID " + meta.BusinessId));
			// Verification is shown only when there is a business name.
			if (!string.IsNullOrEmpty(meta.BusinessName))
				Row(T(""), meta.BusinessVerification == "verified" ? "✓ " + T("") : meta.BusinessVerification,
					meta.BusinessVerification == "verified" ? "ory-cmb-saved" : "ory-cmb-text");
			Row(T(""), meta.WabaId);
			Row(T(""), meta.DisplayPhone);
			Row(T(""), meta.VerifiedName);
			Button moff = PanelKit.Danger(T("wa_meta_off"), "\uE576", "solid");
			moff.SetHalign(Align.Start);
			moff.OnClicked += async (_, __) =>
			{
				if (!await AskAsync(T("meta_discon_t"), string.Format(T("meta_discon_m"), meta.DisplayPhone))) return;
				try { await _svc.MetaDisconnectAsync(); Toast(T("")); }
				catch (ApiException e) { Console.Error.WriteLine("meta off: " + e.Message); Toast(e.Detail ?? T("integ_ch_error")); }
				// reload runs whether the disconnect worked or failed.
				reload();
			};
			s.Append(moff);
			return PanelKit.Box("\uE49B", T("wa_meta_title"), s, "ory-cmb-accent", "brands");
		}

		if (only == "coex") // Coexistence Business OAuth
		{
			if (string.IsNullOrEmpty(d.CoexistUrl)) return null;
			s.Append(Ui.Label(T("wa_coex_title"), "ory-b-cell-b", true));
			s.Append(PanelKit.Muted(T("wa_coex_desc")));
			Button cgo = PanelKit.Primary(T("wa_coex_btn"), "\uF232", "brands");
			cgo.SetHalign(Align.Start);
			string coexUrl = d.CoexistUrl;
			cgo.OnClicked += (_, __) =>
			{
				// Same off-site-browser + 3 s poll pattern as the Meta-native box below
				Browse(coexUrl);
				Toast(T("meta_await"));
				// Cancels any earlier poll and makes a new _live. This poll has no deadline and
				// runs until the status shows connected or _live is cancelled.
				_live?.Cancel(); _live = new CancellationTokenSource();
				var ct = _live.Token;
				LoopAsync(async () =>
				{
					try
					{
						MetaEsStatus st = (await _svc.CatalogAsync()).Meta;
						if (st?.Connected == true) { StopLive(); Toast(T("meta_done")); reload(); }
					}
					catch { }
				}, 3000, ct);
			};
			s.Append(cgo);
			return PanelKit.Box("\uE49B", T("wa_meta_title"), s, "ory-cmb-accent", "brands");
		}

		if (string.IsNullOrEmpty(d.Url)) return null;
		// This heading appears only in "new" mode and only when a coexistence option also exists.
		if (only == "new" && !string.IsNullOrEmpty(d.CoexistUrl)) s.Append(Ui.Label(T("wa_new_title"), "ory-b-cell-b", true));
		s.Append(PanelKit.Muted(T("wa_meta_desc"))); // framed overview
		var warn = PanelKit.Row(8, PanelKit.Icon("\uF071", 12, "ory-cmb-warn", "solid"), Ui.Label(T("wa_meta_warn"), "ory-cmb-text", true));
		warn.AddCssClass("ory-cmb-warnbox");
		s.Append(warn); // framed amber warning
		Button go = PanelKit.Primary(T("wa_meta_btn"), "\uF232", "brands");
		go.SetHalign(Align.Start);
		string url = d.Url;
		go.OnClicked += (_, __) =>
		{
			// Off-site browser; the token returns via a 3 s connection poll
			Browse(url);
			Toast(T("meta_await"));
			_live?.Cancel(); _live = new CancellationTokenSource();
			var ct = _live.Token;
			LoopAsync(async () =>
			{
				try
				{
					MetaEsStatus st = (await _svc.CatalogAsync()).Meta;
					if (st?.Connected == true) { StopLive(); Toast(T("meta_done")); reload(); }
				}
				catch { }
			}, 3000, ct);
		};
		s.Append(go);
		// The divider appears only when both boxes are drawn together (only is null).
		if (only == null) s.Append(PanelKit.Muted(T("wa_meta_or"))); // direct divider
		return PanelKit.Box("\uE49B", T("wa_meta_title"), s, "ory-cmb-accent", "brands");
	}

	/** Generic per-channel collect toggles: one switch per field, saved on change;
	 * a failed save leaves the switch as it was. */
	private Box CollectSection(string slug, string[] fields)
	{
		var saved = Ui.Label("✓ " + T("cc_saved"), "ory-cmb-saved"); saved.SetVisible(false);
		Box content = PanelKit.VBox(0);
		// lead text + platform suffix
		content.Append(PanelKit.Muted(T("cc_lead_" + slug) + " " + T("cc_s")));
		// All fields start off and their switches stay disabled until CollectLoadAsync has filled
		// in the real values.
		var state = fields.ToDictionary(f => f, _ => false);
		var sw = new Dictionary<string, Switch>();
		foreach (string f in fields)
		{
			string k = f;
			Switch s = PanelKit.Switch(false, T("cc_" + f), async v =>
			{
				// Sends the whole map with this one change, and updates state only after the save
				// succeeds. Returning false makes the switch refuse the change. Example: {a:false,
				// b:true} with a turned on sends {a:true, b:true}.
				var next = new Dictionary<string, bool>(state) { [k] = v };
				try
				{
					await _svc.SaveChannelCollectAsync(slug, next);
					state[k] = v; Flash(saved); return true;
				}
				catch (ApiException e) { Console.Error.WriteLine("collect: " + e.Message); Toast(T("integ_ch_error")); return false; }
			});
			s.SetSensitive(false);
			sw[f] = s;
			content.Append(PanelKit.ToggleRow(T("cc_" + f), T("cc_" + f + "_d"), s));
		}
		CollectLoadAsync(slug, state, sw); // hydrate
		return PanelKit.Section("\uF2C2", T("cc_t"), content, "regular", saved);
	}

	/// <summary>A label and its value, side by side.</summary>
	private Box Row(string label, Widget value)
	{
		var l = Ui.Label(label, "ory-cmb-th");
		// The fixed 160 px label width lines up values across rows.
		l.SetSizeRequest(160, -1);
		return PanelKit.Row(12, l, value);
	}

	private static Label Cell(string? text, string css) => Ui.Label(text ?? "", css, true);

	/// <summary>How long ago, from the server's ISO time.</summary>
	private static string Rel(string iso) => ConnectorsService.N8nAgo(iso, L);

	/// <summary>A Messenger option switch (<c>meta/msgr/options</c>); "saved" flashes once stored.</summary>
	private Switch MsgrToggle(string key, bool on, string name, Label saved) => PanelKit.Switch(on, name, async v =>
	{
		await _svc.MsgrOptionAsync(key, v);
		Flash(saved);
		return true;
	});

	/// <summary>Link Messenger/Instagram through Meta in the browser, then poll until a new link shows
	/// (joined from the os-core copy).</summary>
	private async Task LinkMsgrAsync(Button b, MsgrStatus st, bool fb, string slug, Box body, Label saved)
	{
		b.SetSensitive(false);
		try
		{
			string oauth = await _svc.MsgrLinkAsync(fb);
			Browse(oauth);
			Toast(T("mm_opened"));
			CancellationToken ct = NewLive();
			DateTime until = DateTime.UtcNow.AddMinutes(10);
			// The page key plus connect time mark the current link, so the poll ends only when a
			// different page is linked or a new connect time appears, not merely because a link
			// already existed.
			string before = st.PageKey + st.ConnectedAt;
			_ = LoopAsync(async () =>
			{
				// Stops after 10 minutes or once the user leaves this connector.
				if (DateTime.UtcNow > until || _slug != slug) { StopLive(); return; }
				MsgrStatus now = await _svc.MsgrStatusAsync(ct);
				if (now.Connected && (now.PageKey + now.ConnectedAt) != before)
				{
					StopLive();
					// The toast key depends on fb and on whether an Instagram account came back.
					Toast(T(fb || string.IsNullOrEmpty(now.Instagram) ? "mm_okfb" : "mm_ok"));
					_ = MsgrAsync(slug, body, saved);
				}
			}, 3000, ct);
		}
		catch (ApiException e)
		{
			Console.Error.WriteLine("msgr link: " + e.Message);
			Toast(T("mm_error"));
		}
		// The button is re-enabled as soon as the browser has opened, while the poll carries on in
		// the background.
		b.SetSensitive(true);
	}

	/// <summary>Unlink after asking; the section redraws.</summary>
	private async void DisconnectMsgrAsync(string slug, Box body, Label saved)
	{
		// async void. Nothing happens unless the user confirms, and on success the section
		// redraws.
		if (!await AskAsync(T("mm_conf"), T("mm_off"))) return;
		try { await _svc.MsgrDisconnectAsync(); Toast(T("mm_offtoast")); _ = MsgrAsync(slug, body, saved); }
		catch (ApiException e) { Console.Error.WriteLine("msgr off: " + e.Message); Toast(T("mm_fail")); }
	}
}
