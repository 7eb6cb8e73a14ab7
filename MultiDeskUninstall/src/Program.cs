/*
 * Uninstalls the application in a fixed order: it confirms with the user, asks whether to keep
 * local data, then deletes shortcuts, registry keys and optionally both data folders. Any
 * exception in that phase shows an error and stops before the install folder is touched. On
 * success, a hidden, delayed cmd process deletes the install folder, which this running program
 * may live in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    private const string ProductName = "MultiDesk";
    private const string InstallRegistryPath = @"SOFTWARE\MultiDesk";
    private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MultiDesk";

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var installPath = GetInstallPath();
        // When the registry gives no usable path, the program's own folder is used, with any
        // trailing separator trimmed so the path never ends in a backslash right before the
        // closing quote in the later cmd command.
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            installPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        var confirmUninstall = MessageBox.Show(
            "Deseja remover o MultiDesk deste computador?",
            "Desinstalar MultiDesk",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question
        );

        if (confirmUninstall != DialogResult.Yes)
            return;

        // Answering No deletes both the machine-wide and per-user data folders.
        var keepData = MessageBox.Show(
            "Deseja manter os dados locais e configurações?",
            "Configurações",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question
        ) == DialogResult.Yes;

        // Shortcut and folder deletions swallow their own errors, so failures reaching the catch
        // come mainly from the registry deletions.
        try
        {
            RemoveShortcuts();
            RemoveRegistry();

            if (!keepData)
            {
                DeleteDirectorySafe(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName));
                DeleteDirectorySafe(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível concluir a desinstalação.\n\n" + ex.Message, "Desinstalar MultiDesk", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        MessageBox.Show("MultiDesk foi removido com sucesso.", "Desinstalar MultiDesk", MessageBoxButtons.OK, MessageBoxIcon.Information);

        RemoveInstallDirectoryDeferred(installPath);
    }

    private static string GetInstallPath()
    {
        // A missing key yields an empty string, and Convert.ToString turns a missing value into an
        // empty string as well.
        using (var key = Registry.LocalMachine.OpenSubKey(InstallRegistryPath))
            return key == null ? string.Empty : Convert.ToString(key.GetValue("InstallPath"));
    }

    private static void RemoveShortcuts()
    {
        var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The desktop shortcut is looked up on the current user's desktop, but the Start menu
        // folder is the all-users one.
        var startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", ProductName);

        DeleteFileSafe(Path.Combine(desktopDir, "MultiDesk.lnk"));
        DeleteDirectorySafe(startMenuDir);
    }

    private static void RemoveRegistry()
    {
        // Passing false makes an already missing key a no-op instead of an exception.
        Registry.LocalMachine.DeleteSubKeyTree(InstallRegistryPath, false);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallRegistryPath, false);
    }

    private static void DeleteFileSafe(string path)
    {
        // Best effort: any failure is silently ignored.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private static void DeleteDirectorySafe(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
        }
    }

    private static void RemoveInstallDirectoryDeferred(string installPath)
    {
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            return;

        // Quotes, percent signs and line breaks could end the quoted argument, expand variables or
        // split the command, so such paths are skipped.
        if (installPath.IndexOfAny(new[] { '"', '%', '\r', '\n' }) >= 0)
            return;

        // The four-second timeout lets this process exit first, and the & runs rmdir after it
        // whatever the result.
        var args = "/c timeout /t 4 /nobreak > nul & rmdir /s /q \"" + installPath + "\"";
        var info = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = args,
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // The process is started and not waited on.
        Process.Start(info);
    }
}
