namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// Record equality compares the TagCombinations array by reference, not by its contents.
/// </summary>
public record SharedReport(int Id, string Hash, string Name, string[] TagCombinations, int BillableFilterType);
