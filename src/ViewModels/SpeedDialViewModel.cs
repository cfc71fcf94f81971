/*
 * Keeps an editable list of speed-dial entries loaded from settings, and writes the whole list
 * back through UpdateChoices after each add or remove. Dialing places no call here; it raises
 * DialRequested with the entry's number for a listener to act on.
 */
using System;
using Garbenia.Models;
using Garbenia.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Garbenia.ViewModels;

public class SpeedDialViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;

    public ObservableCollection<SpeedDialEntry> Entries { get; } = new();

    private string _newName = string.Empty;
    public string NewName { get => _newName; set => SetField(ref _newName, value); }

    private string _newNumber = string.Empty;
    public string NewNumber { get => _newNumber; set => SetField(ref _newNumber, value); }

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand DialCommand { get; }

    public event EventHandler<string>? DialRequested;

    public SpeedDialViewModel(SettingsService settingsService)
    {
        _settingsService = settingsService;

        AddCommand = new RelayCommand(() =>
        {
            // A number is required, but a blank name is allowed and is stored as an empty string
            // after trimming.
            if (string.IsNullOrWhiteSpace(NewNumber)) return;

            Entries.Add(new SpeedDialEntry
            {
                Name = NewName.Trim(),
                Number = NewNumber.Trim()
            });

            // Clearing the number after an add makes the command's CanExecute false again.
            NewName = string.Empty;
            NewNumber = string.Empty;

            SaveEntries();
        }, () => !string.IsNullOrWhiteSpace(NewNumber));

        RemoveCommand = new RelayCommand(p =>
        {
            // Removal matches with the collection's default equality; a parameter that is not a
            // SpeedDialEntry is ignored.
            if (p is SpeedDialEntry entry)
            {
                Entries.Remove(entry);
                SaveEntries();
            }
        });

        DialCommand = new RelayCommand(p =>
        {
            // Entries with a blank number are skipped without any message.
            if (p is SpeedDialEntry entry && !string.IsNullOrWhiteSpace(entry.Number))
                DialRequested?.Invoke(this, entry.Number);
        });

        LoadEntries();
    }

    private void LoadEntries()
    {
        var settings = _settingsService.GetSettings();
        Entries.Clear();
        foreach (var entry in settings.SpeedDials)
            Entries.Add(entry);
    }

    private void SaveEntries()
    {
        // Replaces the stored list with a new list holding the current entries.
        _settingsService.UpdateChoices(user => user.SpeedDials = Entries.ToList());
    }
}
