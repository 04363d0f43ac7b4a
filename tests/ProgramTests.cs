/*
 * Runs the built tool as a separate process with a script on standard input, then checks its
 * printed messages and the block file it writes. Each test gets a fresh output path, and Blocks
 * renders that file compactly for one regular expression.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

using Xunit;

namespace ScriptUtil.Tests;

/// <summary>Runs the built tool as a user does.</summary>
public class ProgramTests
{
    /// <summary>
    /// Four levels up from the build folder; tests pass this file as the toolbox argument and reach
    /// example.ps1 two levels above it.
    /// </summary>
    private static readonly string Toolbox = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/toolbox/main.json"));
    private readonly string _Output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    private static (string Stdout, int ExitCode) Run(string script, params string[] args)
    {
        ProcessStartInfo startInfo = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "ScriptUtil.dll"), .. args]) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(startInfo)!;
        process.StandardInput.Write(script);
        // Closing stdin ends the script input; stdout is read fully before WaitForExit so the
        // child does not block on a full pipe.
        process.StandardInput.Close();
        using MemoryStream stdout = new();
        process.StandardOutput.BaseStream.CopyTo(stdout);
        process.WaitForExit();
        // Latin1 keeps each byte: the logged messages and the listing may differ in encoding.
        return (Encoding.Latin1.GetString(stdout.ToArray()), process.ExitCode);
    }

    private string Blocks() => string.Join(" ", JsonDocument.Parse(File.ReadAllText(_Output)).RootElement.EnumerateArray()
        .Select(b => $"{b.GetProperty("Type")}{JsonSerializer.Serialize(b.GetProperty("Fields"))}>{b.GetProperty("Next")}@{b.GetProperty("X")},{b.GetProperty("Y")}"));

    [Fact]
    public void FewerThanTwoArgumentsPrintUsage()
    {
        Assert.StartsWith("Using: ", Run("", _Output).Stdout);
    }

    [Fact]
    public void ConvertsExampleIntoLinkedPlacedBlocks()
    {
        var stdout = Run(File.ReadAllText(Path.Combine(Toolbox, "../../example.ps1")), _Output, Toolbox).Stdout;

        Assert.Matches(@"^MessageBox.*>2@40,40 Wait.*>3@40,120 OpenUrl.*>4@40,200 MessageBox.*>5@40,280 Comment.*>@40,360$", Blocks());
        Assert.Contains("Category: Warning   , Message: Unconvertible: Get-Date", stdout);
    }

    [Fact]
    public void BlankInputPrintsOnlyEmptyList()
    {
        Assert.Matches(@"^.{0,3}\[\]\s*$", Run(" \n", _Output, Toolbox).Stdout);
        Assert.False(File.Exists(_Output));
    }

    [Fact]
    public void EncodingArgumentEncodesMessagesAndUnknownNameThrowsFirst()
    {
        var stdout = Run("Get-Date", _Output, Toolbox, "utf-16").Stdout;
        // Encoding.Unicode is UTF-16LE, so the expected bytes are viewed through Latin1 just like
        // stdout.
        Assert.Contains(Encoding.Latin1.GetString(Encoding.Unicode.GetBytes("Warning: Unconvertible: Get-Date")), stdout);

        // An unknown encoding name gives empty stdout and exit code 134, so it fails before
        // anything is logged.
        Assert.Equal(("", 134), Run("Get-Date", _Output, Toolbox, "no-such-encoding"));
    }

    [Fact]
    public void MissingToolboxFolderPrintsExceptionThenMessages()
    {
        Assert.Matches(@"-2025-10-14 Message: .*\nStack trace: (.|\n)*\[\]\s*$", Run("Get-Date", _Output, "/no/such/main.json").Stdout);
    }

    [Fact]
    public void ParseErrorsAreLoggedWithLineAndNothingIsWritten()
    {
        Assert.Contains("Category: Error     , Message: Line 2: ", Run("Wait 1\nWait (", _Output, Toolbox).Stdout);
        Assert.False(File.Exists(_Output));
    }

    [Fact]
    public void StatisticsCountEachCommandPerStatus()
    {
        var stdout = Run("Wait 1\nWait 2\n$a = 1", _Output, Toolbox).Stdout;

        // Both Wait commands are counted under their name, while the assignment is keyed by its
        // AST type and counted as Commented.
        Assert.Contains("Info: Total: Wait 2, AssignmentStatementAst 1\nConverted: Wait 2\nCommented: AssignmentStatementAst 1\n", stdout);
    }

    [Fact]
    public void ArgumentsFillFieldsByNameThenInOrder()
    {
        var stdout = Run("messagebox -text:'Hi' $x\nWait 1 2\nWait -Seconds 1 -Seconds 2", _Output, Toolbox).Stdout;

        // The third Wait repeats -Seconds and throws, adding no block, so the second Wait is last
        // with no Next; 'Wait 1 2' keeps 1 and warns about 2.
        Assert.Matches("^MessageBox{\"Text\":\"Hi\",\"Title\":\"\\$x\"}>2.* Wait{\"Seconds\":\"1\"}>@[^ ]*$", Blocks());
        Assert.Contains("Warning: Wait: no field for 2", stdout);
        Assert.Contains("Error: Wait -Seconds 1 -Seconds 2: ", stdout);
    }
}
