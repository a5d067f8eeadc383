using System.Collections.Generic;

namespace Mindscape.Elrolix.Tools.Common
{
  /// <summary>
  /// Splits command-line arguments into named parameters. "-name" starts a parameter, and the next
  /// argument that does not start with "-" is its value; for example "-agenttail -raw true".
  /// </summary>
  public abstract class CommandLineParserBase
  {
    private readonly Dictionary<string, CommandLineParameter> _parameters = new Dictionary<string, CommandLineParameter>();

    protected CommandLineParserBase(string[] args)
    {
      CommandLineParameter current = null;
      foreach (var arg in args)
      {
        if (arg.StartsWith("-"))
        {
          current = new CommandLineParameter(arg.Substring(1));
          _parameters[current.Name] = current;
        }
        else if (current != null && current.Value == null)
        {
          current.Value = arg;
        }
      }
    }

    public bool Has(string name)
    {
      return _parameters.ContainsKey(name);
    }

    /// <summary>
    /// Never null: a name that was not given yields a parameter whose Value is null, so commands can
    /// read their value before anyone knows which command runs.
    /// </summary>
    public CommandLineParameter this[string name]
    {
      get
      {
        CommandLineParameter parameter;
        return _parameters.TryGetValue(name, out parameter) ? parameter : new CommandLineParameter(name);
      }
    }
  }

  public class CommandLineParameter
  {
    public CommandLineParameter(string name)
    {
      Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Null when the parameter was given without a value.
    /// </summary>
    public string Value { get; internal set; }
  }
}
