namespace PowerShellCnv.Business.Models;

public enum ConvertStatusEm
{
    Convert,
    Unconvert,
    HalfConvert,
    CommentForUnconvertible,
    Exception,
}

public record ConvertSettings(bool CommentForUnconvertible);

/// <summary>
/// A block of the process file; Next is the Id of the block that follows it.
/// </summary>
public class ClassBlock : Object
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = new();
    public int? Next { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
