/*
 * Parses the answer and reject key gestures from text and accepts a pair only when both gestures
 * are usable and differ. A gesture needs a key other than F12 and at least Ctrl or Alt. Blank,
 * unparseable or refused text gives null, and so does a pair with the same key and modifiers.
 */
using System;
using System.Windows.Input;

namespace Garbenia.Services;

internal sealed record CallShortcuts(KeyGesture Answer, KeyGesture Reject)
{
    internal const string DefaultAnswer = "Ctrl+Shift+A";
    internal const string DefaultReject = "Ctrl+Shift+R";
    /// <summary>
    /// Both built-in strings pass Parse, so the null-forgiving operator holds.
    /// </summary>
    internal static CallShortcuts Defaults { get; } = Parse(DefaultAnswer, DefaultReject)!;

    internal static CallShortcuts? Parse(string? answer, string? reject)
    {
        var converter = new KeyGestureConverter();
        var answerGesture = Gesture(answer, converter);
        var rejectGesture = Gesture(reject, converter);
        if (answerGesture is null || rejectGesture is null ||
            (answerGesture.Key == rejectGesture.Key && answerGesture.Modifiers == rejectGesture.Modifiers))
            return null;
        return new CallShortcuts(answerGesture, rejectGesture);
    }

    private static KeyGesture? Gesture(string? text, KeyGestureConverter converter)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return converter.ConvertFromInvariantString(text) is KeyGesture gesture &&
                   gesture.Key != Key.None && gesture.Key != Key.F12 &&
                   (gesture.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0
                ? gesture : null;
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
