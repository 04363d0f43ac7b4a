namespace SherpaCore;

public enum MsgCategoryEm
{
    Info,
    Warning,
    Error,
}

public record Msg(MsgCategoryEm Category, string Message);

/// <summary>
/// Collects the messages of a conversion.
/// </summary>
public interface ILogger
{
    void Log(in MsgCategoryEm category, in string message);

    IReadOnlyList<Msg> GetMsgs();
}

/// <summary>
/// Keeps each message and writes it to the writer as it is logged.
/// </summary>
public class ClassConsoleLogger(TextWriter writer) : Object, ILogger
{
    private readonly TextWriter _Writer = writer;
    private readonly List<Msg> _Msgs = new();

    public void Log(in MsgCategoryEm category, in string message)
    {
        _Msgs.Add(new(category, message));
        _Writer.WriteLine($"{category}: {message}");
    }

    public IReadOnlyList<Msg> GetMsgs() => _Msgs;
}
