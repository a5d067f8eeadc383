/*
 * Reads and writes named text files in a single root folder, which is created on demand by both
 * loads and saves.
 */
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class SettingsFileStore : ISettingsFileStore
    {
        private readonly string _rootLocation;

        public SettingsFileStore(string rootLocation)
        {
            _rootLocation = rootLocation;
        }

        public string LoadFile(string fileName)
        {
            DirectoryInfo dir = GetStoreFolder();

            // GetFiles treats the name as a search pattern; only a single match is read, and no
            // match returns null.
            FileInfo[] files = dir.GetFiles(fileName);
            if(files.Length == 1)
            {
                using(FileStream fs = files[0].OpenRead())
                {
                    using(var sr = new StreamReader(fs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }

            return null;
        }

        public void SaveFile(string fileName, string fileContent)
        {
            DirectoryInfo dir = GetStoreFolder();

            FileInfo[] files = dir.GetFiles(fileName);
            FileInfo file = null;

            // One match is overwritten and no match creates the file; with more than one match,
            // nothing is written and no error is raised.
            if(files.Length == 1)
            {
                file = files[0];
            }
            else if(files.Length == 0)
            {
                file = new FileInfo(
                    Path.Combine(dir.FullName,
                    fileName));
            }

            if(file != null)
            {
                // WriteAllText replaces the whole file content.
                File.WriteAllText(file.FullName, fileContent);
            }
        }

        private DirectoryInfo GetStoreFolder()
        {
            var dir = new DirectoryInfo(_rootLocation);
            // Even a load creates the root folder when it is missing.
            if (!dir.Exists)
            {
                dir.Create();
            }

            return dir;
        }
    }
}
