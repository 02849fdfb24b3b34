/*
 * Exercises the CaaS path in-process: CaasDownloader.GetInfo reads the IUC from
 * Licensing\cresus.lic under Program.WorkingDir and queries StandIn.Url.
 * CaasRegistryModifier.SetRegistryValues then turns a parsed server response into registry values,
 * after counting the users who hold lock files. The tests share static Program fields, so each one
 * sets WorkingDir, and where it touches the registry a fresh RegUserPath, before making its calls.
 * One test starts the real program instead, to check its exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CresusUpdater.Tests
{
    /// <summary>
    /// CaaS mode, in this process: the licence query against the stand-in, which always refuses,
    /// its error paths, and the registry step behind the licence check.
    /// </summary>
    public class CaasTests
    {
        /// <summary>
        /// Builds a new folder with a Licensing subfolder. A null licence leaves cresus.lic absent,
        /// and each lock file name becomes an empty file there, since the tests rely only on those
        /// names.
        /// </summary>
        static string WorkingDir(string licence, params string[] lockFiles)
        {
            string dir = StandIn.NewFolder ();
            string licensing = Path.Combine (dir, "Licensing");
            Directory.CreateDirectory (licensing);

            if (licence != null)
            {
                File.WriteAllText (Path.Combine (licensing, "cresus.lic"), licence);
            }

            foreach (string name in lockFiles)
            {
                File.WriteAllText (Path.Combine (licensing, name), "");
            }

            return dir;
        }

        [Fact]
        public void LicenceServerRefusesTheIUC()
        {
            // The trailing space after the IUC has to be dropped, because the query URL asserted
            // below has IUC=1234-5678 followed directly by '&'.
            Program.WorkingDir = WorkingDir ("Name: test\nIUC: 1234-5678 \n");
            Program.CaasIDNumber = "42";

            // The server refuses this IUC, so the expected result is NoLicense with data left
            // null; the other two outputs are not checked.
            var code = CaasDownloader.GetInfo (out var data, out _, out _);

            Assert.Equal (ReturnCode.NoLicense, code);
            Assert.Null (data);
            Assert.StartsWith (StandIn.Url + "/dynamics/caas-query.php?IUC=1234-5678&", CaasInfo.QueryUrl);

            // Dump writes caasinfo.log in the temp folder with CRLF line ends. The checks match
            // whole lines: the working directory and the server's refusal line.
            CaasInfo.Dump ();
            string log = File.ReadAllText (Path.Combine (Path.GetTempPath (), "caasinfo.log"));
            Assert.Contains ("\r\nRootDirPath: " + Program.WorkingDir + "\r\n", log);
            Assert.Contains ("\r\n904 no licence for this IUC\r\n", log);
        }

        [Fact]
        public void MissingLicenceFileOrIUC()
        {
            // A missing file and a file without an IUC line must give the same NoLicenseFile code,
            // with the expected licence path returned as the error text.
            foreach (string licence in new[] { null, "Name: test\n" })
            {
                Program.WorkingDir = WorkingDir (licence);

                var code = CaasDownloader.GetInfo (out var data, out string error, out _);

                Assert.Equal (ReturnCode.NoLicenseFile, code);
                Assert.Equal (Path.Combine (Program.WorkingDir, "Licensing", "cresus.lic"), error);
            }

            // Started without -reguserpath, the program shows the error and ends with its code.
            var (exitCode, _) = new Sandbox ().RunWindow ("Service", (window, height) => Sandbox.XDoTool ("key --window " + window + " Return"),
                "-caasidentification=42", "-workingdir=" + WorkingDir (null), "-softwarename=Test");
            // The Return key closes the error window, and the process exit code, cast back to
            // ReturnCode, must equal the code GetInfo returned in-process.
            Assert.Equal (ReturnCode.NoLicenseFile, (ReturnCode) exitCode);
        }

        [Fact]
        public void UnreachableServerIsAWebServiceError()
        {
            Program.WorkingDir = WorkingDir ("IUC: 1234\n");
            // FreePort yields a port with nothing listening, so the connection fails. The finally
            // block points the variable back at StandIn.Url because later tests in this process
            // read it.
            Environment.SetEnvironmentVariable ("CRESUS_UPDATER_SERVER", "http://127.0.0.1:" + StandIn.FreePort ());

            try
            {
                var code = CaasDownloader.GetInfo (out _, out string error, out string detail);

                Assert.Equal (ReturnCode.WebServiceError, code);
                // A failed connection is reported as "503". Its detail holds two attempts: the one
                // without a proxy first, then the one with a proxy on a new CRLF line.
                Assert.Equal ("503", error);
                Assert.StartsWith (ErrorMessages.WithoutProxy + " ", detail);
                Assert.Contains ("\r\n" + ErrorMessages.WithProxy + " ", detail);
            }
            finally
            {
                Environment.SetEnvironmentVariable ("CRESUS_UPDATER_SERVER", StandIn.Url);
            }
        }

        /// <summary>
        /// NBL is the seat limit as text and is returned as the limit on refusal. CO is expected in
        /// InstallUser2, and EXT is a '|'-separated list of PREFIX-suffix pairs.
        /// </summary>
        static Dictionary<string, string> Response(string licences) => new Dictionary<string, string>
        {
            ["ID"] = "12345-678901-77", ["NBL"] = licences, ["CO"] = "jdoe", ["EXT"] = "AB-x|CD-y",
        };

        [Fact]
        public void RegistryValuesAreWrittenWhileASeatIsFree()
        {
            // A unique key per run keeps registry values apart, so the null check on refusal is
            // not fooled by an earlier run.
            Program.RegUserPath = @"Quanotra\Test" + Guid.NewGuid ().ToString ("N");
            // Three lock files hold only two distinct users, so with NBL 3 a seat is still free
            // and LockUsers lists each user once.
            Program.WorkingDir = WorkingDir (null, "12345-alice-00001.lock", "12345-bob-00002.lock", "12345-bob-00003.lock");

            var code = new CaasRegistryModifier ().SetRegistryValues (Response ("3"), out _);

            Assert.Equal (ReturnCode.OK, code);
            Assert.Equal (new[] { "alice", "bob" }, CaasInfo.LockUsers.Split (';').OrderBy (x => x));
            Assert.Equal ("12345-678901-77", Registry.GetValue (Program.LicensingRegKey, "InstallID", null));
            Assert.Equal ("jdoe", Registry.GetValue (Program.LicensingRegKey, "InstallUser2", null));
            // Each EXT pair such as "AB-x" is expected as value AB holding the prefix, "00", the
            // middle segment of ID and the suffix: AB00-678901-x.
            Assert.Equal ("AB00-678901-x", Registry.GetValue (Program.LicensingRegKey, "AB", null));
            Assert.Equal ("CD00-678901-y", Registry.GetValue (Program.LicensingRegKey, "CD", null));
        }

        [Fact]
        public void RegistryValuesAreRefused()
        {
            Program.RegUserPath = @"Quanotra\Test" + Guid.NewGuid ().ToString ("N");
            Program.WorkingDir = WorkingDir (null, "12345-alice-00001.lock", "12345-bob-00002.lock");

            // Two users against an NBL of 2 leave no seat, so the limit comes back through the out
            // parameter and InstallID is never written.
            Assert.Equal (ReturnCode.NoMoreLicenses, new CaasRegistryModifier ().SetRegistryValues (Response ("2"), out string limit));
            Assert.Equal ("2", limit);
            Assert.Null (Registry.GetValue (Program.LicensingRegKey, "InstallID", null));

            var incomplete = Response ("3");
            // Without EXT the response is rejected as a protocol error, even though a seat is
            // free.
            incomplete.Remove ("EXT");
            Assert.Equal (ReturnCode.ProtocollError, new CaasRegistryModifier ().SetRegistryValues (incomplete, out _));
        }
    }
}
