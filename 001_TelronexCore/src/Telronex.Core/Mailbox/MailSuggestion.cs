/*
 * Carries one mail suggestion as an immutable record of three strings.
 */
namespace Telronex.Core.Mailbox
{
    /// <summary>
    /// Record equality compares all three values, so duplicate suggestions compare equal.
    /// </summary>
    public sealed record MailSuggestion(string Name, string Email, string Sub);
}
