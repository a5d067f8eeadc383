/*
 * Produces a short burst of timed activity to trace. It prints a greeting, then sleeps a random
 * delay for each letter of a fixed word while printing the letter and delay, and finally prints a
 * farewell.
 */
using System;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
  public class TraceTestCommand : CommandBase
  {
    private readonly IOutputLogger _outputLogger;

    public const string CommandName = "test";
    public const string Description = "Run some test code, used for diagnostics tracing";
    private Random _random;

    public TraceTestCommand(IOutputLogger outputLogger)
    {
      _outputLogger = outputLogger;
      _random = new Random();
    }

    /// <summary>
    /// Returns an empty list of example usages.
    /// </summary>
    public override string[] ExampleUsages => new string[0];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
      return cmd.Has(CommandName);
    }

    public override void Execute()
    {
      _outputLogger.WriteLine("Hello Elrolix!");
      var phrase = "ELROLIX";
      // There are seven letters, each with a 10 to 99 ms sleep, so the run takes about 70 to 700 ms
      // in all.
      for (var i = 0; i < phrase.Length; i++)
      {
        RandomSleep(phrase[i]);
      }

      _outputLogger.WriteLine("Goodbye Elrolix...");

      // Success is also the base-class default.
      ExitCode = ExitCode.Success;
    }

    private void RandomSleep(char c)
    {
      var time = _random.Next(10, 100);
      _outputLogger.WriteLine($"[{c}] Sleeping for {time}ms");
      // Sleep blocks the calling thread, so Execute returns only after every delay.
      Thread.Sleep(time);
    }
  }
}
