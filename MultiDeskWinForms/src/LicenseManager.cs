using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace MultiDeskWinForms
{
    internal enum LicenseState
    {
        Absent,
        Valid,
        Expired
    }

    internal static class LicenseManager
    {
        private static readonly HttpClient Client = new HttpClient();

        private static string LicensePath
        {
            get { return Path.Combine(AppPaths.DataDirectory, "license.dat"); }
        }

        /// <summary>
        /// Sends the key and this computer's name to the server named by the LicenseServerUrl
        /// setting. An unreachable server or a failed request throws. On success the key and the
        /// expiry the server gives are kept in the data folder.
        /// </summary>
        public static async Task<LicenseResult> ActivateAsync(string key)
        {
            FormUrlEncodedContent request = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "key", key },
                { "machine", Environment.MachineName }
            });
            using (HttpResponseMessage response = await Client.PostAsync(ConfigurationManager.AppSettings["LicenseServerUrl"] + "activate", request))
            {
                response.EnsureSuccessStatusCode();
                LicenseResult result;
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                    result = (LicenseResult)new DataContractJsonSerializer(typeof(LicenseResult)).ReadObject(stream);
                if (result.Success)
                {
                    Directory.CreateDirectory(AppPaths.DataDirectory);
                    File.WriteAllLines(LicensePath, new[] { key, result.ExpiresAt });
                }
                return result;
            }
        }

        public static LicenseState GetKeptLicenseState()
        {
            if (!File.Exists(LicensePath))
                return LicenseState.Absent;

            // A kept licence whose expiry can't be read counts as none.
            string[] lines = File.ReadAllLines(LicensePath);
            DateTime expiresAt;
            if (lines.Length < 2 || !DateTime.TryParse(lines[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expiresAt))
                return LicenseState.Absent;
            return expiresAt > DateTime.UtcNow ? LicenseState.Valid : LicenseState.Expired;
        }
    }
}
