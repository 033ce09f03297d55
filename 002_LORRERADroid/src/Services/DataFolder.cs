using System;
using System.IO;

namespace LORRERA.Droid.Services
{
    /// <summary>The app's data folder, as the stand-ins in stubs/ place it: LORRERA_DATA, else ~/.lorrera.</summary>
    static class DataFolder
    {
        public static string Sub(string name)
        {
            var data = Environment.GetEnvironmentVariable("LORRERA_DATA");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lorrera");
            var folder = Path.Combine(data, name);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
