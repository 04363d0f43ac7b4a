/*
 * Turns a PowerShell script into a saved list of blocks. ClassConvert.Convert parses the script
 * and converts each top-level statement into at most one block. It then has the linker chain the
 * blocks through Next and the arranger place them, and writes them as indented JSON. Cancellation
 * is checked before each statement and before each later phase, and the callback's Start and End
 * bracket each phase. Each statement's outcome goes to the statistics, whose text is logged last.
 */
using System.Management.Automation.Language;
using System.Text.Json;

using Helpers;

using PowerShellCnv.Business.Models;
using PowerShellCnv.Business.Sherpa;

using SherpaCore;

namespace PowerShellCnv.Business;

public interface IStartEndCallback
{
    Action Start { get; }
    Action End { get; }
}

public interface IProgessCallback
{
    IStartEndCallback Convert { get; }
    IStartEndCallback Link { get; }
    IStartEndCallback Arrangement { get; }
    IStartEndCallback Save { get; }
}

public interface IConvertStatistics
{
    void Add(in string activity, in ConvertStatusEm status);

    string ToText();
}

public interface ILinker
{
    void Link(in IReadOnlyList<ClassBlock> blocks);
}

public class ClassLinker : Object, ILinker
{
    public void Link(in IReadOnlyList<ClassBlock> blocks)
    {
        // Every block but the last gets the following block's Id as Next, and the last keeps null.
        // Ids are set to blocks.Count + 1 when added, so they run 1, 2, 3 without gaps.
        for (var i = 0; i + 1 < blocks.Count; i++)
        {
            blocks[i].Next = blocks[i + 1].Id;
        }
    }
}

public interface IPositionsArranger
{
    void Arrange(in IReadOnlyList<ClassBlock> blocks);
}

/// <summary>
/// Places the blocks in one column.
/// </summary>
public class ClassPositionsArranger : Object, IPositionsArranger
{
    private const int Margin = 40;
    private const int Step = 80;

    public void Arrange(in IReadOnlyList<ClassBlock> blocks)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            blocks[i].X = Margin;
            // X stays at 40 and rows are 80 apart, so the third block (i = 2) gets Y = 40 + 2 * 80
            // = 200.
            blocks[i].Y = Margin + i * Step;
        }
    }
}

public interface IConvertor
{
    bool Convert(in string psSourceCode, in string sherpaResultProcessPath, in ConvertSettings settings, in ILogger logger, ICancellation canceller, IProgessCallback callback, in IConvertStatistics statistics);
}

/// <summary>
/// Converts a PowerShell script into a process file: each command that calls a palette function
/// becomes a block of that type.
/// </summary>
public class ClassConvert(in ClassBlocksPalette blocksPalette, in ClassChatGPTFunctionPalette functionPalette, in ILinker linker, in IPositionsArranger arranger) : Object, IConvertor
{
    private const string CommentType = "Comment";

    private readonly ClassBlocksPalette _BlocksPalette = blocksPalette;
    private readonly ClassChatGPTFunctionPalette _FunctionPalette = functionPalette;
    private readonly ILinker _Linker = linker;
    private readonly IPositionsArranger _Arranger = arranger;

