/*
 * Tracks a transfer request: the result becomes true only after both a 2xx final response to the
 * REFER and a NOTIFY carrying a sipfrag 200, in either order, and false on any failure or timeout.
 * Only the first End takes effect, and the confirmation callback runs only when that first result
 * is true.
 */
using System.Text.RegularExpressions;

namespace Garbenia.Services;

internal sealed class ReferSubscription(int cseq, Action? confirmed = null)
{
    private readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _accepted;
    private bool _completed;

    public int CSeq { get; set; } = cseq;
    public Task<bool> Result => _result.Task;

    public void End(bool result)
    {
        if (_result.TrySetResult(result) && result) confirmed?.Invoke();
    }

    public async Task<bool> WaitAsync(TimeSpan timeout)
    {
        try { return await Result.WaitAsync(timeout); }
        catch (TimeoutException) { End(false); return false; }
    }

    public void Response(int code)
    {
        if (code >= 300) { End(false); return; }
        if (code < 200) return;
        _accepted = true;
        if (_completed) End(true);
    }

    public void Notify(string? eventHeader, string? type, string? body, bool allowMissingId)
    {
        if (!string.Equals(type?.Split(';')[0].Trim(), "message/sipfrag", StringComparison.OrdinalIgnoreCase)) return;
        var parameters = eventHeader?.Split(';', StringSplitOptions.TrimEntries);
        if (parameters is null || !parameters[0].Equals("refer", StringComparison.OrdinalIgnoreCase)) return;
        var id = parameters.Skip(1).FirstOrDefault(p => p.StartsWith("id=", StringComparison.OrdinalIgnoreCase));
        // With an id, it must equal the current CSeq as text; without one, the NOTIFY counts only
        // when the caller allows it.
        if (id is null ? !allowMissingId : id[3..] != CSeq.ToString()) return;
        var status = Regex.Match(body ?? "", @"^SIP/2\.0\s+(\d{3})(?:\s|$)", RegexOptions.IgnoreCase);
        if (!status.Success) return;
        var code = int.Parse(status.Groups[1].Value);
        // Provisional codes such as 180 change nothing, 200 marks completion, and any other final
        // code, including other 2xx codes, fails the transfer.
        if (code == 200)
        {
            _completed = true;
            if (_accepted) End(true);
        }
        else if (code >= 200) End(false);
    }
}
