using System.Text.Json.Nodes;
using Telronex.Core.I18n;

namespace Telronex.Core.Device;

/// <summary>Runs this device's folder tasks, step by step, through <see cref="DeviceLink"/>,
/// and keeps the device's presence fresh while signed in.</summary>
public sealed class DeviceLoop
{
    /// <summary>Hard stop per task. Anything still needed goes back to the chat.</summary>
    public const int MaxSteps = 40;

    private readonly DeviceLink _link;
    private readonly DeviceFolders _folders;
    private readonly DeviceFiles _files;
    private readonly IDeviceHost _host;
    private readonly Func<string?> _token;           // bearer of the signed-in account, or null
    private readonly IDeviceClock _clock;

    /// <summary>Something the wait should not sit out — a task, a folder change.</summary>
    private volatile bool _nudged;

    /// <summary>One Limit / gone per session: say it once, not every few seconds.</summary>
    private volatile bool _limited, _revoked;
    private DeviceLimit? _limit;

    public DeviceLoop(DeviceInfo me, DeviceLink link, DeviceFolders folders, DeviceFiles files, IDeviceHost host,
                      Func<string?> token, IDeviceClock? clock = null)
    {
        // Subscribing here means a folder change sets the nudge, which cuts the presence wait
        // short. The device's roots are then reported before the next 30s beat.
        Me = me; _link = link; _folders = folders; _files = files; _host = host; _token = token;
        _clock = clock ?? SystemDeviceClock.Instance;
        folders.Changed += Nudge;
    }

    public DeviceInfo Me { get; }

    /// <summary>The limit the last answer reported as exceeded. Null while the roots
    /// are within what the plan counts.</summary>
    public DeviceLimit? Limit => _limit;

    public void Nudge() => _nudged = true;

    private bool SignedIn => !string.IsNullOrEmpty(_token());

    /// <summary>Background loop for one session: while signed in, check for a task; no
    /// task and no change -> wait a few seconds and ask again, not a bursty poll. Keeps
    /// the presence fresh every 30s regardless.
    /// A sign-out is the end of the session: what it holds stops here.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // What it holds is per account: a sign-in behind that said
        // "not connected" must not come back on with the next account.
        string? session = null;
        // MinValue makes the first check due at once. A new session also sets the nudge, so both
        // routes lead to an immediate presence.
        DateTimeOffset lastPresence = DateTimeOffset.MinValue;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var token = _token();
                if (string.IsNullOrEmpty(token))
                {
                    // Ended runs only on the edge from a session to none, so the host hears one
                    // sign-out, not one every tick.
                    if (session != null) Ended();
                    session = null;
                    // With no session the wait ignores nudges. It breaks as soon as a non-empty
                    // token appears, because that no longer matches the null session.
                    await WaitAsync(Tick, null, nudge: false, ct).ConfigureAwait(false);
                    continue;
                }
                // Any change in the token string counts as a new session, and the old one's
                // notices are dropped.
                if (token != session)
                {
                    if (session != null) Ended();   // another account: its own start
                    session = token;
                    _link.SignedOut = false;        // only this sign-in's own answer counts
                    _nudged = true;
                }
                // The link's own sign-out answer parks this session until the token changes.
                // Presence and polling stay off meanwhile.
                if (_link.SignedOut)
                {
                    await WaitAsync(Tick, session, nudge: false, ct).ConfigureAwait(false);
                    continue;
                }

                // Presence every 30s, or sooner after a nudge, so a folder over the plan
                // is caught before a task runs into it.
                await WaitAsync(Tick, session, nudge: true, ct).ConfigureAwait(false);
                // Sign-out or another account while this tick was waiting: nothing
                // below is this session's to answer.
                if (_token() != session) continue;
                if (_nudged || _clock.Now - lastPresence >= PresenceEvery)
                {
                    // The flag is cleared before the call, so a nudge that lands during the call
                    // is kept for the next tick.
                    _nudged = false;
                    await PresenceAsync(ct).ConfigureAwait(false);
                    // This is set whatever the answer was, so a refused presence still keeps the
                    // 30s pace. If the call throws, the time is left as it was, and the next tick
                    // tries again.
                    lastPresence = _clock.Now;
                }

