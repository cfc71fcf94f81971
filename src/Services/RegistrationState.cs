/*
 * Tracks registration status and a generation number that makes callbacks from superseded attempts
 * be ignored; Start, Lost and Stop each advance it. Retry delays double from 1 second up to 60.
 */
namespace Garbenia.Services;

internal sealed class RegistrationState
{
    public int Generation { get; private set; }
    public bool Enabled { get; private set; }
    public bool Registered { get; private set; }
    public string Status { get; private set; } = "Not registered";
    private int _delay = 1;

    public int Start(bool recovering)
    {
        Enabled = true;
        Registered = false;
        Status = recovering ? "Not registered, retrying" : "Registering…";
        if (!recovering) _delay = 1;
        return ++Generation;
    }

    public bool Current(int generation) => Enabled && Generation == generation;

    public RegistrationUpdate Success(int generation, bool inCall)
    {
        if (!Current(generation)) return RegistrationUpdate.Ignored;
        // Renewed when already registered, so only the first success per attempt reports Idle or
        // InCall.
        var renewed = Registered;
        Registered = true;
        Status = "Registered";
        _delay = 1;
        return renewed ? RegistrationUpdate.Renewed
            : inCall ? RegistrationUpdate.InCall : RegistrationUpdate.Idle;
    }

    /// <summary>
    /// Successive losses return 1, 2, 4, 8, 16, 32, then 60 seconds; a success, Stop or
    /// non-recovering Start resets it to 1.
    /// </summary>
    public TimeSpan? Lost(int generation)
    {
        if (!Current(generation)) return null;
        Generation++;
        Registered = false;
        Status = "Not registered, retrying";
        var delay = TimeSpan.FromSeconds(_delay);
        _delay = Math.Min(60, _delay * 2);
        return delay;
    }

    public void Stop()
    {
        Generation++;
        Enabled = Registered = false;
        Status = "Not registered";
        _delay = 1;
    }
}
