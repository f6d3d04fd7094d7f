namespace welvatia.Models;

public sealed record UserRightRecordItem(string Time, string Name, string Points);
