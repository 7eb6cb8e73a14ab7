using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace MultiDeskWinForms
{
    internal static class Program
    {
        // How long the renewal form stays open for an expired licence before the program ends.
        private const int RenewalWindowSeconds = 120;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (SplashForm splash = new SplashForm())
            {
                Application.Run(splash);
                if (splash.StartupError != null)
                {
                    AppLog.Write(splash.StartupError);
                    MessageBox.Show("Não foi possível iniciar o MultiDesk.\n\n" + splash.StartupError.Message, "MultiDesk", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Only a valid kept licence passes; an expired one opens the form in renewal mode.
            LicenseState state = LicenseManager.GetKeptLicenseState();
            if (state != LicenseState.Valid)
            {
                using (ActivationForm activation = new ActivationForm(state == LicenseState.Expired, RenewalWindowSeconds))
                {
                    if (activation.ShowDialog() != DialogResult.OK)
                        return;
                }
            }

            Process.Start(AppPaths.PayloadPath);
        }
    }
}
