/*
 * Returns a fixed sequence of replies, chosen by a step counter, that list the folder, write
 * index.html and styles.css, run a listing command and open a preview, ask to edit the button
 * text, and then finish. A new message resets the counter. Each call waits 400 ms first, and
 * cancellation ends that wait.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telronex.Core.Code.Local;

/// <summary>Cliente falso ('TELRONEX_CODE_FAKE=1') para avaliar a UI sem rede: cria uma landing
/// na pasta de trabalho.</summary>
public sealed class DemoStepClient : IStepClient
{
    /// <summary>
    /// Only the exact value "1" enables it.
    /// </summary>
    public static bool On => Environment.GetEnvironmentVariable("TELRONEX_CODE_FAKE") == "1";
    int _step;

    public async Task<StepReply> StepAsync(StepRequest r, CancellationToken ct)
    {
        await Task.Delay(400, ct).ConfigureAwait(false);
        // Calls without a message continue the script; past step 3, each call returns the final
        // Done reply.
        if (r.Message is not null) _step = 0;                   // nova mensagem → recomeça
        // This is the directory listing command for the current platform, used in step 2.
        var os = OperatingSystem.IsWindows() ? "Get-ChildItem -Name" : "ls -1";

        // Post-increment means the reply uses the current step and the next call gets the
        // following one.
        return _step++ switch
        {
            0 => new StepReply("demo", "Vou ver a pasta e criar a landing.",
                [Call("d1", "list_dir", new JsonObject { ["path"] = "." })], StepBudget: 1),
            1 => new StepReply("demo", "",
                [Call("d2", "write_file", new JsonObject
                {
                    ["path"] = "index.html",
                    ["content"] = Html,
                }),
                 Call("d3", "write_file", new JsonObject { ["path"] = "styles.css", ["content"] = Css })],
                StepBudget: 1),
            2 => new StepReply("demo", "",
                [Call("d4", "run_command", new JsonObject { ["command"] = os }),
                 Call("d5", "open_preview", new JsonObject { ["path"] = "." })], StepBudget: 1),
            3 => new StepReply("demo", "", [Call("d6", "edit_file", new JsonObject
                {
                    ["path"] = "index.html", ["old_string"] = "Começar", ["new_string"] = "Começar agora",
                }, ask: true, why: "muda o texto do botão")], StepBudget: 1),
            _ => new StepReply("demo", "Pronto: a landing está em **index.html** e aberta na pré-visualização.",
                [], Done: true, StepBudget: 1),
        };
    }

    /// <summary>
    /// Serialises the JsonObject and parses it back; Clone makes the element independent of the
    /// parsed document.
    /// </summary>
    static ToolCall Call(string id, string tool, JsonObject args, bool ask = false, string? why = null) =>
        new(id, tool, JsonDocument.Parse(args.ToJsonString()).RootElement.Clone(), ask, why);

    /// <summary>
    /// Contains the "Começar" text that step 3 edits, and links the styles.css written in step 1.
    /// </summary>
    const string Html = """
        <!doctype html>
        <html lang="pt">
        <head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><title>Demo</title><link rel="stylesheet" href="styles.css"></head>
        <body>
          <header><b>Demo</b><nav><a href="#">Produto</a><a href="#">Preços</a></nav></header>
          <main><h1>Uma landing feita aqui, no teu PC.</h1><p>Ficheiros na tua pasta, sem servidor.</p><a class="cta" href="#">Começar</a></main>
        </body>
        </html>
        """;
    /// <summary>
    /// Written as styles.css in step 1.
    /// </summary>
    const string Css = """
        body{margin:0;font-family:system-ui,sans-serif;background:#0b1020;color:#eef2ff}
        header{display:flex;justify-content:space-between;padding:20px 40px}
        nav a{color:#c7d2fe;margin-left:20px;text-decoration:none}
        main{padding:120px 40px;max-width:760px}
        h1{font-size:48px;margin:0 0 16px}
        .cta{display:inline-block;margin-top:24px;padding:14px 26px;border-radius:12px;background:#c2410c;color:#fff;text-decoration:none}
        """;
}
