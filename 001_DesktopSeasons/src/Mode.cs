namespace DesktopSeasons;

/// <summary>
/// The four seasons. Controls casts the combo box index to Mode and options.json stores the
/// number, so the members keep this order.
/// </summary>
public enum Mode { Winter, Rain, Fall, Summer }
