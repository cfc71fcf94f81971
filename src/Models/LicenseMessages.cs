using System.Text.Json;

namespace Garbenia.Models;

// The Licence & Provisioning Service's messages. LicenseService writes and reads them in
// snake_case through its own JSON options.

public class ProvisionRequest
{
    public string License { get; set; } = string.Empty;
    /// <summary>
    /// Null when provisioning again with the session token.
    /// </summary>
    public string? Password { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string Os { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
}

public class LoginRequest
{
    public string License { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
}

public class CheckRequest
{
    public string License { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
}

/// <summary>
/// Every reply carries a status and a message; a denial fills only these two.
/// </summary>
public class AccountResponse
{
    public string? Status { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class ProvisionResponse : AccountResponse
{
    public string SessionToken { get; set; } = string.Empty;
    public string? LicenseHolder { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Extension { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int ConfigVersion { get; set; }
    public int CheckIntervalSeconds { get; set; }
    public string? HeartbeatUrl { get; set; }
    public SipConfig? Sip { get; set; }
    /// <summary>
    /// "single", "multi" or absent.
    /// </summary>
    public string? AccountMode { get; set; }
    /// <summary>
    /// Kept raw, so each entry is read on its own and a broken one drops only itself.
    /// </summary>
    public JsonElement SipAccounts { get; set; }
    public WebhookSettings? Webhook { get; set; }
    public RecordingSettings? Recording { get; set; }
    public CrmSettings? Crm { get; set; }
}

public class LoginResponse : AccountResponse
{
    public string SessionToken { get; set; } = string.Empty;
    public int ConfigVersion { get; set; }
}

public class CheckResponse : AccountResponse
{
    public int ConfigVersion { get; set; }
}

public class SipConfig
{
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Transport { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int RegistrationExpiry { get; set; }
}

/// <summary>
/// One managed line; a missing priority leaves Priority null, which drops the entry.
/// </summary>
public class SipAccountConfig : SipConfig
{
    public int Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public int? Priority { get; set; }
    public string Role { get; set; } = string.Empty;
}