                // The presence result is not checked here. The poll answer carries its own revoked
                // and limit state.
                if (_folders.Any && await PollAsync(ct).ConfigureAwait(false) is { } task)
                    await RunTaskAsync(task, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { Failed?.Invoke(ex); await _clock.Delay(Tick, ct).ConfigureAwait(false); }
        }
    }

    /// <summary>Anything went wrong in the loop.</summary>
    public event Action<Exception>? Failed;

    /// <summary>The session just ended (sign-out or account switch): the limit
    /// and the notice belonged to that session, not to the next one.</summary>
    private void Ended()
    {
        _limited = _revoked = false;
        _limit = null;
        _host.SignedOut();
    }

    /// <summary>Wait up to <paramref name="d"/>, waking early when a task is nudged (and
    /// the wait asks for that) or when the session stops being this one: sign-out or
    /// another account. What arrives after that is theirs, not this session's.</summary>
    private async Task WaitAsync(TimeSpan d, string? session, bool nudge, CancellationToken ct)
    {
        var slice = TimeSpan.FromSeconds(1);
        var waited = TimeSpan.Zero;
        while (waited < d && (!nudge || !_nudged))
        {
            var token = _token();
            // An empty token is read as null. While signed out, the session is null too, so the
            // wait runs its full length instead of breaking at once.
            if ((token?.Length > 0 ? token : null) != session) break;
            // One-second slices let a nudge or a session change end the wait within about a
            // second.
            await _clock.Delay(slice, ct).ConfigureAwait(false);
            waited += slice;
        }
    }

    /// <summary>Tell the server this device is here and which roots it serves. False when
    /// there was no answer, or the answer was over the limit or signed out.</summary>
    public async Task<bool> PresenceAsync(CancellationToken ct = default)
    {
        var r = await _link.PresenceAsync(Me, _folders.Roots, ct).ConfigureAwait(false);
        // No reply means Answer is never called, so the limit and revoked state stay as they were.
        return r != null && Answer(r);
    }

    /// <summary>Act on a call's over-the-plan / sign-out answer. False when there was one: the
    /// roots are not there to serve, nothing is claimed. Edge events — the notice is said once,
    /// not on every 4s tick, and what was asked again later is a new notice.</summary>
    private bool Answer(LinkReply r)
    {
        // A revoked answer returns before the limit is looked at, so the limit flag survives it.
        if (r.Revoked)
        {
            if (!_revoked) _host.Revoked();
            _revoked = true;
            return false;
        }
        // Any answer that is not revoked re-arms the notice, so a later revoke is announced again.
        _revoked = false;

        if (r.Limit is { } over) { _limit = over; _limited = true; _host.LimitHit(over); return false; }
        // LimitCleared fires only on the step from over the limit to within it.
        if (_limited) { _limited = false; _host.LimitCleared(); }
        return true;
    }

    /// <summary>The same call again (Try again): what came of it now.</summary>
    public Task<bool> RetryAsync(CancellationToken ct = default) => PresenceAsync(ct);

    /// <summary>Polls the task queue. Null when there is nothing to do, or the call failed
    /// (<see cref="DeviceLink"/> says which one). Over the limit or signed out is an answer.</summary>
    private async Task<FilesTask?> PollAsync(CancellationToken ct)
    {
        var r = await _link.PollAsync(Me.Id, ct).ConfigureAwait(false);
        if (r is null) return null;                    // offline / api error -> wait
        // A plain poll answer skips Answer. Clearing the limit notice is therefore left to
        // presence.
        if (r.Revoked || r.Limit is not null) { Answer(r); return null; }
        return r.Task;
    }

    /// <summary>Run one task to done/ask within MaxSteps, executing each step on this device.</summary>
    public async Task RunTaskAsync(FilesTask task, CancellationToken ct = default)
    {
        var history = new List<JsonObject>();
        // The first step goes out with an empty observation.
        JsonObject observation = new();

        for (int i = 0; i < MaxSteps && !ct.IsCancellationRequested; i++)
        {
            // Every node is cloned because a JsonNode can have only one parent. Reusing history or
            // observation nodes in a second body would throw.
            var body = new JsonObject
            {
                ["task_id"] = task.Id.DeepClone(),
                ["goal"] = task.Goal,
                ["roots"] = new JsonArray(_folders.Roots.Select(r => (JsonNode?)r).ToArray()),
                ["history"] = new JsonArray(history.TakeLast(MaxSteps).Select(h => (JsonNode?)h.DeepClone()).ToArray()),
                ["observation"] = observation.DeepClone(),
                ["lang"] = task.Lang,
            };
            var step = await _link.StepAsync(body, ct).ConfigureAwait(false);
            // The task is left without FinishAsync, for the server to pick up.
            if (step is null) break;                   // offline / ai unavailable -> abort this task

            if (step.Action == "done")
            {
                await _link.FinishAsync(task, Arg(step, "summary", step.Say), ct).ConfigureAwait(false);
                break;
            }
            if (step.Action == "ask")
            {
                await _link.FinishAsync(task, Arg(step, "question", step.Say), ct).ConfigureAwait(false);
                break;
            }

            // Destructive action: ask first, unless the step needs no approval and the
            // server says skip (approve_all).
            var decision = Decision.Approve;
            // StateAsync is called only when the step itself does not need approval. A null state
            // counts as no approve_all, so the owner is asked.
            if (DeviceFiles.Destructive(step.Action) && (step.NeedsApproval
                || !((await _link.StateAsync(task, ct).ConfigureAwait(false))?.ApproveAll ?? false)))
            {
                decision = await ApprovalAsync(task, step, ct).ConfigureAwait(false);
            }

            // StopForever still runs this step.
            if (decision is Decision.Approve or Decision.StopForever)
            {
                try
                {
                    // Only DeviceFileException becomes a failed observation. Any other exception
                    // leaves the task here and reaches RunAsync's Failed.
                    observation = _files.Exec(task.IdText, step.Action, step.Args);
                    observation["action"] = step.Action;
                    observation["ok"] = true;
                }
                catch (DeviceFileException ex)
                {
                    observation = new JsonObject { ["action"] = step.Action, ["ok"] = false, ["error"] = ex.Message };
                }
            }
            else
            {
                observation = new JsonObject
                {
                    ["action"] = step.Action, ["ok"] = false,
                    ["error"] = decision == Decision.NoAnswer ? "no_answer" : "refused_by_owner",
                };
            }

            // Refused and failed steps are reported as done steps too.
            await _link.StepDoneAsync(task, step.Action, step.Say, ct).ConfigureAwait(false);
            var argsCopy = (JsonObject)step.Args.DeepClone();
            argsCopy.Remove("content");                // batches carry the bytes; the ai needn't see them
            history.Add(new JsonObject
            {
                ["action"] = step.Action, ["args"] = argsCopy,
                ["ok"] = (bool)observation["ok"]!, ["summary"] = step.Say,
            });
        }
    }

    /// <summary>One destructive step: say what it does and when the owner says no or stops
    /// answering, no. Called only for a step that actually needs approval.</summary>
    public async Task<Decision> ApprovalAsync(FilesTask task, FilesStep step, CancellationToken ct = default)
    {
        // n numbers this ask. Server decisions are matched against it, so an earlier ask's answer
        // is not reused.
        var (n, mode) = await _link.AskAsync(task, step.Action, step.Args, step.Say, ct).ConfigureAwait(false);
        if (mode is not null) return mode.Decision;    // the server already has an answer
        var path = Arg(step, "path", "");
        var dst = Arg(step, "dst", "");

        // Ask the owner here and read the server's state at the same time: whichever
        // answer lands first counts, or NO ANSWER after ApprovalWait.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var ask = _host.AskAsync(new ApprovalAsk(task.IdText, step.Action, path, dst, step.Say, task.Lang), cts.Token);
        // Both share cts, so the finally stops whichever is still running.
        var wait = WaitDecisionAsync(task, n, cts.Token);
        try
        {
            // A faulted or cancelled host ask falls through to the server wait, which can run the
            // full 15 minutes.
            if (await Task.WhenAny(ask, wait).ConfigureAwait(false) == ask && ask.IsCompletedSuccessfully)
            {
                var d = ask.Result;
                // A local "no answer" is sent to the server as a refusal.
                if (d == Decision.NoAnswer) d = Decision.Refuse;
                // When the server took the answer and holds a decision, that decision wins over
                // the local one.
                if (await _link.AnswerAsync(task, d, n, ct).ConfigureAwait(false)
                    && await _link.StateAsync(task, ct).ConfigureAwait(false) is { Decision: { } server })
                    return server.Decision;
                return d;
            }
            return await wait.ConfigureAwait(false) ?? await NoAnswer().ConfigureAwait(false);
        }
        finally { cts.Cancel(); }

        // No host asked, or the owner walked away: NO ANSWER (skip this step), on device and
        // on server, so the ai re-plans.
        async Task<Decision> NoAnswer()
        {
            await _link.AnswerAsync(task, Decision.NoAnswer, n, ct).ConfigureAwait(false);
            return Decision.NoAnswer;
        }
    }

    private async Task<Decision?> WaitDecisionAsync(FilesTask task, long n, CancellationToken ct)
    {
        var start = _clock.Now;
        while (_clock.Now - start < ApprovalWait)
        {
            await _clock.Delay(DecisionEvery, ct).ConfigureAwait(false);
            // Returned directly, so NoAnswer() is not called and the server is not told.
            if (!SignedIn || _link.SignedOut) return Decision.NoAnswer;
            var server = (await _link.StateAsync(task, ct).ConfigureAwait(false))?.Decision;
            if (server != null && server.N == n) return server.Decision;
        }
        return null;
    }

    /// <summary>How often the loop reports the device and its roots, even with nothing
    /// else happening. A heartbeat: one lost call does not make the device vanish.</summary>
    public static readonly TimeSpan PresenceEvery = TimeSpan.FromSeconds(30);

    /// <summary>How long the loop waits between looks at the task queue.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(4);

    /// <summary>How often the device re-reads the answer it asked for.</summary>
    public static readonly TimeSpan DecisionEvery = TimeSpan.FromSeconds(3);

    /// <summary>How long one ask waits for the owner's answer before NO ANSWER.</summary>
    public static readonly TimeSpan ApprovalWait = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A missing or non-string value gives the fallback.
    /// </summary>
    private static string Arg(FilesStep step, string key, string fallback)
        => step.Args[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
}
