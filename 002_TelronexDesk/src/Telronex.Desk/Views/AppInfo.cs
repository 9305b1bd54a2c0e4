namespace Telronex.Desk.Views;

/// <summary>What the running app may do now.</summary>
internal static class AppInfo
{
    /// <summary>The AI's services (look-ups, drafts) answer a signed-in account only.</summary>
    public static bool CanUseAi => Services.Session.IsSignedIn;
}
