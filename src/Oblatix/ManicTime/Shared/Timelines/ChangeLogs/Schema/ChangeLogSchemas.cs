namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name);

public record ChangeLogSchema(ChangeLogSchemaType Type);

public static class ChangeLogSchemas
{
    /// <summary>
    /// Shared instances; records compare by value, so a type with the same name compares equal.
    /// </summary>
    public static readonly ChangeLogSchema Application = new(new ChangeLogSchemaType("Application"));
    public static readonly ChangeLogSchema Document = new(new ChangeLogSchemaType("Document"));
    public static readonly ChangeLogSchema ComputerUsage = new(new ChangeLogSchemaType("ComputerUsage"));
    public static readonly ChangeLogSchema Tag = new(new ChangeLogSchemaType("Tag"));
}
