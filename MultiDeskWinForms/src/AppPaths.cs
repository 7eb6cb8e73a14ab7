using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MultiDeskWinForms
{
    internal static class AppPaths
    {
        private const int BlockSize = 4096;

        /// <summary>
        /// ApplicationData\MultiDesk, the folder the uninstaller removes when data are not kept.
        /// </summary>
        public static string DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultiDesk"); }
        }

        public static string PayloadPath
        {
            get { return Path.Combine(DataDirectory, "MultiDeskPayload.exe"); }
        }

        public static string ResolveIcon()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MultiDesk.ico");
        }

        /// <summary>
        /// Writes the payload embedded in MultiDesk.exe to the data folder in 4 KB blocks,
        /// reporting 0–100 as it goes. An identical payload already there is left in place.
        /// </summary>
        public static void EnsurePayloadExtracted(Action<int> progress)
        {
            byte[] payload;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultiDeskWinForms.payload.exe"))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                payload = memory.ToArray();
            }

            Directory.CreateDirectory(DataDirectory);
            if (File.Exists(PayloadPath) && File.ReadAllBytes(PayloadPath).SequenceEqual(payload))
            {
                progress(100);
                return;
            }

            progress(0);
            using (FileStream file = File.Create(PayloadPath))
            {
                for (int offset = 0; offset < payload.Length; offset += BlockSize)
                {
                    int count = Math.Min(BlockSize, payload.Length - offset);
                    file.Write(payload, offset, count);
                    progress((int)((offset + count) * 100L / payload.Length));
                }
            }
        }
    }
}
