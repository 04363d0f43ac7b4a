using System.Text.Json;

namespace PowerShellCnv.Business.Sherpa;

/// <summary>
/// A block that a toolbox file offers: its type and the names of its fields.
/// </summary>
public record BlockDef(string Type, string[] Fields);

/// <summary>
/// The blocks of every toolbox file (a JSON array of BlockDef in a *.json file) in a folder.
/// </summary>
public class ClassBlocksPalette(in string toolboxFolder, in bool includeSubfolders) : Object
{
    public IReadOnlyList<BlockDef> Blocks { get; } = Directory.GetFiles(toolboxFolder, "*.json", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
        .SelectMany(file => JsonSerializer.Deserialize<BlockDef[]>(File.ReadAllText(file))!)
        .ToList();
}

/// <summary>
/// Offers each block as the function that a script calls, named by its Type, its Fields as parameters.
/// </summary>
public class ClassChatGPTFunctionPalette(in ClassBlocksPalette blocksPalette) : Object
{
    private readonly ILookup<string, BlockDef> _Functions = blocksPalette.Blocks.ToLookup(block => block.Type, StringComparer.OrdinalIgnoreCase);

    public BlockDef? Find(in string? name) => name is null ? null : _Functions[name].FirstOrDefault();
}
