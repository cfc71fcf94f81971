/*
 * Keeps up to 200 call records from the history service in a bindable collection and lets the view
 * reload them, clear them or redial one. Loading and clearing await the service first and only
 * then change the collection inside RunOnUI. Redialing raises DialRequested with the selected
 * record's number and does not place a call itself.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Garbenia.Models;
using Garbenia.Services;

namespace Garbenia.ViewModels;

public class CallHistoryViewModel : ViewModelBase
{
    private readonly CallHistoryService _callHistoryService;
    private CallRecord? _selectedCall;

    public ObservableCollection<CallRecord> Calls { get; } = new();

    public event EventHandler<string>? DialRequested;

    public CallRecord? SelectedCall
    {
        get => _selectedCall;
        set => SetField(ref _selectedCall, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand CallSelectedCommand { get; }

    public CallHistoryViewModel(CallHistoryService callHistoryService)
    {
        _callHistoryService = callHistoryService;

        RefreshCommand = new AsyncRelayCommand(LoadCallsAsync);
        ClearHistoryCommand = new AsyncRelayCommand(ClearHistoryAsync);
        CallSelectedCommand = new RelayCommand(() =>
        {
            // Nothing is raised when no record is selected or its RemoteNumber is null or empty.
            if (SelectedCall is { RemoteNumber: not null and not "" })
            {
                DialRequested?.Invoke(this, SelectedCall.RemoteNumber);
            }
        });
    }

    public async Task LoadCallsAsync()
    {
        var calls = await _callHistoryService.GetCallsAsync(200);
        RunOnUI(() =>
        {
            // Calls is get-only, so the same collection instance is emptied and refilled rather
            // than replaced.
            Calls.Clear();
            foreach (var call in calls)
            {
                Calls.Add(call);
            }
        });
    }

    private async Task ClearHistoryAsync()
    {
        await _callHistoryService.ClearHistoryAsync();
        RunOnUI(() => Calls.Clear());
    }
}
