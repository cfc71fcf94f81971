using System;
using Garbenia.Models;

namespace Garbenia.Services;

public sealed record LicenseAccess(LicenseStatus Status, string Message = "", DateTime? OfflineLastCheck = null)
{
    /// <summary>
    /// Any status other than Active denies use.
    /// </summary>
    public bool Allowed => Status == LicenseStatus.Active;
}
