namespace Garbenia.Models;

/// <summary>
/// Unknown comes first, so a licence that was never answered for reads as Unknown.
/// </summary>
public enum LicenseStatus { Unknown, Active, Blocked, Suspended, Expired, Revoked, Invalid }

/// <summary>
/// The stored licence. Revision changes on every save, so a save from a stale copy is refused.
/// </summary>
public class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
    public string? LicenseHolder { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Extension { get; set; }
    public int ConfigVersion { get; set; }
    public int CheckIntervalSeconds { get; set; }
    public string? HeartbeatUrl { get; set; }
    public LicenseStatus Status { get; set; }
    public string? StatusMessage { get; set; }
    public DateTime ProvisionedAt { get; set; }
    public DateTime LastCheckedAt { get; set; }
    public Guid Revision { get; set; }
}
