/*
 * Holds one horizontal span, from left to right, and its start time.
 */
namespace DesktopSeasons;

public record Cut(double Left, double Right, double Started);
