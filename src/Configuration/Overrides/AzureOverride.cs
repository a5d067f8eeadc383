/*
 * Builds the default settings used in Azure. These are the log, settings, blacklist and
 * command-stream paths under the Azure home directory, error logging turned on, file transmission,
 * and thread and trace-builder limits chosen by the instance's ACU figure. All values are strings,
 * matching the NameValueCollection they are merged into.
 */
using System.Collections.Specialized;
using System.IO;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Configuration.Overrides
{
  public class AzureOverride
  {
    public static NameValueCollection GetSettings()
    {
      var newSettings = new NameValueCollection();

      var homeDirectory = AzureConfigurationHelper.GetHomeDirectory();
      newSettings["LogDirectoryPath"] = Path.Combine(homeDirectory, "LogFiles", "Elrolix", "AgentLogs");
      newSettings["SettingsDirectoryPath"] = Path.Combine(homeDirectory, "Elrolix", "AgentSettings");
      newSettings["BlacklistDirectoryPath"] = Path.Combine(homeDirectory, "Elrolix", "Blacklist");
      newSettings["ProfilerCommandStreamFilePath"] = Path.Combine(homeDirectory, "Elrolix", "CommandStream");
      newSettings["LogErrorsToElrolix"] = "true";
      // Stored as the enum name, "File".
      newSettings["NetworkTransmissionMode"] = NetworkTransmissionMode.File.ToString();

      var acu = AzureConfigurationHelper.DetermineInstanceACU();
      // Tiers: an ACU up to 100 gives 1 post-processing and 1 thread-processing thread with 6
      // builders; up to 210 gives 1 and 1 with 20; up to 420 gives 2 and 2 with 50. Above 420
      // these three keys are left unset, so values from earlier sources remain.
      if (acu <= 100)
      {
        //Small tier instance - take a configuration which will have a low performance impact

        //Thread loadings
        newSettings["PostProcessingThreads"] = "1";
        newSettings["ThreadProcessingThreads"] = "1";

        //Memory loadings
        newSettings["MaximumActiveTraceBuilders"] = "6";
      }
      else if (acu <= 210)
      {
        //Medium 1 tier instance

        //Thread loadings
        newSettings["PostProcessingThreads"] = "1";
        newSettings["ThreadProcessingThreads"] = "1";

        //Memory loadings
        newSettings["MaximumActiveTraceBuilders"] = "20";
      }
      else if (acu <= 420)
      {
        //Medium 2 tier instance

        //Thread loadings
        newSettings["PostProcessingThreads"] = "2";
        newSettings["ThreadProcessingThreads"] = "2";

        //Memory loadings
        newSettings["MaximumActiveTraceBuilders"] = "50";
      }

      return newSettings;
    }
  }
}
