/*
 * Reads a script from standard input, converts it with the conversion engine, and then prints what
 * the logger collected. Main takes the output path and the toolbox path from the arguments, plus
 * an optional output encoding. It runs Convert on a background task, and Convert wires the
 * palettes, linker, arranger and statistics into ClassConvert. The finally block always prints the
 * logger's messages, even after an early return or an exception: first as indented JSON, then as
 * one sorted text line per message.
 */
using System.Diagnostics;
using System.Text.Json;

using PowerShellCnv.Business;
using PowerShellCnv.Business.Models;
using PowerShellCnv.Business.Sherpa;

using SherpaCore;

namespace ScriptUtil;

internal class Program
{
    public const string ReleaseDate = "2026.10.14";

    static async Task Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine(Using());
            return;
        }

        var sherpaResultProcessPath = args[0];
        var mainToolboxPath = args[1];

        var encoding = System.Text.Encoding.UTF8;
        if (args.Length > 2)
        {
            // An unknown encoding name throws here, before the try block, so the run ends without
            // the message report.
            encoding = System.Text.Encoding.GetEncoding(args[2]);
        }

        // AutoFlush pushes each logger write to standard output at once instead of holding it in
        // the writer's buffer.
        using var streamWriter = new StreamWriter(Console.OpenStandardOutput(), encoding) { AutoFlush = true };
        ILogger logger = new ClassConsoleLogger(streamWriter);

        try
        {
            // ReadToEnd blocks until standard input is closed, so the caller must pipe or close
            // the input.
            var psSourceCode = GetPsSourceCode();

            if (string.IsNullOrWhiteSpace(psSourceCode))
            {
                // Whitespace-only input skips conversion, but the finally block still prints the
                // report.
                return;
            }

            // Awaiting the task rethrows any exception from Convert, so the catch below also
            // handles conversion failures.
            await Task.Factory.StartNew(() => Convert(psSourceCode, sherpaResultProcessPath, mainToolboxPath, logger));
        }
        catch (Exception exception)
        {
            var exceptionMessage = $"-2025-10-14 Message: {exception.Message}{Environment.NewLine}Stack trace: {exception.StackTrace}";

            // The failure goes straight to the console and not to the logger, so it is missing
            // from the JSON and the sorted lines.
            Console.WriteLine(exceptionMessage);

            return;
        }
        finally
        {
            // Example for the ordering below: categories with values 1, 4 and 2 come out as 2, 1,
            // 4, because 4 has bit 4 set and goes last.
            var msgs = logger.GetMsgs();
            // Orders messages by category value, highest first, except that any category with bit
            // 4 set sorts after one without it. When both or neither have bit 4 set, their relative
            // order follows plain descending value.
            var sortedMsgs = msgs.OrderBy(m => m.Category, Comparer<MsgCategoryEm>.Create((c1, c2) => ((int)c1 & 4) != ((int)c2 & 4) ? ((int)c1 & 4) - ((int)c2 & 4) : (int)c2 - (int)c1));

            var jsonOptions = new JsonSerializerOptions()
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
                WriteIndented = true,
            };

            // The JSON keeps the logger's order, not the sorted order. Allowing all Unicode ranges
            // keeps non-ASCII message text readable instead of escaped.
            Console.WriteLine(JsonSerializer.Serialize(msgs, jsonOptions));

            foreach (var item in sortedMsgs)
            {
                // Format "G" prints the enum name, and the padding to 10 characters lines up the
                // message column.
                Console.WriteLine(string.Concat("Category: ", item.Category.ToString("G").PadRight(10), ", Message: ", item.Message));
            }

            Console.WriteLine();
        }
    }

    private static string GetPsSourceCode()
    {
        using var streamReader = new StreamReader(Console.OpenStandardInput());

        return streamReader.ReadToEnd();
    }

    /// <summary>
    /// Builds a fresh engine for each run from the toolbox's directory. The return value of
    /// convert.Convert is discarded, so results reach the user only through the logger and the
    /// output path.
    /// </summary>
    private static void Convert(in string psSourceCode, in string sherpaResultProcessPath, in string mainToolboxPath, in ILogger logger)
    {
        ClassBlocksPalette classBlocksPalette = new(Path.GetDirectoryName(mainToolboxPath)!, true);
        ClassChatGPTFunctionPalette classChatGPTFunctionPalette = new(classBlocksPalette);
        ILinker linker = new ClassLinker();
        IPositionsArranger arranger = new ClassPositionsArranger();
        IConvertor convert = new ClassConvert(classBlocksPalette, classChatGPTFunctionPalette, linker, arranger);
        ConvertSettings convertSettings = new(true);

        // All progress hooks are empty actions, since this tool shows no progress.
        StartEndCallback convertCallback = new(Start: () => { }, End: () => { });
        StartEndCallback linkCallback = new(Start: () => { }, End: () => { });
        StartEndCallback arrangementCallback = new(Start: () => { }, End: () => { });
        StartEndCallback saveCallback = new(Start: () => { }, End: () => { });
        ProgessCallback callback = new(convertCallback, linkCallback, arrangementCallback, saveCallback);

        // If the engine calls the canceller, it throws OperationCanceledException, which reaches
        // the catch in Main.
        var canceller = Helpers.ICancellation.Create(() => throw new OperationCanceledException());
        IConvertStatistics statistics = new ClassConvertStatistics();

        _ = convert.Convert(in psSourceCode, in sherpaResultProcessPath, in convertSettings, in logger, canceller, callback, in statistics);
    }

    private record ProgessCallback(IStartEndCallback Convert, IStartEndCallback Link, IStartEndCallback Arrangement, IStartEndCallback Save) : IProgessCallback;

    private record StartEndCallback(Action Start, Action End) : IStartEndCallback;

    /// <summary>
    /// Counts activities by name. Each Add bumps the total dictionary and the dictionary for the
    /// given status. For example, Add("X", Convert) twice gives Total X 2 and Converted X 2.
    /// </summary>
    private class ClassConvertStatistics : Object, IConvertStatistics
    {
        private readonly Dictionary<string, int> _TotalActivitiesDic = new();
        private readonly Dictionary<string, int> _ConvertedActivitiesDic = new();
        private readonly Dictionary<string, int> _UnconvertedActivitiesDic = new();
        private readonly Dictionary<string, int> _UnconvertedNavigatesDic = new();
        private readonly Dictionary<string, int> _HalfConvertedActivitiesDic = new();
        private readonly Dictionary<string, int> _CommentedActivitiesDic = new();
        private readonly Dictionary<string, int> _ExceptionActivitiesDic = new();

        private static void AddToDic(in IDictionary<string, int> dic, in string key)
        {
            if (dic.ContainsKey(key))
            {
                ++dic[key];
            }
            else
            {
                dic.Add(key, 1);
            }
        }

        public void Add(in string activity, in ConvertStatusEm status)
        {
            // The total is incremented before the status is resolved, so an unknown status still
            // counts in Total before GetTargetDic throws.
            AddToDic(_TotalActivitiesDic, activity);
            AddToDic(GetTargetDic(status), activity);
        }

        public IReadOnlyDictionary<string, int> TotalActivitiesDic => _TotalActivitiesDic;
        public IReadOnlyDictionary<string, int> ConvertedActivitiesDic => _ConvertedActivitiesDic;
        public IReadOnlyDictionary<string, int> UnconvertedActivitiesDic => _UnconvertedActivitiesDic;
        public IReadOnlyDictionary<string, int> UnconvertedNavigatesDic => _UnconvertedNavigatesDic;
        public IReadOnlyDictionary<string, int> HalfConvertedActivitiesDic => _HalfConvertedActivitiesDic;
        public IReadOnlyDictionary<string, int> CommentedActivitiesDic => _CommentedActivitiesDic;
        public IReadOnlyDictionary<string, int> ExceptionActivitiesDic => _ExceptionActivitiesDic;

        private IDictionary<string, int> GetTargetDic(in ConvertStatusEm status) => status switch
        {
            ConvertStatusEm.Convert => _ConvertedActivitiesDic,
            ConvertStatusEm.Unconvert => _UnconvertedActivitiesDic,
            ConvertStatusEm.HalfConvert => _HalfConvertedActivitiesDic,
            ConvertStatusEm.CommentForUnconvertible => _CommentedActivitiesDic,
            ConvertStatusEm.Exception => _ExceptionActivitiesDic,
            _ => throw new Exception($"Unknown statistics status: {status}"),
        };

        /// <summary>
        /// Writes one line per non-empty counter, such as "Converted: X 2, Y 1". TrimEnd drops the
        /// final newline, and with no data the result is an empty string.
        /// </summary>
        public string ToText()
        {
            var sb = new System.Text.StringBuilder();
            var counters = new[] { ("Total", TotalActivitiesDic), ("Converted", ConvertedActivitiesDic), ("Unconverted", UnconvertedActivitiesDic), ("Unconverted navigates", UnconvertedNavigatesDic), ("Half converted", HalfConvertedActivitiesDic), ("Commented", CommentedActivitiesDic), ("Exceptions", ExceptionActivitiesDic) };
            foreach (var (name, dic) in counters.Where(c => c.Item2.Count > 0))
            {
                sb.AppendLine($"{name}: {string.Join(", ", dic.Select(p => $"{p.Key} {p.Value}"))}");
            }

            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// Builds the usage text from the running process's name.
    /// </summary>
    internal static string Using() => $"Using: {Process.GetCurrentProcess().ProcessName}.exe sherpaResultProcessPath mainToolboxPath [encoding]";
}
