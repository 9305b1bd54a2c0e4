/*
 * Drives the desktop program's device features from outside: the shared-folder bridge carrying out
 * a file task the server issues, the device-limit window at sign-in, and the downloadable offline
 * model. Widgets are only read or pressed through DeskApp.OnLoop and DeskApp.WaitFor. Outcomes are
 * then checked on disk, in the server's JSON through the signed-in api client, or in the
 * in-process server store. All three tests share the Settings, Click, Say and Until helpers. Each
 * test that swaps FileDialog.Answer or takes the test server down restores it in a finally block,
 * because every test in the collection uses the same running program.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using Gtk;
using Telronex.Core.Api;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// J29 (the device bridge) and J30 (the offline model), on the one running program (see DeskProgram).
[Collection("desk")]
public class DeviceTests(DeskProgram desk)
{
    /// <summary>
    /// Serializer metadata for JsonElement, taken from the default options, so api.GetAsync and
    /// PostJsonAsync hand back raw JSON trees that the tests index by property name.
    /// </summary>
    static readonly JsonTypeInfo<JsonElement> Json = (JsonTypeInfo<JsonElement>)JsonSerializerOptions.Default.GetTypeInfo(typeof(JsonElement));

    /// <summary>File › Settings, then the section's row in the sidebar: its window.</summary>
    static Window Settings(string title)
    {
        // The window comes from the program's go-settings action. The wanted section's sidebar row
        // is then found by its tooltip, which carries the section's title key.
        DeskProgram.Action("go-settings");
        var row = DeskApp.WaitFor<ListBoxRow>(r => r.GetTooltipText() == title);
        // Selecting the row through its parent ListBox switches the window to that section. The
        // selection runs on the loop because widgets are only touched there.
        DeskApp.OnLoop(() => ((ListBox)row.GetParent()!).SelectRow(row));
        // Returns the row's root, which is the settings window itself, so the caller can close it
        // when done.
        return DeskApp.OnLoop(() => (Window)row.GetRoot()!);
    }

    /// <summary>
    /// Finds the button whose label is the given key and activates it on the loop, as a press
    /// would.
    /// </summary>
    static void Click(string label) { var b = DeskApp.Button(label); DeskApp.OnLoop(b.Activate); }

    /// <summary>A chat turn sent from the chat page's composer.</summary>
    static void Say(string text)
    {
        // The composer is found by its ory-input class. The text is set and Send pressed in a
        // single loop call, so nothing can run between the two.
        var input = DeskApp.WaitFor<TextView>(t => t.HasCssClass("ory-input"));
        DeskApp.OnLoop(() =>
        {
            input.GetBuffer().SetText(text, -1);
            // The send button is the first widget with the ory-send class anywhere under the
            // composer's window.
            DeskApp.All((Widget)input.GetRoot()!).OfType<Button>().First(b => b.HasCssClass("ory-send")).Activate();
        });
    }

    static void Until(Func<bool> done, string what, int seconds = 30)
    {
        // Polls every 100 ms. The deadline is checked only after done() returns false, so a
        // condition that is already true never throws, even with seconds = 0.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
            if (DateTime.UtcNow > until) throw new TimeoutException(what);
    }

    [Fact]
    public async Task J29_SharedFoldersCarryOutTheServersTaskWithApprovalsThenRevocation()
    {
        var (api, _) = await desk.SignedInAsync();
        // A fresh temporary home with Docs and Photos. Docs holds one file to read and two files
        // for the task to delete.
        var home = Directory.CreateTempSubdirectory("telronex-share");
        var docs = home.CreateSubdirectory("Docs").FullName;
        var photos = home.CreateSubdirectory("Photos").FullName;
        File.WriteAllText(Path.Combine(docs, "notes.txt"), "Meeting at 10");
        File.WriteAllText(Path.Combine(docs, "old.txt"), "stale");
        File.WriteAllText(Path.Combine(docs, "older.txt"), "staler");
        var picks = new Queue<string?>([null, docs, photos]);              // the first pick is dismissed: nothing shared
        // The answer is taken from the queue only for folder pickers. For any other dialog kind,
        // && stops before Dequeue, so the queue is left untouched. A null from the queue yields
        // null, which the program sees as a cancelled dialog.
        FileDialog.Answer = (_, kind) => kind == FileDialog.Kind.SelectFolder && picks.Dequeue() is { } p ? [p] : null;
        var win = Settings("set.thispcLinux");
        try
        {
            // Three presses use up the three picks. After the cancelled one the list still shows
            // dev.none, and after each of the next two that folder's path appears as a label.
            Click("dev.add");
            DeskProgram.WaitLabel(l => l == "dev.none");
            Click("dev.add");
            DeskProgram.WaitLabel(l => l == docs);
            Click("dev.add");
            DeskProgram.WaitLabel(l => l == photos);
            // Two folders are shared now, so the empty marker must be gone.
            Assert.DoesNotContain("dev.none", DeskProgram.Labels());

            // presence reported
            Until(() => api.GetAsync("api/devices?all=1", Json).Result.GetProperty("devices").GetArrayLength() == 1, "the device's presence");
            // the server's task: list, read (one missing), write, then two deletes; "always" answers both
            Say("In my files: read notes.txt, read missing.txt, write summary.txt, delete old.txt and delete older.txt");
            // The chat shows a line such as "Task 7 started on …". The regex captures "7", which
            // is then used to ask the server about that task.
            var id = Regex.Match(DeskProgram.WaitLabel(l => l.Contains(" started on ")), @"Task (\d+) started").Groups[1].Value;
            DeskProgram.WaitLabel(l => l == Path.Combine(docs, "old.txt"));  // the approval window names the file
            // One answer covers both deletes, so no second approval window has to be handled.
            Click("dev.ap_all");
            // Deleted files go to the freedesktop trash under XDG_DATA_HOME: the file goes into
            // Trash/files, and a .trashinfo record whose Path= line keeps the original location
            // goes into Trash/info.
            var trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash");
            // Waits for the second delete, which finishes last, before checking that the first
            // file was trashed as well.
            Until(() => File.Exists(Path.Combine(trash, "files", "older.txt")), "older.txt in the trash");
            Assert.True(File.Exists(Path.Combine(trash, "files", "old.txt")));
            Assert.Contains("Path=" + Path.Combine(docs, "old.txt"), File.ReadAllText(Path.Combine(trash, "info", "old.txt.trashinfo")));
            Assert.False(File.Exists(Path.Combine(docs, "old.txt")));
            Assert.Contains("summary.txt, written for", File.ReadAllText(Path.Combine(docs, "summary.txt")));

            // The variable is assigned inside the polling lambda, so the last response read, the
            // one reporting done, stays available for the asserts below.
            JsonElement task = default;
            Until(() => (task = api.GetAsync("assistant/remote-task/" + id, Json).Result).GetProperty("status").GetString() == "done", "the task done");
            // Six steps: one listing, two reads, one write and two deletes (1 + 2 + 1 + 2).
            Assert.Equal(6, task.GetProperty("steps").GetArrayLength());
            Assert.Contains("read failed", task.GetProperty("result").GetString());
            Assert.Contains("delete ok", task.GetProperty("result").GetString());

            // the approval window closed from its title bar says no at once: the file stays
            Say("In my files: delete notes.txt");
            // The approval window is recognised by a visible label holding the file's full path.
            // Closing its root window is the refusal.
            var ask = DeskApp.WaitFor<Label>(l => l.GetVisible() && l.GetLabel() == Path.Combine(docs, "notes.txt"));
            DeskApp.OnLoop(() => ((Window)ask.GetRoot()!).Close());
            // The new task's number comes from a "started on" line that does not name the earlier
            // task, so the first task's line is not matched again.
            var refused = Regex.Match(DeskProgram.WaitLabel(l => l.Contains(" started on ") && !l.Contains($"Task {id} ")), @"Task (\d+) started").Groups[1].Value;
            Until(() => api.GetAsync("assistant/remote-task/" + refused, Json).Result.GetProperty("status").GetString() == "done", "the refused task done");
            Assert.True(File.Exists(Path.Combine(docs, "notes.txt")));

            // the activity log, as the section shows it again
            DeskApp.OnLoop(() => win.Close());
            // The section is closed and reopened. The label awaited ends in " · " followed by the
            // summary path, which is the log entry for the write.
            Settings("set.thispcLinux");
            DeskProgram.WaitLabel(l => l.EndsWith(" · " + Path.Combine(docs, "summary.txt")));

            // unlinked from elsewhere: the next poll hears it and says so
            var me = (await api.GetAsync("api/devices?all=1", Json)).GetProperty("devices")[0].GetProperty("device_id").GetString();
            // The device is unlinked through the API, not through the program, so only the
            // program's own polling can notice it.
            await api.DeleteAsync("api/devices/" + me);
            // The notice is looked up by its id, device-revoked, in the default application's
            // notification map, read on the loop.
            Until(() => DeskApp.OnLoop(() => Gio.Application.GetDefault()!.Notifications.ContainsKey("device-revoked")), "the revoked notice");

            // One dev.remove press per shared folder, two here. The empty marker then comes back.
            foreach (var _ in new[] { docs, photos }) Click("dev.remove");
            DeskProgram.WaitLabel(l => l == "dev.none");
        }
        finally
        {
            // Clears the dialog answer and closes every settings window by its title, so later
            // tests in the shared program start with none open.
            FileDialog.Answer = null;
            DeskApp.OnLoop(() => { foreach (var w in Window.ListToplevels().Where(w => w.GetTitle() == "ds.title · TELRONEX")) w.Close(); });
        }
    }

    [Fact]
    public async Task J29_DeviceLimitWindowUnlinksAnotherDevice()
    {
        // The account is onboarded but not signed in to the program yet.
        var (api, email) = await DeskProgram.OnboardedAsync();
        // Reports a second device, "other-pc", before this PC signs in. The sign-in below
        // therefore goes over the plan's device count.
        await api.PostJsonAsync("assistant/ext-presence", new JsonObject { ["device_id"] = "other-pc", ["name"] = "Other PC" }, Json);
        desk.SubmitSignIn(email, "secret-pass-1");                       // this PC is the second on a one-device plan
        // The limit window lists the other device by name.
        DeskProgram.WaitLabel(l => l == "Other PC");
        Assert.Contains("dev.lim_title", DeskProgram.Labels());
        DeskApp.Button("dev.lim_up");                                    // the free plan is offered the upgrade
        Click("dev.lim_off");
        Click("dev.lim_confirm");                                        // the second press unlinks it
        // The limit window is treated as closed once the other device's name is no longer among
        // the labels.
        Until(() => !DeskProgram.Labels().Contains("Other PC"), "the limit window closed");
        var devices = (await api.GetAsync("api/devices?all=1", Json)).GetProperty("devices");
        Assert.DoesNotContain(devices.EnumerateArray(), d => d.GetProperty("device_id").GetString() == "other-pc");
        // The server keeps exactly one device, and the check above shows it is not other-pc.
        Assert.Equal(1, devices.GetArrayLength());
    }

    [Fact]
    public async Task J30_OfflineModelDownloadedAnswersTheChatWhenTheServerIsDownThenRemoved()
    {
        await desk.SignedInAsync();
        // The model's files live under the local application data folder, in telronex/nano.
        var nano = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telronex", "nano");
        var win = Settings("set.nano");
        using var http = new HttpClient();
        // Posts {"on":true} or {"on":false} to the test server's __test/down switch.
        // EnsureSuccessStatusCode throws if the switch is refused.
        async Task Down(bool on) => (await http.PostAsync(new Uri(TestServer.Url, "__test/down"),
            new StringContent($"{{\"on\":{(on ? "true" : "false")}}}", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        Window? offline = null;
        try
        {
            // The download button is only used after the model's manifest file is on disk.
            Until(() => File.Exists(Path.Combine(nano, "model-info.json")), "the model's manifest");
            var main = DeskApp.Button("nano.act.download");
            DeskApp.OnLoop(() => { main.Activate(); main.Activate(); });     // started, then cancelled
            // After the cancel, the same button reads either download or resume. The next press
            // uses whichever label it now has.
            DeskApp.WaitFor<Button>(b => b == main && b.GetLabel() is "nano.act.download" or "nano.act.resume");
            // No nano.json yet, so the cancelled download is not taken as a finished model.
            Assert.False(File.Exists(Path.Combine(nano, "nano.json")));
            Click(main.GetLabel()!);
            // nano.st.usable is the end state: both the engine and the model file are in place.
            DeskProgram.WaitLabel(l => l == "nano.st.usable");
            Assert.True(File.Exists(Path.Combine(nano, "engine", "b11886", "build", "bin", "llama-server")));
            // 1 << 20 is 1,048,576 bytes, the size the downloaded model file must have.
            Assert.Equal(1 << 20, new FileInfo(Path.Combine(nano, "telronex-nano.gguf")).Length);
            var pref = DeskApp.WaitFor<CheckButton>(c => c.GetLabel() == "nano.pref");
            // Turning on the offline preference before closing is what lets the chat fall back to
            // the local engine once the server is down.
            DeskApp.OnLoop(() => pref.SetActive(true));
            DeskApp.OnLoop(() => win.Close());

            await Down(true);
            Say("What are your opening hours?");                             // answered by the local engine
            DeskProgram.WaitLabel(l => l.Contains("You asked: What are your opening hours?"));
            Say("Send an email to Ana with the prices");                     // only the server can send it
            DeskProgram.WaitLabel(l => l == "nano.need.send");

            // Snapshot of the top-level windows. The new window is the one not in it, and Single
            // throws if there are none or several.
            var before = DeskApp.OnLoop(Window.ListToplevels);
            DeskProgram.Action("new-window");                                // the offline screen offers the offline chat
            offline = DeskApp.OnLoop(() => Window.ListToplevels().Except(before).Single());
            // Waits up to 30 s for the offline-chat button inside the new window only, not in any
            // older one.
            var open = DeskApp.WaitFor<Button>(b => b.GetLabel() == "nano.offline_open" && ReferenceEquals(b.GetRoot(), offline), 30);
            DeskApp.OnLoop(open.Activate);
            DeskApp.WaitFor<Widget>(w => w.HasCssClass("ory-chatbody") && ReferenceEquals(w.GetRoot(), offline));
        }
        finally
        {
            // Brings the server back even when a step above failed, because the other tests share
            // it.
            await Down(false);
            if (offline is not null) DeskApp.OnLoop(() => offline.Close());
        }
        // Runs after the finally block with the server up. The preference is turned off and the
        // model removed, and the engine folder and the model file must both be gone.
        win = Settings("set.nano");
        DeskApp.OnLoop(() => DeskApp.All(win).OfType<CheckButton>().First(c => c.GetLabel() == "nano.pref").SetActive(false));
        Click("nano.remove");
        DeskProgram.WaitLabel(l => l == "nano.st.not_downloaded");
        Assert.False(Directory.Exists(Path.Combine(nano, "engine")));
        Assert.False(File.Exists(Path.Combine(nano, "telronex-nano.gguf")));
        DeskApp.OnLoop(() => win.Close());
    }
}
