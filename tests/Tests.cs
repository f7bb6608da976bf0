using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DalbeRo;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Tests
    {
        [Fact]
        public void StaticFileServerServesFilesUnderRootAnd404sTheRest()
        {
            var root = TempDir();
            File.WriteAllText(Path.Combine(root, "page.html"), "<h1>hi</h1>");
            var port = FreePort();
            var server = new StaticFileServer(root, port);
            // RunAsync is not awaited here; the server keeps listening in the background while the
            // requests below are made.
            var run = server.RunAsync(CancellationToken.None);
            using (var http = new HttpClient())
            {
                var page = http.GetAsync($"http://127.0.0.1:{port}/page.html").Result;
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                // The server is expected to derive the media type from the .html extension.
                Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
                Assert.Equal("<h1>hi</h1>", page.Content.ReadAsStringAsync().Result);
                // A path with no file under the root must give 404.
                Assert.Equal(HttpStatusCode.NotFound, http.GetAsync($"http://127.0.0.1:{port}/missing.html").Result.StatusCode);
            }
            server.Stop();
            // Stop must let RunAsync finish; the test fails if it takes longer than two seconds.
            Assert.True(run.Wait(TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public void TrayOpenShowsTheWindowAndExitEndsTheContext()
        {
            var opened = 0;
            var exited = false;
            // The URL points at port 1, where nothing is expected to answer; the callback only
            // counts how often the window would be opened.
            using var tray = new TrayAppContext("http://127.0.0.1:1/", () => opened++);
            tray.ThreadExit += (sender, e) => exited = true;
            // The menu is reached through the private trayIcon field by reflection, so renaming
            // that field breaks this test.
            var icon = (NotifyIcon)typeof(TrayAppContext).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray);
            var items = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().ToList();
            items.Single(item => item.Text == "Open").PerformClick();
            Assert.Equal(1, opened);
            // Open must only show the window; it must not end the context.
            Assert.False(exited);
            items.Single(item => item.Text == "Exit").PerformClick();
            Assert.True(exited);
        }

        [Fact]
        public void WindowGivesItsBrowserTheUrl()
        {
            var url = $"http://127.0.0.1:{FreePort()}/billing-software.html";
            using var window = new JaldetecBrowserForm(url);
            // The form must hold exactly one control, and that control must be the browser.
            var browser = Assert.IsType<WebView2>(Assert.Single(window.Controls.Cast<Control>()));
            Assert.Equal(new Uri(url), browser.Source);
            Assert.Equal(DockStyle.Fill, browser.Dock);
        }

        [Fact]
        public void LocalUpdatePackageIsAppliedAndMovedToApplied()
        {
            var baseDir = TempDir();
            var appRoot = Path.Combine(baseDir, "app");
            var package = Path.Combine(baseDir, "updates", "app-update.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            File.WriteAllBytes(package, Package("new page"));

            AppUpdater.TryApplyUpdates(baseDir, appRoot);

            Assert.Equal("new page", File.ReadAllText(Path.Combine(appRoot, "billing-software.html")));
            Assert.True(File.Exists(Path.Combine(appRoot, "app-version.json")));
            // The package must be moved rather than copied, or it would be applied again on the
            // next run.
            Assert.False(File.Exists(package));
            // The moved file gets a new name under updates/applied that still matches
            // app-update-*.zip.
            Assert.Single(Directory.GetFiles(Path.Combine(baseDir, "updates", "applied"), "app-update-*.zip"));
        }

        [Fact]
        public void OnlineUpdateNamedByTheManifestIsApplied()
        {
            var baseDir = ApplyOnlineUpdate(sha256 => sha256);
            Assert.Equal("new page", File.ReadAllText(Path.Combine(baseDir, "app", "billing-software.html")));
        }

        [Fact]
        public void OnlineUpdateWithAnotherSha256IsRejectedAndLogged()
        {
            // Two bad manifests are tried: one whose digest has the right length but is made of
            // '0' characters, and one with no sha256 key. Both must be refused with the same log
            // text.
            var withAnotherSha256 = ApplyOnlineUpdate(sha256 => new string('0', sha256.Length));
            var withoutSha256 = ApplyOnlineUpdate(sha256 => null);
            foreach (var baseDir in new[] { withAnotherSha256, withoutSha256 })
            {
                Assert.Equal("old page", File.ReadAllText(Path.Combine(baseDir, "app", "billing-software.html")));
                Assert.Contains("SHA256 mismatch", File.ReadAllText(Path.Combine(baseDir, "update-log.txt")));
            }
        }

        [Fact]
        public void EmailBridgeDeliversThroughSmtp()
        {
            var mailDir = Path.Combine(TempDir(), "mail");
            var smtpPort = FreePort();
            // The aiosmtpd Mailbox handler stores each received message as a Maildir file under
            // mailDir/new, so the test can read what the bridge sent.
            using var smtp = Process.Start("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{smtpPort} -c aiosmtpd.handlers.Mailbox \"{mailDir}\"");
            try
            {
                WaitForPort(smtpPort);
                var answer = PostToBridge(smtpPort,
                    "{\"to\":\"a@example.com, b@example.com\",\"subject\":\"Invoice 42\",\"body\":\"Attached.\"," +
                    "\"attachments\":[{\"fileName\":\"invoice.txt\",\"contentBase64\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes("total 100")) + "\"}]}");

                Assert.Equal((HttpStatusCode.OK, "{\"ok\":true}"), answer);
                var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(mailDir, "new"))));
                // The handler adds an X-RcptTo header listing the recipients, which shows that the
                // comma-separated "to" was split into two addresses.
                Assert.Contains("X-RcptTo: a@example.com, b@example.com", mail);
                Assert.Contains("Subject: Invoice 42", mail);
                Assert.Contains("invoice.txt", mail);
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("total 100")), mail);
            }
            finally
            {
                smtp.Kill();
            }
        }

        [Fact]
        public void EmailBridgeAnswers400WithoutRecipientAnd502WhenSmtpFails()
        {
            var deadSmtpPort = FreePort();
            // An empty "to" must give 400 before any SMTP connection; the second post reaches a
            // port where no server is running, so sending fails and the bridge must answer 502.
            Assert.Equal(HttpStatusCode.BadRequest, PostToBridge(deadSmtpPort, "{\"to\":\"\",\"subject\":\"s\",\"body\":\"b\"}").Status);
            var failed = PostToBridge(deadSmtpPort, "{\"to\":\"a@example.com\",\"subject\":\"s\",\"body\":\"b\"}");
            Assert.Equal(HttpStatusCode.BadGateway, failed.Status);
            Assert.StartsWith("{\"ok\":false,\"error\":", failed.Body);
        }

        [Fact]
        public void EmailBridgeIsNotCreatedWithoutEnabledSettings()
        {
            var appRoot = TempDir();
            // No email-bridge.json means no bridge; the second check shows a file with enabled
            // false gives none either.
            Assert.Null(EmailBridgeServer.TryCreate(appRoot));
            File.WriteAllText(Path.Combine(appRoot, "email-bridge.json"), BridgeSettings(false, FreePort(), FreePort()));
            Assert.Null(EmailBridgeServer.TryCreate(appRoot));
        }

        private static (HttpStatusCode Status, string Body) PostToBridge(int smtpPort, string json)
        {
            var appRoot = TempDir();
            var port = FreePort();
            File.WriteAllText(Path.Combine(appRoot, "email-bridge.json"), BridgeSettings(true, port, smtpPort));
            // Each call writes its own settings file and uses a fresh port, so every post gets its
            // own bridge.
            var bridge = EmailBridgeServer.TryCreate(appRoot)!;
            var run = bridge.RunAsync(CancellationToken.None);
            try
            {
                using var http = new HttpClient();
                var answer = http.PostAsync($"http://127.0.0.1:{port}/", new StringContent(json, Encoding.UTF8, "application/json")).Result;
                // The CORS header is checked on every answer, the 400 and 502 answers included.
                Assert.Equal("*", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
                return (answer.StatusCode, answer.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                bridge.Stop();
                run.Wait(TimeSpan.FromSeconds(2));
            }
        }

        /// <summary>
        /// The doubled braces give literal JSON braces. bool.ToString yields "True" or "False", so
        /// it is lowercased to form a valid JSON literal.
        /// </summary>
        private static string BridgeSettings(bool enabled, int port, int smtpPort) =>
            $"{{\"enabled\":{enabled.ToString().ToLowerInvariant()},\"port\":{port},\"smtpHost\":\"127.0.0.1\",\"smtpPort\":{smtpPort}," +
            "\"enableSsl\":false,\"username\":\"\",\"password\":\"\",\"from\":\"billing@example.com\"}";

        private static string ApplyOnlineUpdate(Func<string, string?> manifestSha256)
        {
            var baseDir = TempDir();
            Directory.CreateDirectory(Path.Combine(baseDir, "app"));
            File.WriteAllText(Path.Combine(baseDir, "app", "billing-software.html"), "old page");
            var served = TempDir();
            var package = Package("new page");
            File.WriteAllBytes(Path.Combine(served, "update.zip"), package);
            var port = FreePort();
            // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes leaves
            // the 64-character digest written into the manifest.
            var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "");
            File.WriteAllText(Path.Combine(served, "manifest.json"),
                $"{{\"version\":\"2.0\",\"url\":\"http://127.0.0.1:{port}/update.zip\"" +
                (manifestSha256(sha256) is string given ? $",\"sha256\":\"{given}\"}}" : "}"));
            File.WriteAllText(Path.Combine(baseDir, "update-config.json"),
                $"{{\"enabled\":true,\"manifestUrl\":\"http://127.0.0.1:{port}/manifest.json\"}}");
            var server = new StaticFileServer(served, port);
            server.RunAsync(CancellationToken.None);
            try
            {
                // The server is stopped in finally, so a throwing updater still frees the port.
                AppUpdater.TryApplyUpdates(baseDir, Path.Combine(baseDir, "app"));
            }
            finally
            {
                server.Stop();
            }
            return baseDir;
        }

        private static byte[] Package(string page)
        {
            using var stream = new MemoryStream();
            // The archive is disposed before ToArray so that its closing records are written into
            // the stream; reading the bytes earlier would give an incomplete zip.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("app/billing-software.html").Open()))
            {
                writer.Write(page);
            }
            return stream.ToArray();
        }

        private static string TempDir()
        {
            var path = Path.Combine(Path.GetTempPath(), "DalbeRoTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS choose a free port. The listener is stopped at once, so
            // the number is returned unused for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Tries for about ten seconds (100 tries, 100 ms apart) and returns on the first
            // successful connect. If every try fails, it returns without an error and the next
            // step fails instead.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