    public bool Convert(in string psSourceCode, in string sherpaResultProcessPath, in ConvertSettings settings, in ILogger logger, ICancellation canceller, IProgessCallback callback, in IConvertStatistics statistics)
    {
        var script = Parser.ParseInput(psSourceCode, out _, out var errors);
        foreach (var error in errors)
        {
            logger.Log(MsgCategoryEm.Error, $"Line {error.Extent.StartLineNumber}: {error.Message}");
        }

        if (errors.Length > 0)
        {
            return false;
        }

        List<ClassBlock> blocks = new();
        callback.Convert.Start();
        foreach (var statement in script.EndBlock.Statements)
        {
            canceller.Check();
            // Only a pipeline of exactly one command counts as a command; assignments and other
            // statements get null and are treated as unconvertible.
            var command = statement is PipelineAst { PipelineElements: [CommandAst single] } ? single : null;
            // The statistics key is the command name, or else the AST type name, so '$a = 1' is
            // counted as AssignmentStatementAst.
            var activity = command?.GetCommandName() ?? statement.GetType().Name;
            ConvertStatusEm status;
            try
            {
                status = ConvertStatement(statement, command, settings, logger, blocks);
            }
            catch (Exception exception)
            {
                // A failing statement is logged with its source text, is counted as Exception and
                // adds no block, and the loop goes on with the next statement.
                logger.Log(MsgCategoryEm.Error, $"{statement.Extent.Text}: {exception.Message}");
                status = ConvertStatusEm.Exception;
            }

            statistics.Add(activity, status);
        }

        callback.Convert.End();

        canceller.Check();
        callback.Link.Start();
        _Linker.Link(blocks);
        callback.Link.End();

        canceller.Check();
        callback.Arrangement.Start();
        _Arranger.Arrange(blocks);
        callback.Arrangement.End();

        canceller.Check();
        callback.Save.Start();
        File.WriteAllText(sherpaResultProcessPath, JsonSerializer.Serialize(blocks, new JsonSerializerOptions() { WriteIndented = true }));
        callback.Save.End();

        logger.Log(MsgCategoryEm.Info, statistics.ToText());

        return true;
    }

    /// <summary>
    /// Adds the statement's block, if it gets one, and returns its status.
    /// </summary>
    private ConvertStatusEm ConvertStatement(StatementAst statement, CommandAst? command, ConvertSettings settings, ILogger logger, List<ClassBlock> blocks)
    {
        var blockDef = _FunctionPalette.Find(command?.GetCommandName());
        if (command is null || blockDef is null)
        {
            logger.Log(MsgCategoryEm.Warning, $"Unconvertible: {statement.Extent.Text}");
            // A comment block replaces the statement only when the setting asks for it and the
            // palette has a block whose Type is exactly Comment; otherwise the statement is
            // dropped.
            if (!settings.CommentForUnconvertible || !_BlocksPalette.Blocks.Any(b => b.Type == CommentType))
            {
                return ConvertStatusEm.Unconvert;
            }

            blocks.Add(new() { Id = blocks.Count + 1, Type = CommentType, Fields = { ["Text"] = statement.Extent.Text } });
            return ConvertStatusEm.CommentForUnconvertible;
        }

        ClassBlock block = new() { Id = blocks.Count + 1, Type = blockDef.Type };
        var status = ConvertStatusEm.Convert;
        var elements = command.CommandElements;
        // Element 0 is the command name. Named parameters pick the field with that name, ignoring
        // case; positional values take the first field not yet filled. So with fields Text and
        // Title, messagebox -text:'Hi' $x puts $x into Title.
        for (var i = 1; i < elements.Count; i++)
        {
            var argument = elements[i];
            string? field;
            CommandElementAst value;
            if (argument is CommandParameterAst parameter)
            {
                field = blockDef.Fields.FirstOrDefault(f => f.Equals(parameter.ParameterName, StringComparison.OrdinalIgnoreCase));
                // The colon form -Name:value carries its value in Argument; otherwise the next
                // element is the value, and i skips past it.
                value = parameter.Argument ?? elements[++i];
            }
            else
            {
                field = blockDef.Fields.FirstOrDefault(f => !block.Fields.ContainsKey(f));
                value = argument;
            }

            // An argument with no matching or free field is skipped and makes the status
            // HalfConvert, but the block is still added.
            if (field is null)
            {
                logger.Log(MsgCategoryEm.Warning, $"{command.GetCommandName()}: no field for {argument.Extent.Text}");
                status = ConvertStatusEm.HalfConvert;
                continue;
            }

            // String constants keep their unquoted Value ('Hi' becomes Hi) and other values keep
            // their source text. A field set twice makes Add throw, so the whole statement becomes
            // an Exception.
            block.Fields.Add(field, value is StringConstantExpressionAst text ? text.Value : value.Extent.Text);
        }

        blocks.Add(block);
        return status;
    }
}
