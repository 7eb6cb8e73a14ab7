using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MultiDesk.Tests
{
    public class UninstallerTests : IDisposable
    {
        private const string InstallKey = @"SOFTWARE\MultiDesk";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MultiDesk";
        private readonly string installPath;
        private readonly string shortcut;
        private readonly string userData;
        private readonly string commonData;

        public UninstallerTests()
        {
            string home = Ui.UseTempUserFolders();
            installPath = Path.Combine(home, "install");
            shortcut = Path.Combine(home, "Desktop", "MultiDesk.lnk");
            userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultiDesk");
            commonData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MultiDesk");
            foreach (string folder in new[] { installPath, userData, commonData })
                Directory.CreateDirectory(folder);
            File.WriteAllText(shortcut, "");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallKey))
                key.SetValue("InstallPath", installPath);
            Registry.LocalMachine.CreateSubKey(UninstallKey).Close();

            // The stand-in for Windows' command shell that removes the install folder.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            if (Directory.Exists(commonData))
                Directory.Delete(commonData, true);
        }

        private void Uninstall(params string[] answers)
        {
            Queue<string> queue = new Queue<string>(answers);
            using (Ui.Watch(form => Ui.Click(form, queue.Dequeue())))
                Ui.RunMain(Type.GetType("Program, MultiDeskUninstall"));
            Assert.Empty(queue);
        }

        private static bool KeyExists(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                return key != null;
        }

        [Fact]
        public void YesThenNoRemovesEverythingAndTheInstallFolderAfterTheWait()
        {
            Uninstall("Yes", "No", "OK");

            Assert.False(File.Exists(shortcut));
            Assert.False(KeyExists(InstallKey));
            Assert.False(KeyExists(UninstallKey));
            Assert.False(Directory.Exists(userData));
            Assert.False(Directory.Exists(commonData));
            Assert.True(Directory.Exists(installPath));
            Ui.Until(() => !Directory.Exists(installPath));
        }

        [Fact]
        public void YesThenYesKeepsTheDataFolders()
        {
            Uninstall("Yes", "Yes", "OK");

            Assert.False(File.Exists(shortcut));
            Assert.False(KeyExists(InstallKey));
            Assert.True(Directory.Exists(userData));
            Assert.True(Directory.Exists(commonData));
        }

        [Fact]
        public void NoChangesNothing()
        {
            Uninstall("No");

            Assert.True(File.Exists(shortcut));
            Assert.True(KeyExists(InstallKey));
            Assert.True(KeyExists(UninstallKey));
            Assert.True(Directory.Exists(userData));
            Assert.True(Directory.Exists(commonData));
            Assert.True(Directory.Exists(installPath));
        }
    }
}
