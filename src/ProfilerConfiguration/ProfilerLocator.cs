/*
 * Finds the path of the profiler DLL for a requested bitness by trying a list of search roots in
 * turn and returning the first path found. Outside Azure, each root is checked for a file under
 * Elrolix\ElrolixProfiler\latest\<bitness>. In Azure, the one root is the home directory. There,
 * under Elrolix\Profiler, the highest version-named folder that is not newer than the agent
 * version and holds the DLL wins, and an Initial folder is the fallback. The two public discovery
 * methods differ only in the bitness they pass down.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public class ProfilerLocator
    {
        private const string ProfilerName = "ElrolixProfiler.dll";
        private const string DebugProfilerName = "ElrolixProfilerd.dll";
        private const string LatestSymlinkFolderName = "latest";

        private readonly Version _agentVersion;
        private readonly bool _inAzure;
        private readonly string _profilerRootDirectoryName;
        /// <summary>
        /// Ordered base folders; each is combined with Elrolix and the root directory name, and the
        /// first root that yields a path ends the search.
        /// </summary>
        private readonly string[] _defaultProfilerSearchRoots;

        public ProfilerLocator(Version agentVersion, bool inAzure = false)
        {
            _agentVersion = agentVersion;
            _inAzure = inAzure;

            _profilerRootDirectoryName = inAzure ? "Profiler" : "ElrolixProfiler";
            if (inAzure)
            {
                _defaultProfilerSearchRoots = new[] { AzureConfigurationHelper.GetHomeDirectory() };
            }
            else
            {
                // The 64-bit and 32-bit Program Files locations are read from both environment
                // variables and special folders, so the same directory can appear more than once;
                // a repeat only costs another lookup.
                _defaultProfilerSearchRoots = new[]
                {
                    Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
                    Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                };
            }
        }

        /// <summary>
        /// Chaining runs the public constructor first with inAzure false, so the default roots are
        /// built and then replaced by the given ones, and lookups follow the latest-folder rule.
        /// </summary>
        internal ProfilerLocator(string[] profilerSearchRoots, Version agentVersion): this(agentVersion)
        {
            _defaultProfilerSearchRoots = profilerSearchRoots;
        }

        public string DiscoverLatestProfilerX64DllPath(bool debug = false)
        {
            return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, _agentVersion, true, debug);
        }

        public string DiscoverLatestProfilerX86DllPath(bool debug = false)
        {
            return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, _agentVersion, false, debug);
        }

        internal string DiscoverLatestProfilerDllPath(string[] searchRoots, Version agentVersion, bool x64, bool debug)
        {
            var bitness = x64 ? "x64" : "x86";

            // Roots are tried in array order; a null from one root moves on to the next, and null
            // overall means no root produced a path.
            foreach (var root in searchRoots)
            {
                var profilerDll = DiscoverProfiler(root, agentVersion, bitness, debug);
                if (profilerDll != null) return profilerDll;
            }

            return null;
        }

        internal string DiscoverProfiler(string root, Version agentVersion, string bitness, bool debug)
        {
            var profilerRootDirectory = new DirectoryInfo(Path.Combine(root, "Elrolix", _profilerRootDirectoryName));
            if (!profilerRootDirectory.Exists)
            {
                return null;
            }

            // Outside Azure, a missing DLL under the root's latest folder gives null, so the
            // caller tries the next root.
            if (!_inAzure)
            {
                return GetFilePathForSymlinkedVersion(profilerRootDirectory.FullName, bitness, debug);
            }

            // N.B.: We need to find "the most recent 'compatible' version we know of"
            // i.e. one we have a folder for *that is the same or earlier than the version the agent was built for*
            return GetProfilerPathInAzure(profilerRootDirectory, agentVersion, debug, bitness);
        }

        private string GetProfilerPathInAzure(DirectoryInfo profilerRootDirectory, Version agentVersion, bool debug, string bitness)
        {
            // When no version folder qualifies, the Initial path is returned without checking that
            // it exists, so in Azure an existing root directory never yields null.
            var profilerPath = Path.Combine(profilerRootDirectory.FullName, "Initial");
            // new Version() is 0.0, so any parsed folder version above 0.0 can replace it.
            var mostRecentCompatibleProfilerVersion = new Version();

            var versionDirs = profilerRootDirectory.EnumerateDirectories();
            foreach (var versionDirectory in versionDirs)
            {
                // Example with agent 2.3 and folders 1.0, 2.1, 2.5 and tmp: tmp fails to parse and
                // 2.5 is newer than the agent. 2.1 wins over 1.0 in any enumeration order, because
                // only a higher version whose DLL exists replaces the current pick.
                if (Version.TryParse(versionDirectory.Name, out var version)
                    && version > mostRecentCompatibleProfilerVersion
                    && version <= agentVersion)
                {
                    // given we got a parseable version folder and said version is compatible with our agent, try load the file
                    var potentialProfilerDll = BuildProfilerDllFileInfo(versionDirectory.FullName, bitness, debug);
                    if (potentialProfilerDll.Exists)
                    {
                        mostRecentCompatibleProfilerVersion = version;
                        profilerPath = potentialProfilerDll.FullName;
                    }
                }
            }

            return profilerPath;
        }

        /// <summary>
        /// Builds directory\bitness\name, for example latest\x64\ElrolixProfilerd.dll when debug is
        /// set; the returned FileInfo may point to a file that does not exist.
        /// </summary>
        private FileInfo BuildProfilerDllFileInfo(string directoryPath, string bitness, bool debug)
        {
            var dllName = debug ? DebugProfilerName : ProfilerName;
            return new FileInfo(Path.Combine(directoryPath, bitness, dllName));
        }

        private string GetFilePathForSymlinkedVersion(string profilerRootDirectoryPath, string bitness, bool debug)
        {
            var directoryPath = Path.Combine(profilerRootDirectoryPath, LatestSymlinkFolderName);
            var profilerDllFileInfo = BuildProfilerDllFileInfo(directoryPath, bitness, debug);
            return profilerDllFileInfo.Exists ? profilerDllFileInfo.FullName : null;
        }
    }
}
