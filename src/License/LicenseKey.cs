using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Newtonsoft.Json;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// The driver's licence, as the licence-manager driver records it in cExtensions/&lt;assembly&gt;.json: a list
    /// of SkuKey, each sku a cSep-joined list of SKUs. The driver is licensed when a record covers its SKU (its ID,
    /// the site SKU or ALL) with the installer's key, or with any key once the installer's key is ignored. A key
    /// equal to cBadKey never licenses. Nothing here writes licence data. Re-checked every given seconds.
    /// </summary>
    public class LicenseKey : IDisposable
    {
        public Action onLicensed;
        private readonly string path;
        private readonly SOLNOTECTimer timer;
        private string id = string.Empty;
        private string key = string.Empty;
        private bool ignore;
        private bool licensed;

        public LicenseKey(Assembly sender, int seconds)
        {
            path = Path.Combine(SOLNOTECLicensePaths.cExtensions, sender.GetName().Name + ".json");
            timer = new SOLNOTECTimer(check, seconds, true, false);
        }

        public bool isLicensed => licensed;

        public void setID(string value)
        {
            id = value?.Trim() ?? string.Empty;
            check();
        }

        public void Changed(string value)
        {
            key = value?.Trim() ?? string.Empty;
            ignore = false;
            check();
        }

        public void ignoreLicense()
        {
            ignore = true;
            check();
        }

        private void check()
        {
            string[] covered = { id, SOLNOTECLicensePaths.cSiteSku, SOLNOTECLicensePaths.cAll };
            bool now = records().Any(a =>
                a.key != SOLNOTECLicensePaths.cBadKey && (ignore || a.key == key) &&
                (a.sku ?? string.Empty).Split(SOLNOTECLicensePaths.cSep).Intersect(covered).Any(b => b != string.Empty));
            if (now == licensed) return;
            licensed = now;
            onLicensed?.Invoke();
        }

        private List<SkuKey> records()
        {
            try
            {
                if (File.Exists(path)) return JsonConvert.DeserializeObject<List<SkuKey>>(File.ReadAllText(path)) ?? new List<SkuKey>();
            }
            catch (Exception)
            {
            }
            return new List<SkuKey>();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    public static class SOLNOTECLicenseFiles
    {
        /// <summary>The assembly's name and version, e.g. "SOLNOTEC-SDK.Rachio 1.0.0.0".</summary>
        public static string driverVersion(Assembly sender)
        {
            AssemblyName name = sender.GetName();
            return name.Name + " " + name.Version;
        }
    }
}
