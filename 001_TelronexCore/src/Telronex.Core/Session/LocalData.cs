namespace Telronex.Core.Session;

/// <summary>Limpeza dos dados locais: preferências voltam ao padrão, arquivos soltos somem.</summary>
public static class LocalData
{
    public const string PrefsFile = "prefs.json";

    /// <summary>Arquivos apagados na limpeza.</summary>
    public static IReadOnlyList<string> Files { get; } = ["ai-avatar.png", "fs-activity.jsonl", "native.log"];

    /// <summary>Arquivos que a limpeza mantém.</summary>
    public static IReadOnlyList<string> Kept { get; } = ["session", "device_id", "code-device.txt", "authorized_folders.json", "file-history", "kit-queue.json", "code.json"];

    /// <summary>Preferências padrão, guardando só o que já foi visto ou perguntado.</summary>
    public static Prefs Fresh(Prefs old) => new()
    {
        WelcomeSeen = old.WelcomeSeen,
        WelcomeCardSeen = old.WelcomeCardSeen,
        IntroMuted = old.IntroMuted,
        QuickBarAsked = old.QuickBarAsked,
        NotifSeen = old.NotifSeen,
    };

    /// <summary>Limpa a pasta de dados; devolve quantos arquivos mudaram.</summary>
    public static int Clear(string dataDir)
    {
        // Counts what changed: one for rewritten preferences, plus one for each deleted file.
        int count = 0;
        string prefs = Path.Combine(dataDir, PrefsFile);
        if (File.Exists(prefs))
        {
            // An IO or access error on the preferences is skipped and not counted, and the files
            // are still cleared. Any other exception type propagates.
            try
            {
                // The preferences are rewritten rather than deleted, so the seen and asked flags
                // kept by Fresh survive.
                Fresh(Prefs.Load(prefs)).SaveTo(prefs);
                count++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        foreach (string name in Files)
        {
            string file = Path.Combine(dataDir, name);
            try
            {
                // A missing file is skipped and not counted, so clearing twice returns 0 for it.
                if (!File.Exists(file))
                {
                    continue;
                }
                File.Delete(file);
                count++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return count;
    }
}
