/*
 * Drives the signing client end to end on real files and checks the signed output, which originals
 * are moved or deleted, and the log lines. xUnit makes a new instance for each test. The
 * constructor gives it its own temp folder and resets the HKCU key so that only ServiceURL is set,
 * and Dispose deletes the folder. The tests share that registry key and the thread's UI culture,
 * so the assembly attribute turns off parallel runs. A file counts as signed when its text holds
 * the signer subject in hex.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PDFSignCLClient.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFSignCLClient.Tests
{
    /// <summary>
    /// Runs the client as its Main does against the stand-in service (stubs/PDFSignService), which
    /// must answer at http://localhost:8007/PDFSignServiceREST.
    /// </summary>
    public class EndToEndTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets a folder
        /// no other test touches.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pdfsign-" + Guid.NewGuid().ToString("N"));
        private readonly string log;

        public EndToEndTests()
        {
            Directory.CreateDirectory(dir);
            log = Path.Combine(dir, "log.txt");
            // With false, a missing key is not an error. Deleting the whole tree drops values
            // earlier tests wrote, such as the wrong password.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\PDFSignCLClient", false);
            // Only ServiceURL is written, so the client finds no other value in this key unless a
            // test adds one.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\PDFSignCLClient"))
                rk.SetValue("ServiceURL", "http://localhost:8007/PDFSignServiceREST");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Copies blank.pdf into a path under dir and creates the parent folders first. File.Copy
        /// throws if the target exists, so each test uses each name once.
        /// </summary>
        private string Pdf(string name)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blank.pdf"), path);
            return path;
        }

        /// <summary>
        /// Calls Start directly and skips Main, so the thread culture stays as it is and /lang does
        /// not change it.
        /// </summary>
        private static void Run(params string[] args)
        {
            new PDFSignCLClientHelper(args).Start();
        }

        // signed by the certificate of the profile "Signing", whose subject stands hex-encoded in /Contents
        private static void AssertSigned(string path)
        {
            // BitConverter gives hyphen-separated pairs (for example "P" becomes "50"), and
            // removing the hyphens leaves one unbroken hex run.
            string signer = BitConverter.ToString(Encoding.ASCII.GetBytes("PDFSign Test Signer")).Replace("-", "");
            Assert.Contains(signer, File.ReadAllText(path));
        }

        [Fact]
        public void SignsOnePdfInPlace()
        {
            string pdf = Pdf("a.pdf");
            // With no /dst, the signed result replaces the source file itself.
            Run("/src=" + pdf, "/log=" + log);
            AssertSigned(pdf);
            Assert.Contains(Resources.eventDownload + ": " + pdf, File.ReadAllText(log));
        }

        [Fact]
        public void SignsTheFolderIntoDestinationAndDeletesOriginals()
        {
            // Without /subfolders, only a.pdf at the top level is taken. b.pdf stays where it is,
            // and no sub folder appears in out.
            string top = Pdf("in/a.pdf"), nested = Pdf("in/sub/b.pdf");
            Run("/src=" + Path.Combine(dir, "in"), "/dst=" + Path.Combine(dir, "out"));
            AssertSigned(Path.Combine(dir, "out", "a.pdf"));
            Assert.False(File.Exists(top));
            Assert.True(File.Exists(nested));
            Assert.False(Directory.Exists(Path.Combine(dir, "out", "sub")));
        }

        // The destination lies in a folder named src, which must not be taken for /src.
        [Fact]
        public void SubfoldersAreMirroredIntoDestination()
        {
            Pdf("in/a.pdf");
            Pdf("in/sub/b.pdf");
            string signed = Path.Combine(dir, "src", "signed");
            // With /subfolders=true, nested files keep their relative path under the destination,
            // and every source file is removed.
            Run("/src=" + Path.Combine(dir, "in"), "/dst=" + signed, "/subfolders=true");
            AssertSigned(Path.Combine(signed, "a.pdf"));
            AssertSigned(Path.Combine(signed, "sub", "b.pdf"));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "in"), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void SignsEveryFileOfAList()
        {
            string inPlace = Pdf("a.pdf"), moved = Pdf("b.pdf"), list = Path.Combine(dir, "list.txt");
            string target = Path.Combine(dir, "out", "b-signed.pdf");
            // The list holds three lines: a bare path is signed in place, the empty line is
            // skipped, and "source;target" signs into the target and removes the source. The out
            // folder does not exist beforehand.
            File.WriteAllLines(list, new[] { inPlace, "", moved + ";" + target });
            Run("/src=" + list);
            AssertSigned(inPlace);
            AssertSigned(target);
            Assert.False(File.Exists(moved));
        }

        [Fact]
        public async Task UnreadablePdfIsDroppedAfterItsAttempts()
        {
            string good = Pdf("in/good.pdf"), bad = Path.Combine(dir, "in", "bad.pdf");
            File.WriteAllText(bad, "not a PDF");
            // If Run is still going after two minutes, WhenAny returns the delay, Assert.Same
            // fails, and the test ends instead of hanging.
            Task run = Task.Run(() => Run("/src=" + Path.Combine(dir, "in"), "/dst=" + Path.Combine(dir, "out"), "/log=" + log));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(2))));
            AssertSigned(Path.Combine(dir, "out", "good.pdf"));
            Assert.Contains(Resources.UploadFailed + ": " + bad, File.ReadAllText(log));
            // A failed upload leaves the unreadable file in the source folder.
            Assert.True(File.Exists(bad));
        }

        [Fact]
        public void ProfileWithoutCertificateIsRefusedAndTheFirstWithOneIsUsed()
        {
            string pdf = Pdf("a.pdf");
            // The named profile has no certificate. The run logs that against its name and still
            // signs, and AssertSigned shows that the "Signing" profile's certificate was used.
            Run("/src=" + pdf, "/config=NoCertificate", "/log=" + log);
            Assert.Contains("NoCertificate: " + Resources.NoCertificate, File.ReadAllText(log));
            AssertSigned(pdf);
        }

        [Fact]
        public void GermanIsRememberedAndTheLogIsAppended()
        {
            // Main sets CurrentUICulture on this thread, so the culture is saved here and restored
            // in finally; otherwise later tests would log in German.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                string first = Pdf("a.pdf"), second = Pdf("b.pdf");
                Program.Main(new[] { "/src=" + first, "/log=" + log, "/lang=DE" });
                // This second run passes no /lang, so a German log here shows the choice was
                // stored. Both entries in one file show the log was appended to, not overwritten.
                Program.Main(new[] { "/src=" + second, "/log=" + log });
                // The expected text is read from the German resources directly, so it does not
                // depend on the thread's culture.
                string uploaded = Resources.ResourceManager.GetString("eventUpload", new CultureInfo("de"));
                string text = File.ReadAllText(log);
                Assert.Contains(uploaded + ": " + first, text);
                Assert.Contains(uploaded + ": " + second, text);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void WrongPasswordIsLoggedAsConnectionFailure()
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\PDFSignCLClient", "password", "wrong");
            string pdf = Pdf("a.pdf");
            Run("/src=" + pdf, "/log=" + log);
            Assert.Contains(Resources.ConnectionFailed, File.ReadAllText(log));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blank.pdf")), File.ReadAllBytes(pdf));
        }

        [Fact]
        public void MissingOrUnknownSourceIsLogged()
        {
            string list = Path.Combine(dir, "missing.txt");
            Run("/log=" + log);
            Run("/src=" + list, "/log=" + log);
            // lines[0] and lines[1] assume that each run writes exactly one line: first the
            // missing /src, then the missing list file.
            string[] lines = File.ReadAllLines(log);
            Assert.EndsWith("Parameter /src " + Resources.HasErrors, lines[0]);
            Assert.EndsWith(list + ". " + Resources.FileNotExist, lines[1]);
        }
    }
}
