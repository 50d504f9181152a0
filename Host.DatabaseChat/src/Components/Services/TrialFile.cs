/*
 * Records a first-run timestamp by writing the current UTC time, in round-trip "O" format, to
 * trial.dat in the user's roaming application data folder.
 */
namespace Host.DatabaseChat.Components.Services;

using System;
using System.IO;
using System.Globalization;

public static class TrialFile
{
    public static void CreateTrialFile()
    {
        string basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DatabaseChat"
        );

        // Ensure directory exists
        Directory.CreateDirectory(basePath);

        string filePath = Path.Combine(basePath, "trial.dat");

        // If file doesn't exist → create it
        if (!File.Exists(filePath))
        {
            string timestamp = DateTime.UtcNow
                .ToString("O", CultureInfo.InvariantCulture);

            // The file is only written when it is absent, so later runs keep the first timestamp.
            File.WriteAllText(filePath, timestamp);
        }
    }
}
