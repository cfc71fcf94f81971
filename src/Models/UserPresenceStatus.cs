namespace Garbenia.Models;

public enum UserPresenceStatus { Available, Busy, Away, Lunch, DoNotDisturb, Offline }

public static class UserPresenceStatusExtensions
{
    /// <summary>
    /// The words the status menu and the tray menu show.
    /// </summary>
    public static string ToDisplayString(this UserPresenceStatus status) => status switch
    {
        UserPresenceStatus.DoNotDisturb => "Do Not Disturb",
        _ => status.ToString(),
    };

    /// <summary>
    /// The status names that webhooks carry, as SipService sends them.
    /// </summary>
    public static string ToWebhookString(this UserPresenceStatus status) => status switch
    {
        UserPresenceStatus.DoNotDisturb => "do_not_disturb",
        _ => status.ToString().ToLowerInvariant(),
    };
}
