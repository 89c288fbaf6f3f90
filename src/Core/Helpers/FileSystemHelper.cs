namespace Engage.Core.Helpers
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// The local application data folder of the current user.
        /// </summary>
        public static string GetLocalFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static void EnsureDirectoryExists(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
