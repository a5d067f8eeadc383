/*
 * Base for command-line commands. ExitCode starts at Success; subclasses supply example usages, a
 * check of whether a parsed command line is theirs, and the Execute step. They may override
 * Complete, which does nothing here.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Cli
{
  public abstract class CommandBase : ICommand
  {
    protected CommandBase()
    {
      ExitCode = ExitCode.Success;
    }

    public ExitCode ExitCode { get; set; }

    public const string ProcessExe = "rgc.exe";
    public const string ProcessTypeParameter = "type";
    public const string ApiKeyParameter = "apikey";
    public const string NoRecycleParameter = "norecycle";
    public const string DebugParameter = "debug";
    public const string ProfilerStartupPeriodParameter = "startup";
    public const string LocalModeParameter = "local";

    public abstract string[] ExampleUsages { get; }
    public abstract bool HandlesCommand(CommandLineParser cmd);
    public abstract void Execute();
    public virtual void Complete()
    {
    }

    /// <summary>
    /// Parses case-insensitively and returns null for an unknown name. A numeric string such as "7"
    /// also parses, whether or not that value is defined.
    /// </summary>
    protected ProcessType? ConvertToProcessType(string processTypeInput)
    {
      ProcessType type;
      if (ProcessType.TryParse(processTypeInput, true, out type))
      {
        return type;
      }

      return null;
    }
  }
}
