using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiDesk.Tests
{
    internal static class Ui
    {
        /// <summary>
        /// Points ApplicationData, the desktop and the current folder at fresh temp folders.
        /// </summary>
        public static string UseTempUserFolders()
        {
            string home = Path.Combine(Path.GetTempPath(), "multidesk-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(home, "Desktop"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            Environment.CurrentDirectory = home;
            return home;
        }

        /// <summary>Pumps messages until the condition holds, failing after 15 s.</summary>
        public static void Until(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Hands each form that opens, modal ones included, to handle once, from a timer that
        /// ticks inside whatever message loop runs.
        /// </summary>
        public static System.Windows.Forms.Timer Watch(Action<Form> handle)
        {
            HashSet<Form> seen = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(seen.Add);
                if (form != null)
                    handle(form);
            };
            timer.Start();
            return timer;
        }

        public static void Click(Form form, string text)
        {
            form.Controls.OfType<Button>().First(button => button.Text == text).PerformClick();
        }

        public static void RunMain(Type program)
        {
            program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }
    }
}
