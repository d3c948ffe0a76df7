namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name);

public record ChangeLogSchema(ChangeLogSchemaType Type);

public static class ChangeLogSchemas
{
    /// <summary>
    /// Records compare by value, so a new schema with the same type name equals these.
    /// </summary>
    public static readonly ChangeLogSchema Application = new(new("Application"));
    public static readonly ChangeLogSchema Document = new(new("Document"));
    public static readonly ChangeLogSchema ComputerUsage = new(new("ComputerUsage"));
    public static readonly ChangeLogSchema Tag = new(new("Tag"));
}
