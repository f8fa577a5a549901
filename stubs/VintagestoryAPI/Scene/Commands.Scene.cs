/* Stand-in for the game's API: chat command arguments and their parsers. A command line is split
 * into words; each parser takes its argument off the front, or its default when the line is done. */
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

/// <summary>The words of a command line not yet taken by a parser.</summary>
public partial class CmdArgs
{
    readonly List<string> words;
    public CmdArgs(string line) => words = [.. line.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
    public int Length => words.Count;
    public string PopWord(string defaultValue = null)
    {
        if (words.Count == 0) return defaultValue;
        string word = words[0];
        words.RemoveAt(0);
        return word;
    }
    public string PopAll() { string rest = string.Join(' ', words); words.Clear(); return rest; }
}

/// <summary>The parsers a command's arguments are declared with.</summary>
public partial class CommandArgumentParsers
{
    public ICommandArgumentParser OptionalWord(string argName) => new Parser(argName, args => (true, args.PopWord()));
    public ICommandArgumentParser OptionalAll(string argName) => new Parser(argName, args => (true, args.Length == 0 ? null : args.PopAll()));
    public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new Parser(argName, args =>
        args.PopWord() is not { } word ? (true, defaultValue) : int.TryParse(word, out int value) ? (true, value) : (false, null));

    sealed class Parser(string argName, Func<CmdArgs, (bool Ok, object Value)> parse) : ICommandArgumentParser
    {
        object value;
        public string ArgName => argName;
        public bool TryParse(CmdArgs args) { (bool ok, value) = parse(args); return ok; }
        public object GetValue() => value;
    }
}

/// <summary>Who runs a command and from where.</summary>
public partial class Caller
{
    public IPlayer Player;
    public string[] CallerPrivileges;
    public Vec3d Pos;
}

/// <summary>A command's call: its caller and its parsed arguments.</summary>
public partial class TextCommandCallingArgs
{
    public Caller Caller;
    public ICommandArgumentParser[] Parsers = [];
    public CmdArgs RawArgs;
    public object this[int index] => Parsers[index].GetValue();
}

/// <summary>How a command went, and what it says.</summary>
public partial class TextCommandResult
{
    public EnumCommandStatus Status;
    public string StatusMessage;
    public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
    public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
}

public enum EnumCommandStatus { Success, Error, UnknownCommand }

/// <summary>One block a bulk accessor changed.</summary>
public partial class BlockUpdate
{
    public BlockPos Pos;
    public int NewBlockId;
}
