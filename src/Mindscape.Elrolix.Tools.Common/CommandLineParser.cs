namespace Mindscape.Elrolix.Tools.Common
{
  /// <summary>
  /// The parser for rgc.exe's arguments.
  /// </summary>
  public class CommandLineParser : CommandLineParserBase
  {
    public CommandLineParser(string[] args)
      : base(args)
    {
    }
  }
}
