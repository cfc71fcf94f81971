/*
 * Groups audio, general and speed-dial preferences, each defaulting to empty.
 */
using Garbenia.Models;

namespace Garbenia.Services;

internal sealed class UserChoices
{
    public AudioSettings Audio { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
    public List<SpeedDialEntry> SpeedDials { get; set; } = [];
}
