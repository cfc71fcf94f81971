/*
 * Declares DialLine, an immutable value pairing a numeric Id with a Label.
 */
namespace Garbenia.Services;

public sealed record DialLine(int Id, string Label);
