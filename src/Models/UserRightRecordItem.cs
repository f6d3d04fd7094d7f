namespace welvatia.Models;

/// <summary>
/// One row of the points records ("add" or "expend"); <see cref="Points"/> is the server's text,
/// e.g. "+100".
/// </summary>
public sealed record UserRightRecordItem(string Time, string Name, string Points);
