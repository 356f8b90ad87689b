/*
 * A single end-to-end pass over a MANAGEDMAIL list checks the written file, an upload of identical
 * bytes, the MD5 fingerprint in the log, the report mail and the logging of the stop request.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CalvoTor.Tests
{
    public class ServiceRunTests
    {
        /// <summary>
        /// The digest is formatted as lowercase hex without dashes, matching the form in the log's
        /// FINGERPRINT tag.
        /// </summary>
        private static string Md5(byte[] data)
        {
            return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(data)).Replace("-", "").ToLower();
        }

        [Fact]
        public void ManagedMailListIsWrittenUploadedAndFingerprinted()
        {
            using (SyncRun run = SyncRun.Start(SyncRun.Lists(("ManagedMail", "MANAGEDMAIL", SyncRun.AddressMapping, ""))))
            {
                Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file") && run.Mails.Length > 0), run.Log);
                byte[] file = File.ReadAllBytes(Path.Combine(run.DataPath, "ManagedMail.txt"));
                string text = Encoding.UTF8.GetString(file);
                Assert.Contains("10001|example.com\tDIR:\talice.smith@example.com\n", text);
                Assert.Contains("10001|example.com\tMAP:\talice@example.com\talice.smith@example.com\n", text);
                Assert.Contains("10001|example.org\tDOMAIN:\texample.org\n", text);
                Assert.EndsWith("\n++++\n", text);
                Assert.Equal(file, File.ReadAllBytes(run.Uploads("rmx").Single()));
                Assert.Contains("[FINGERPRINT:" + Md5(file) + "]", run.Log);
                Assert.Contains("Subject: Dravotec DirSync Report", run.Mails.Single());
                Assert.DoesNotContain("dave@example.com", text);
                // Disposing early runs OnStop inside the block, so its DEBUG line can be read
                // while the run is still in scope.
                run.Dispose();
                Assert.Contains("\tDEBUG\tRequest ServiceControlManager: STOP", run.Log);
            }
        }
    }
}
