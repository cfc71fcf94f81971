/*
 * Checks that settings chosen through SettingsService persist to its folder, and that the speed
 * dial view model stores, trims, dials and removes entries through that service. Each read-back
 * goes through a fresh SettingsService or SpeedDialViewModel on the same folder, so only what was
 * saved is seen.
 */
using Garbenia.Models;
using Garbenia.Services;
using Garbenia.ViewModels;

namespace Garbenia.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void ChoicesAreReadBackBySettings()
    {
        new SettingsService(_folder.Path).UpdateChoices(choices =>
        {
            choices.General.RetentionDays = 7;
            choices.General.AnswerShortcut = "Alt+F1";
            choices.General.CloseToTray = false;
            choices.Audio.OutputDeviceIndex = 2;
        });

        // A second service on the same folder stands for the next start.
        var settings = new SettingsService(_folder.Path).GetSettings();

        Assert.Equal((7, "Alt+F1", false, 2), (settings.General.RetentionDays, settings.General.AnswerShortcut,
            settings.General.CloseToTray, settings.Audio.OutputDeviceIndex));
        // What was not chosen keeps its default.
        Assert.Equal("Ctrl+Shift+R", settings.General.RejectShortcut);
    }

    [Fact]
    public void SpeedDialAddsListsRemovesAndDials()
    {
        var settings = new SettingsService(_folder.Path);
        // The name and number carry spaces at both ends; the entry read back has them trimmed.
        var speedDial = new SpeedDialViewModel(settings) { NewName = " Desk ", NewNumber = " 555 0100 " };
        speedDial.AddCommand.Execute(null);

        // A new view model on the same service sees the entry, so Add saved it through the
        // settings rather than only adding it to its own list.
        var entry = Assert.Single(new SpeedDialViewModel(settings).Entries);
        Assert.Equal(("Desk", "555 0100"), (entry.Name, entry.Number));

        string? dialled = null;
        speedDial.DialRequested += (_, number) => dialled = number;
        speedDial.DialCommand.Execute(speedDial.Entries[0]);
        Assert.Equal("555 0100", dialled);

        speedDial.RemoveCommand.Execute(speedDial.Entries[0]);
        Assert.Empty(new SpeedDialViewModel(settings).Entries);
    }

    [Fact]
    public void SpeedDialNeedsANumber()
    {
        var speedDial = new SpeedDialViewModel(new SettingsService(_folder.Path)) { NewName = "Nobody", NewNumber = "  " };

        // A number made only of spaces counts as none, so the command is disabled, and running it
        // anyway adds nothing.
        Assert.False(speedDial.AddCommand.CanExecute(null));
        speedDial.AddCommand.Execute(null);
        Assert.Empty(speedDial.Entries);

        var dialled = false;
        speedDial.DialRequested += (_, _) => dialled = true;
        // An entry with a name but no number raises no DialRequested.
        speedDial.DialCommand.Execute(new SpeedDialEntry { Name = "Blank" });
        Assert.False(dialled);
    }
}
