using System;
using System.Diagnostics;
using System.IO;

namespace MultiDeskWinForms
{
    internal static class AnyDeskRemoval
    {
        /// <summary>
        /// Ends AnyDesk's running processes and deletes its install folders. Nothing to remove is
        /// no error; other errors are left to the caller.
        /// </summary>
        public static void Uninstall()
        {
            foreach (Process process in Process.GetProcessesByName("AnyDesk"))
            {
                using (process)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }

            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                // An empty special folder (as under Mono) is skipped, so it never becomes a path
                // relative to the current folder.
                string baseDirectory = Environment.GetFolderPath(folder);
                if (baseDirectory.Length == 0)
                    continue;
                string installDirectory = Path.Combine(baseDirectory, "AnyDesk");
                if (Directory.Exists(installDirectory))
                    Directory.Delete(installDirectory, true);
            }
        }
    }
}
