/*
 * Starts a desktop shell for a local HTML billing app. It first refreshes the app folder from a
 * local or downloaded zip, then serves that folder over a loopback HTTP server and shows it in a
 * WebView2 window that a tray icon keeps alive. An optional second loopback server, enabled by a
 * settings file, takes JSON posts from the page and sends them as e-mail over SMTP. Both servers
 * share one cancellation token from Main; when the tray loop ends, Main cancels it, calls Stop on
 * each server and waits briefly for them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Size = System.Drawing.Size;
using Application = System.Windows.Forms.Application;
using DockStyle = System.Windows.Forms.DockStyle;
using FormWindowState = System.Windows.Forms.FormWindowState;

namespace DalbeRo
{
    internal static class Program
    {
        /// <summary>
        /// First port tried by the scan in Main, and also the fallback when no port in the scanned
        /// range can be bound.
        /// </summary>
        private const int PreferredPort = 8777;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var baseDir = AppContext.BaseDirectory;
            var appRoot = Path.Combine(baseDir, "app");
            // Updates run before the existence check below, so an update package can supply an app
            // folder that is not there yet.
            AppUpdater.TryApplyUpdates(baseDir, appRoot);

            if (!Directory.Exists(appRoot) || !File.Exists(Path.Combine(appRoot, "billing-software.html")))
            {
                MessageBox.Show(
                    "App files missing. Please keep the 'app' folder next to Jaldetec BillSoft.exe.",
                    "Jaldetec BillSoft",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            using var lifetime = new CancellationTokenSource();
            // Scans 8777 through 8817 inclusive, which is 41 ports.
            var port = FindAvailablePort(PreferredPort, 8817);
            var server = new StaticFileServer(appRoot, port);
            var serverTask = server.RunAsync(lifetime.Token);
            // Null when the bridge settings are missing, unreadable or disabled; the
            // null-conditional calls below then skip it.
            var bridgeServer = EmailBridgeServer.TryCreate(appRoot);
            var bridgeTask = bridgeServer?.RunAsync(lifetime.Token);
            var url = $"http://127.0.0.1:{port}/billing-software.html";
            // Captured by the local function below, so every tray action reuses or replaces this
            // one window.
            JaldetecBrowserForm? mainWindow = null;

            void showMainWindow()
            {
                // A closed form is disposed, so closing the window and choosing Open from the tray
                // builds a fresh one with a new browser control.
                if (mainWindow == null || mainWindow.IsDisposed)
                {
                    mainWindow = new JaldetecBrowserForm(url);
                    mainWindow.Show();
                    return;
                }

                if (mainWindow.WindowState == FormWindowState.Minimized)
                {
                    mainWindow.WindowState = FormWindowState.Normal;
                }

                mainWindow.Show();
                mainWindow.Activate();
            }

            showMainWindow();

            try
            {
                using var tray = new TrayAppContext(url, showMainWindow);
                // The message loop is driven by the tray context rather than the form, so closing
                // the window leaves the app running until Exit calls ExitThread.
                Application.Run(tray);
            }
            finally
            {
                // Cancelling triggers Stop through each server's token registration, and the
                // explicit Stop calls cover the same path again.
                lifetime.Cancel();
                server.Stop();
                bridgeServer?.Stop();
                // Waits up to two seconds and ignores any exception, including a faulted task's
                // AggregateException, so shutdown cannot throw here.
                try { serverTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
                if (bridgeTask != null)
                {
                    try { bridgeTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
                }
            }
        }

        /// <summary>
        /// Finds a free port by binding a loopback listener on each port in turn; the first bind
        /// that succeeds decides the port.
        /// </summary>
        private static int FindAvailablePort(int start, int end)
        {
            for (var port = start; port <= end; port++)
            {
                TcpListener? listener = null;
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    return port;
                }
                catch
                {
                    // Port is taken; try another.
                }
                finally
                {
                    // Runs even after the return above, so the probe listener is released before
                    // the real server binds the same port.
                    listener?.Stop();
                }
            }

            return PreferredPort;
        }
    }

    internal static class AppUpdater
    {
        private const string UpdateFileName = "app-update.zip";
        private const string VersionFileName = "app-version.json";
        private const string ConfigFileName = "update-config.json";

        /// <summary>
        /// Tries the local package first, then the online one, and logs and swallows any exception
        /// so startup continues. Because both share one try block, a throw from the local package
        /// also skips the online check.
        /// </summary>
        public static void TryApplyUpdates(string baseDir, string appRoot)
        {
            try
            {
                // Creates the updates folder so the first local candidate path has a place to be
                // dropped into.
                Directory.CreateDirectory(Path.Combine(baseDir, "updates"));
                TryApplyLocalPackage(baseDir, appRoot);
                TryApplyOnlinePackage(baseDir, appRoot);
            }
            catch (Exception ex)
            {
                Log(baseDir, "Update check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies only the first zip found, checking the folder next to the executable before the
        /// per-user LocalAppData folder.
        /// </summary>
        private static void TryApplyLocalPackage(string baseDir, string appRoot)
        {
            var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldetecBillSoft", "Updates");
            var candidates = new[]
            {
                Path.Combine(baseDir, "updates", UpdateFileName),
                Path.Combine(localAppData, UpdateFileName)
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    // Passing true archives or deletes the zip afterwards, so the same package is
                    // not reapplied on the next start.
                    ApplyZipPackage(candidate, baseDir, appRoot, true);
                    return;
                }
            }
        }

        private static void TryApplyOnlinePackage(string baseDir, string appRoot)
        {
            // A config file inside the app folder takes priority over one next to the executable;
            // with neither present, no online check happens.
            var configPath = File.Exists(Path.Combine(appRoot, ConfigFileName))
                ? Path.Combine(appRoot, ConfigFileName)
                : File.Exists(Path.Combine(baseDir, ConfigFileName))
                    ? Path.Combine(baseDir, ConfigFileName)
                    : null;
            if (configPath == null)
            {
                return;
            }

            using var config = JsonDocument.Parse(File.ReadAllText(configPath));
            var root = config.RootElement;
            // The enabled property must be present and true; a non-boolean value throws from
            // GetBoolean and ends in the caller's log.
            if (!root.TryGetProperty("enabled", out var enabledValue) || !enabledValue.GetBoolean())
            {
                return;
            }

            var manifestUrl = root.TryGetProperty("manifestUrl", out var manifestValue) ? manifestValue.GetString() : null;
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                return;
            }

            // The five-second timeout applies to both the manifest and package downloads, which
            // run synchronously on the startup thread.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var manifestDoc = JsonDocument.Parse(http.GetStringAsync(manifestUrl).GetAwaiter().GetResult());
            var manifest = manifestDoc.RootElement;
            var remoteVersion = manifest.TryGetProperty("version", out var remoteVersionValue) ? remoteVersionValue.GetString() : null;
            var installedVersion = ReadInstalledVersion(appRoot);
            // The manifest version must be newer than the one read from the app folder, or nothing
            // is downloaded.
            if (!IsNewerVersion(remoteVersion, installedVersion))
            {
                return;
            }

            var packageUrl = manifest.TryGetProperty("url", out var packageUrlValue) ? packageUrlValue.GetString() : null;
            if (string.IsNullOrWhiteSpace(packageUrl))
            {
                return;
            }

            var bytes = http.GetByteArrayAsync(packageUrl).GetAwaiter().GetResult();
            var expectedSha = manifest.TryGetProperty("sha256", out var shaValue) ? shaValue.GetString() : null;
            // A package is applied only when the manifest carries a sha256 value and it matches
            // the downloaded bytes.
            if (string.IsNullOrWhiteSpace(expectedSha) || !MatchesSha256(bytes, expectedSha))
            {
                Log(baseDir, "Downloaded update rejected: SHA256 mismatch (or none in the manifest).");
                return;
            }

            // A unique temp name keeps concurrent or leftover downloads apart; the file is removed
            // whether or not applying succeeds.
            var tempFile = Path.Combine(Path.GetTempPath(), "JaldetecBillSoft-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(tempFile, bytes);
            try
            {
                ApplyZipPackage(tempFile, baseDir, appRoot, false);
            }
            finally
            {
                TryDelete(tempFile);
            }
        }

        /// <summary>
        /// Extracts the zip to a fresh temp folder, locates the app files inside it and copies them
        /// over appRoot. Files already in appRoot that the package lacks stay in place. The temp
        /// folder is removed in the finally block.
        /// </summary>
        public static void ApplyZipPackage(string packagePath, string baseDir, string appRoot, bool moveAfterApply)
        {
            var extractDir = Path.Combine(Path.GetTempPath(), "JaldetecBillSoftUpdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractDir);
            try
            {
                ZipFile.ExtractToDirectory(packagePath, extractDir);
                var source = FindAppSourceDirectory(extractDir);
                Directory.CreateDirectory(appRoot);
                CopyDirectory(source, appRoot);
                // Checked after the copy, so an existing version file is kept when the package
                // brings none; a stamp is written only if appRoot still has none.
                if (!File.Exists(Path.Combine(appRoot, VersionFileName)))
                {
                    var fallbackVersion = JsonSerializer.Serialize(new
                    {
                        version = DateTime.UtcNow.ToString("yyyy.MM.dd.HHmm"),
                        updatedAt = DateTime.UtcNow.ToString("O")
                    }, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(Path.Combine(appRoot, VersionFileName), fallbackVersion, Encoding.UTF8);
                }
                Log(baseDir, "Applied update package: " + packagePath);
                if (moveAfterApply)
                {
                    // The archive folder sits beside the package; the timestamped name keeps
                    // several applied packages with the same file name apart.
                    var archived = Path.Combine(Path.GetDirectoryName(packagePath) ?? baseDir, "applied");
                    Directory.CreateDirectory(archived);
                    var target = Path.Combine(archived, Path.GetFileNameWithoutExtension(packagePath) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
                    TryMove(packagePath, target);
                }
            }
            finally
            {
                TryDeleteDirectory(extractDir);
            }
        }

        /// <summary>
        /// Search order is app/billing-software.html, then billing-software.html at the extract
        /// root, then each immediate subfolder, returning the first match. If none match, it
        /// throws, and that exception ends in the update log.
        /// </summary>
        private static string FindAppSourceDirectory(string extractedRoot)
        {
            var directApp = Path.Combine(extractedRoot, "app");
            if (File.Exists(Path.Combine(directApp, "billing-software.html")))
            {
                return directApp;
            }
            if (File.Exists(Path.Combine(extractedRoot, "billing-software.html")))
            {
                return extractedRoot;
            }
            foreach (var directory in Directory.EnumerateDirectories(extractedRoot))
            {
                if (File.Exists(Path.Combine(directory, "billing-software.html")))
                {
                    return directory;
                }
            }
            throw new InvalidDataException("Update package must contain billing-software.html directly or inside an app folder.");
        }

        private static void CopyDirectory(string sourceDir, string destinationDir)
        {
            // Directories are created first so empty folders in the package are reproduced too.
            foreach (var directory in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourceDir, directory);
                Directory.CreateDirectory(Path.Combine(destinationDir, relative));
            }

            foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourceDir, file);
                var destination = Path.Combine(destinationDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Overwrite is true, so packaged files replace installed ones with the same
                // relative path.
                File.Copy(file, destination, true);
            }
        }

        /// <summary>
        /// Returns "0" when the file is missing, unparsable, lacks a version property, or holds
        /// null; a non-string value throws inside the try and also yields "0".
        /// </summary>
        private static string ReadInstalledVersion(string appRoot)
        {
            var versionPath = Path.Combine(appRoot, VersionFileName);
            if (!File.Exists(versionPath))
            {
                return "0";
            }
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(versionPath));
                if (doc.RootElement.TryGetProperty("version", out var version))
                {
                    return version.GetString() ?? "0";
                }
            }
            catch
            {
                return "0";
            }
            return "0";
        }

        /// <summary>
        /// Uses System.Version comparison when both strings parse, otherwise an ordinal
        /// case-insensitive string compare. Example: "1.10.0" against "1.9.0" compares 10 &gt; 9,
        /// so it is newer. The default installed value "0" does not parse as a Version, which needs
        /// at least two parts, so "1.2.0" against "0" falls to the string compare, where '1' &gt;
        /// '0' means newer.
        /// </summary>
        private static bool IsNewerVersion(string? candidate, string installed)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }
            if (Version.TryParse(candidate, out var candidateVersion) && Version.TryParse(installed, out var installedVersion))
            {
                return candidateVersion > installedVersion;
            }
            return string.Compare(candidate, installed, StringComparison.OrdinalIgnoreCase) > 0;
        }

        private static bool MatchesSha256(byte[] bytes, string expected)
        {
            // ToHexString gives uppercase hex, so the comparison ignores case and spaces are
            // stripped from the expected value; "ab cd" matches "ABCD".
            var actual = Convert.ToHexString(SHA256.HashData(bytes));
            return string.Equals(actual, expected.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// File.Move throws when the destination exists, hence the delete first. If the move still
        /// fails, the source is deleted so the package is not reapplied next start.
        /// </summary>
        private static void TryMove(string source, string destination)
        {
            try
            {
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                File.Move(source, destination);
            }
            catch
            {
                TryDelete(source);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Appends one timestamped line to update-log.txt beside the executable; write failures are
        /// ignored so logging cannot break startup.
        /// </summary>
        private static void Log(string baseDir, string message)
        {
            try
            {
                var logPath = Path.Combine(baseDir, "update-log.txt");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // ignore
            }
        }
    }

    internal abstract class LoopbackHttpServer
    {
        private readonly HttpListener listener = new HttpListener();

        protected LoopbackHttpServer(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public async System.Threading.Tasks.Task RunAsync(CancellationToken cancellationToken)
        {
            listener.Start();
            // Cancelling the token calls Stop, which makes the pending GetContextAsync throw and
            // ends the loop.
            using var registration = cancellationToken.Register(Stop);
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch when (!listener.IsListening)
                {
                    return;
                }

                try
                {
                    // Handle runs synchronously, so a slow request, such as an SMTP send, delays
                    // all later requests on this server.
                    Handle(context);
                }
                catch
                {
                    // A failing handler drops only that connection, and the loop keeps serving.
                    context.Response.Abort();
                }
            }
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }

        protected abstract void Handle(HttpListenerContext context);

        /// <summary>
        /// Sets the length before writing and closes the response, so each handler must call this
        /// exactly once per request.
        /// </summary>
        protected static void Respond(HttpListenerContext context, int statusCode, string contentType, byte[] body)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    internal sealed class StaticFileServer : LoopbackHttpServer
    {
        private readonly string root;

        public StaticFileServer(string root, int port) : base(port)
        {
            // The root is normalised once so the prefix check in Handle compares full paths.
            this.root = Path.GetFullPath(root);
        }

        protected override void Handle(HttpListenerContext context)
        {
            // The URL path is unescaped and resolved against root before checking. A request for
            // "/" resolves to root itself and fails the separator check, so it gets a 404.
            var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
            // Appending the separator stops a sibling folder such as "app-old" from passing as
            // inside "app"; the test ignores case.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                Respond(context, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
                return;
            }

            Respond(context, 200, ContentType(path), File.ReadAllBytes(path));
        }

        /// <summary>
        /// Maps the lower-cased file extension to a Content-Type, with unknown extensions served as
        /// application/octet-stream.
        /// </summary>
        private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".ttf" => "font/ttf",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }

    internal sealed class EmailBridgeServer : LoopbackHttpServer
    {
        private const string SettingsFileName = "email-bridge.json";
        private readonly SmtpClient smtp;
        private readonly MailAddress from;

        /// <summary>
        /// Every property read here uses GetProperty, so a missing key throws, and TryCreate turns
        /// that into no bridge.
        /// </summary>
        private EmailBridgeServer(JsonElement settings) : base(settings.GetProperty("port").GetInt32())
        {
            smtp = new SmtpClient(settings.GetProperty("smtpHost").GetString(), settings.GetProperty("smtpPort").GetInt32())
            {
                EnableSsl = settings.GetProperty("enableSsl").GetBoolean()
            };
            var username = settings.GetProperty("username").GetString();
            // Credentials are set only for a non-empty username; otherwise the client sends
            // without them.
            if (!string.IsNullOrEmpty(username))
            {
                smtp.Credentials = new NetworkCredential(username, settings.GetProperty("password").GetString());
            }
            from = new MailAddress(settings.GetProperty("from").GetString());
        }

        /// <summary>
        /// Returns null on a missing or unparsable settings file, a missing property, or an enabled
        /// flag that is absent or false.
        /// </summary>
        public static EmailBridgeServer? TryCreate(string appRoot)
        {
            try
            {
                using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(appRoot, SettingsFileName)));
                var root = settings.RootElement;
                return root.TryGetProperty("enabled", out var enabledValue) && enabledValue.GetBoolean()
                    ? new EmailBridgeServer(root)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        protected override void Handle(HttpListenerContext context)
        {
            // The CORS header is added before branching, so preflight, error and success responses
            // all carry it.
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            // Answers a CORS preflight with 204 and no body, without reading or sending anything.
            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
                context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                Respond(context, 204, "text/plain", new byte[0]);
                return;
            }

            MailMessage message;
            try
            {
                message = CreateMessage(context.Request.InputStream);
            }
            catch (Exception ex)
            {
                // Malformed JSON, a missing "to" or fileName, or bad base64 returns 400 with the
                // exception text.
                RespondJson(context, 400, ex.Message);
                return;
            }

            // Disposing the message after sending also disposes its attachments and their memory
            // streams.
            using (message)
            {
                try
                {
                    smtp.Send(message);
                }
                catch (Exception ex)
                {
                    // SMTP failures return 502 with the innermost exception's message.
                    RespondJson(context, 502, ex.GetBaseException().Message);
                    return;
                }
            }
            RespondJson(context, 200, null);
        }

        /// <summary>
        /// Reads the JSON body: "to" is required, while subject, body, isHtml and attachments are
        /// optional. isHtml counts only when it is present and true, and each attachment needs
        /// contentBase64 and fileName.
        /// </summary>
        private MailMessage CreateMessage(Stream body)
        {
            using var request = JsonDocument.Parse(body);
            var root = request.RootElement;
            var message = new MailMessage
            {
                From = from,
                Subject = root.TryGetProperty("subject", out var subjectValue) ? subjectValue.GetString() : null,
                Body = root.TryGetProperty("body", out var bodyValue) ? bodyValue.GetString() : null,
                IsBodyHtml = root.TryGetProperty("isHtml", out var isHtmlValue) && isHtmlValue.GetBoolean()
            };
            message.To.Add(root.GetProperty("to").GetString());
            if (root.TryGetProperty("attachments", out var attachments))
            {
                foreach (var attachment in attachments.EnumerateArray())
                {
                    var content = Convert.FromBase64String(attachment.GetProperty("contentBase64").GetString()!);
                    message.Attachments.Add(new Attachment(new MemoryStream(content), attachment.GetProperty("fileName").GetString()));
                }
            }
            return message;
        }

        private static void RespondJson(HttpListenerContext context, int statusCode, string? error)
        {
            // Success gives {"ok":true}; failures serialise to {"ok":false,"error":"..."}.
            var json = error == null ? "{\"ok\":true}" : JsonSerializer.Serialize(new { ok = false, error });
            Respond(context, statusCode, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }
    }

    internal sealed class JaldetecBrowserForm : Form
    {
        public JaldetecBrowserForm(string url)
        {
            Text = "Jaldetec BillSoft";
            ClientSize = new Size(1280, 800);
            // Setting Source below starts WebView2 initialisation implicitly; the handler only
            // reports a failure.
            var browser = new WebView2 { Dock = DockStyle.Fill };
            browser.CoreWebView2InitializationCompleted += (sender, e) =>
            {
                if (!e.IsSuccess)
                {
                    MessageBox.Show("The page cannot be shown: " + e.InitializationException?.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            browser.Source = new Uri(url);
            Controls.Add(browser);
        }
    }

    /// <summary>
    /// Keeps the process alive through a tray icon whose menu and double-click reopen the window,
    /// open the URL externally, or end the message loop.
    /// </summary>
    internal sealed class TrayAppContext : ApplicationContext
    {
        private readonly NotifyIcon trayIcon;

        public TrayAppContext(string url, Action showMainWindow)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, (sender, e) => showMainWindow());
            menu.Items.Add("Open in browser", null, (sender, e) => System.Diagnostics.Process.Start(url));
            menu.Items.Add("Exit", null, (sender, e) => ExitThread());
            trayIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "Jaldetec BillSoft",
                ContextMenuStrip = menu,
                Visible = true
            };
            trayIcon.DoubleClick += (sender, e) => showMainWindow();
        }

        /// <summary>
        /// Hides the icon before disposing it so it does not linger in the notification area after
        /// exit.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                trayIcon.Visible = false;
                trayIcon.ContextMenuStrip.Dispose();
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
