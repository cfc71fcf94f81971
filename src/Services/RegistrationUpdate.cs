namespace Garbenia.Services;

/// <summary>
/// What a registration success means: a stale attempt, a renewal, or a fresh registration during
/// or outside a call.
/// </summary>
internal enum RegistrationUpdate { Ignored, Renewed, InCall, Idle }
