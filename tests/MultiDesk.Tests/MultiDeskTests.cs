using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MultiDeskWinForms;
using Xunit;

namespace MultiDesk.Tests
{
    public class MultiDeskTests
    {
        public MultiDeskTests()
        {
            Ui.UseTempUserFolders();
        }

        private static T Field<T>(ActivationForm form, string name)
        {
            return (T)typeof(ActivationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string ActivateWith(ActivationForm form, string key, string expectedStart)
        {
            Field<TextBox>(form, "licenseTextBox").Text = key;
            Field<Button>(form, "activateButton").PerformClick();
            Label status = Field<Label>(form, "statusLabel");
            Ui.Until(() => status.Text.StartsWith(expectedStart));
            return status.Text;
        }

        private static Exception RunSplash()
        {
            using (SplashForm splash = new SplashForm())
            {
                splash.Show();
                Ui.Until(() => splash.IsDisposed);
                return splash.StartupError;
            }
        }

        [Fact]
        public void SplashExtractsThePayloadAndCloses()
        {
            // Under Mono ProgramFiles is empty: AnyDesk's removal must not read that as the
            // current folder.
            Directory.CreateDirectory("AnyDesk");
            Assert.Null(RunSplash());

            byte[] payload;
            using (Stream stream = typeof(AppPaths).Assembly.GetManifestResourceStream("MultiDeskWinForms.payload.exe"))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                payload = memory.ToArray();
            }
            Assert.Equal(payload, File.ReadAllBytes(AppPaths.PayloadPath));
            Assert.True(Directory.Exists("AnyDesk"));

            // An identical payload is left in place.
            DateTime written = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(AppPaths.PayloadPath, written);
            Assert.Null(RunSplash());
            Assert.Equal(written, File.GetLastWriteTime(AppPaths.PayloadPath));
        }

        [Fact]
        public void SplashReportsADataFolderThatCannotBeWritten()
        {
            // A file where the data folder should be makes the folder impossible to create.
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.DataDirectory));
            File.WriteAllText(AppPaths.DataDirectory, "");
            Assert.IsAssignableFrom<IOException>(RunSplash());
        }

        [Fact]
        public void ActivationCountsRefusalsThenCountsDown()
        {
            LicenseServer server = new LicenseServer(ConfigurationManager.AppSettings["LicenseServerUrl"]);
            using (ActivationForm form = new ActivationForm())
            {
                form.Show();
                // An empty key is answered at once, without a request.
                Assert.Equal("Informe a chave de licença.", ActivateWith(form, "  ", "Informe"));

                server.Start();
                try
                {
                    Assert.EndsWith("Restam 2 de 3 tentativas.", ActivateWith(form, "ABCD-1234", "Chave de licença inválida."));
                    ActivateWith(form, "ABCD-1235", "Chave de licença inválida. Restam 1");
                    ActivateWith(form, "ABCD-1236", "Chave de licença inválida. Restam 0");
                    Assert.Matches("Tente novamente em (59|60)s\\.", ActivateWith(form, "ABCD-1237", "Limite de 3 tentativas excedido."));
                    Assert.False(Field<Button>(form, "activateButton").Enabled);
                }
                finally
                {
                    server.Stop();
                }
            }
            Assert.Equal(LicenseState.Absent, LicenseManager.GetKeptLicenseState());
        }

        [Fact]
        public void ActivationWithTheServerDownShowsTheNetworkMessageAndLogsIt()
        {
            using (ActivationForm form = new ActivationForm())
            {
                form.Show();
                Assert.Equal("Não foi possível ativar. Verifique a internet.", ActivateWith(form, "ABCD-1234", "Não foi possível"));
            }
            Assert.Contains("HttpRequestException", File.ReadAllText(Path.Combine(AppPaths.DataDirectory, "MultiDesk.log")));
        }

        [Fact]
        public void AnExpiredLicenceOpensTheRenewalFormWhichClosesAtItsDeadline()
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            File.WriteAllLines(Path.Combine(AppPaths.DataDirectory, "license.dat"), new[] { "ABCD-1234", "2020-01-01T00:00:00Z" });
            string title = null;
            using (Ui.Watch(form =>
            {
                if (form is ActivationForm)
                {
                    title = form.Text;
                    form.Close();
                }
            }))
                Ui.RunMain(typeof(AppPaths).Assembly.GetType("MultiDeskWinForms.Program"));
            Assert.Equal("Renovar MultiDesk", title);

            using (ActivationForm renewal = new ActivationForm(true, 1))
            {
                renewal.Show();
                Ui.Until(() => renewal.IsDisposed);
                Assert.Equal(DialogResult.Cancel, renewal.DialogResult);
            }
        }
    }
}
