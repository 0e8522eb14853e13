/*
 * Checks three support pieces. LicenseKey must stay unlicensed on this machine whatever key or
 * recheck it is given. SOLNOTECFileFlag must report a flag file appearing and going.
 * SOLNOTECLogger must deliver messages in order, on one thread, only between Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void Unlicensed_here_and_neither_a_bad_key_nor_a_recheck_raises_onLicensed()
        {
            using (LicenseKey license = new LicenseKey(typeof(LicenseKey).Assembly, 1))
            {
                int raised = 0;
                license.onLicensed = () => raised++;
                // The ID, a known bad key and ignoreLicense are all applied; the 2.5 second wait
                // lets any later license result arrive before isLicensed and the raise count are
                // checked.
                license.setID("2G1E9CBVKENGKTE");
                license.Changed(SOLNOTECLicensePaths.cBadKey);
                license.ignoreLicense();
                Thread.Sleep(2500);
                Assert.False(license.isLicensed);
                Assert.Equal(0, raised);
            }
            // The version string begins with the driver name followed by a space.
            Assert.StartsWith("SOLNOTEC-SDK.Rachio ", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseKey).Assembly));
        }

        [Fact]
        public void A_flag_file_appearing_and_going_raises_onChanged()
        {
            // A fresh GUID in the name keeps this flag file from colliding with one left by
            // another run.
            string name = "Test" + Guid.NewGuid().ToString("N");
            string path = Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC." + name + ".flag");
            List<bool> changes = new List<bool>();
            using (SOLNOTECFileFlag flag = new SOLNOTECFileFlag("SOLNOTEC", name))
            {
                flag.onChanged = a => { lock (changes) changes.Add(a); };
                // Watching starts before the folder and the file exist, so the flag must notice
                // the file appearing afterwards.
                flag.Start();
                Directory.CreateDirectory(SOLNOTECLicensePaths.cDebug);
                File.WriteAllText(path, string.Empty);
                Assert.True(Cloud.waitFor(() => flag.isSet, 3));
                File.Delete(path);
                Assert.True(Cloud.waitFor(() => !flag.isSet, 3));
                Assert.Equal(new[] { true, false }, changes);
            }
        }

        [Fact]
        public void The_logger_shows_messages_in_order_on_one_thread_only_while_started()
        {
            SOLNOTECLogger logger = new SOLNOTECLogger();
            List<string> shown = new List<string>();
            HashSet<int> threads = new HashSet<int>();
            logger.displayMessage = a => { lock (shown) { shown.Add(a); threads.Add(Environment.CurrentManagedThreadId); } };
            // "before" and "after" fall outside Start and Stop and must never be shown; the 200 ms
            // sleep gives any late delivery time to appear before the check.
            logger.Log("before");
            logger.Start();
            for (int i = 0; i < 50; i++) logger.Log(i.ToString());
            logger.Stop();
            logger.Log("after");
            Thread.Sleep(200);
            Assert.Equal(Enumerable.Range(0, 50).Select(a => a.ToString()), shown);
            Assert.Single(threads);
        }
    }
}
