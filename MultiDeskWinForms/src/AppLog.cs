using System;
using System.IO;

namespace MultiDeskWinForms
{
    internal static class AppLog
    {
        /// <summary>
        /// Appends the time and the exception to MultiDesk.log in the data folder. A log that
        /// can't be written is skipped, so logging never stops the program.
        /// </summary>
        public static void Write(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.AppendAllText(Path.Combine(AppPaths.DataDirectory, "MultiDesk.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
