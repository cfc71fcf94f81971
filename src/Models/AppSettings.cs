/*
 * Holds the application's configuration as one object graph, split into sections for SIP accounts,
 * audio, webhook, CRM lookup, recording, general behaviour and speed dials. Every section except
 * SipAccounts is created by its initializer, so a freshly built AppSettings never exposes null
 * there. Only plain properties are kept, and the initializers below are the only defaults this
 * code sets.
 */
using Garbenia.Services;

namespace Garbenia.Models;

public class AppSettings
{
    public SipSettings Sip { get; set; } = new();
    /// <summary>
    /// Nullable, unlike the other sections, so null stays distinct from an empty list; the single
    /// Sip account is kept separately.
    /// </summary>
    public List<SipSettings>? SipAccounts { get; set; }
    public AudioSettings Audio { get; set; } = new();
    public WebhookSettings Webhook { get; set; } = new();
    public CrmSettings Crm { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
    public List<SpeedDialEntry> SpeedDials { get; set; } = [];
}

/// <summary>
/// A record, so two accounts with equal field values compare equal; the defaults give port 5060
/// over UDP, a 3600 registration expiry and the role "failover".
/// </summary>
public record SipSettings
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public string Role { get; set; } = "failover";
    public int Priority { get; set; }
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    public string Transport { get; set; } = "UDP";
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int RegistrationExpiry { get; set; } = 3600;
}

public class AudioSettings
{
    public int InputDeviceIndex { get; set; } = -1;
    public int OutputDeviceIndex { get; set; } = -1;
    public int Volume { get; set; } = 100;
}

public class WebhookSettings
{
    public string EndpointUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

public class CrmSettings
{
    public bool Enabled { get; set; }
    public string LookupUrl { get; set; } = string.Empty;
}

public class RecordingSettings
{
    public bool Enabled { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

public class GeneralSettings
{
    /// <summary>
    /// Defaults come from CallShortcuts, so changing those constants changes the shortcuts of any
    /// settings object created without explicit values.
    /// </summary>
    public string AnswerShortcut { get; set; } = CallShortcuts.DefaultAnswer;
    public string RejectShortcut { get; set; } = CallShortcuts.DefaultReject;
    public int RetentionDays { get; set; } = 30;
    public bool CloseToTray { get; set; } = true;
    public bool AutoRegister { get; set; } = true;
    public DateTime? DiagnosticUntilUtc { get; set; }
    public bool DoNotDisturb { get; set; }
}

public class SpeedDialEntry
{
    public string Name { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
}
