namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// Reads and writes whole settings files by name. LoadFile returns null when there is no file.
    /// </summary>
    public interface ISettingsFileStore
    {
        string LoadFile(string fileName);

        void SaveFile(string fileName, string fileContent);
    }
}
