/*
 * Drives the real MainForm end to end. Each fact builds an App, which writes or deletes
 * config.json, shows a new form and waits for the engine's listening line. Everything runs on the
 * test thread, so Pump alternates a condition check with Application.DoEvents until the condition
 * holds or a deadline passes. App reaches the form's private fields and StopEngine by reflection,
 * so renaming them in MainForm breaks these facts only at run time. Engine-side actions go
 * straight to the engine's HTTP API through Post, and the shared Dashboard fixture keeps one file
 * server alive for the whole class.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using LeadScraperDesktop;
using Xunit;

// One test a job of ../shared/JOBS.md, through MainForm as Program starts it: the form is shown, its
// Shown handler starts the engine stand-in from whatsapp-service/ beside this exe, and each test
// presses the form's buttons and tray items and pumps the message loop until the result shows.
public class JobTests : IClassFixture<JobTests.Dashboard>
{
    /// <summary>
    /// Base of the engine API at its default port: Post appends paths such as "connect" or
    /// "scan/&lt;session&gt;", and probing "sessions" tells whether an engine is up.
    /// </summary>
    const string Engine = "http://localhost:3001/api/";
    /// <summary>
    /// The form opens /wa_campaigns.php under this root, which is also the page the fixture probes.
    /// </summary>
    const string DashboardUrl = "http://localhost:18080/leadScraperSaaS";
    /// <summary>
    /// The form reads config.json beside the exe, so App rewrites or deletes it before each form,
    /// and a later form in the same fact sees what an earlier one saved.
    /// </summary>
    static readonly string ConfigPath = Path.Combine(Application.StartupPath, "config.json");

    // The dashboard stand-in, stubs/leadScraperSaaS as copied beside this exe, served as the README says.
    public sealed class Dashboard : IDisposable
    {
        /// <summary>
        /// If something already answers on port 18080, server stays null and Dispose kills nothing;
        /// otherwise python3's http.server serves the exe's folder, started without the shell so
        /// the Process handle is the server itself.
        /// </summary>
        readonly Process server = Answers(DashboardUrl + "/wa_campaigns.php") ? null : Process.Start(new ProcessStartInfo("python3",
            "-m http.server 18080 --bind localhost --directory \"" + Application.StartupPath + "\"") { UseShellExecute = false });

        /// <summary>
        /// The server needs a moment to bind, so this waits up to Pump's default 12 seconds and
        /// fails every fact in the class if the page never answers.
        /// </summary>
        public Dashboard() { Assert.True(Pump(() => Answers(DashboardUrl + "/wa_campaigns.php"))); }

        public void Dispose() { server?.Kill(); }
    }

    /// <summary>
    /// Owns one MainForm for the length of a using block, from the engine's first listening line to
    /// its stop.
    /// </summary>
    sealed class App : IDisposable
    {
        public readonly MainForm Form;

        /// <summary>
        /// A null config deletes config.json so the form starts from its own defaults; any other
        /// string is written verbatim.
        /// </summary>
        public App(string config = null)
        {
            if (config == null) File.Delete(ConfigPath); else File.WriteAllText(ConfigPath, config);
            Form = new MainForm();
            Form.Show();
            // Every fact thus begins with a running engine; on timeout the assertion message is
            // the whole log.
            Assert.True(Pump(() => Log.Contains("listening on port")), Log);
        }

        /// <summary>
        /// A wrong name makes GetField return null and the call throw NullReferenceException; a
        /// wrong T throws InvalidCastException.
        /// </summary>
        public T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
        public string Text(string field) { return Get<Control>(field).Text; }
        public string Log { get { return Text("rtbLogs"); } }

        /// <summary>
        /// An unknown caption leaves Find returning null, so PerformClick throws
        /// NullReferenceException.
        /// </summary>
        public void Click(string text) { Find(Form, text).PerformClick(); }
        /// <summary>
        /// Items are matched by exact Text; First throws when none matches.
        /// </summary>
        public void Tray(string text) { Get<ContextMenuStrip>("trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick(); }

        static Button Find(Control parent, string text)
        {
            // Direct child buttons are checked before descending, so at each level a match among
            // the children wins over one nested under an earlier sibling.
            return parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
                ?? parent.Controls.Cast<Control>().Select(c => Find(c, text)).FirstOrDefault(b => b != null);
        }

        public void Dispose()
        {
            // Stopping the poll timer first keeps further poll ticks from firing while the engine
            // and form are taken down.
            Get<System.Windows.Forms.Timer>("pollTimer").Stop();
            // Left to its finalizer, Mono's tray icon fails at exit once the display link is gone.
            Get<NotifyIcon>("trayIcon").Dispose();
            // A Yes in the close dialog has already disposed the form and stopped the engine, so
            // nothing more is left to do.
            if (Form.IsDisposed) return;
            // StopEngine is private, so it is invoked by reflection to end the engine before the
            // form goes.
            typeof(MainForm).GetMethod("StopEngine", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null);
            // One second of pumping with a condition that never holds lets messages queued by
            // StopEngine run before disposal.
            Pump(() => false, 1);
            Form.Dispose();
        }
    }

    static bool Pump(Func<bool> done, int seconds = 12)
    {
        // done is checked before each round of DoEvents and a 20 ms sleep, so a condition already
        // true returns at once without pumping; 12 seconds allows roughly 600 rounds.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(20))
        {
            if (DateTime.Now > end) return false;
            Application.DoEvents();
        }
        return true;
    }

    // Presses a button of the message box that open() shows, and returns the box's caption.
    static string Answer(string button, Action open)
    {
        string caption = null;
        // A WinForms timer ticks on the UI thread, which keeps pumping inside the modal loop
        // open() enters, so the box is found and answered while open() has not yet returned.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // The first modal open form is taken as the box; until one appears the tick returns
            // and tries again 100 ms later.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (box == null) return;
            timer.Stop();
            caption = box.Text;
            // An & mnemonic is removed before comparing, so "No" matches "&No".
            box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        };
        timer.Start();
        open();
        // If open() returned without showing a modal box, the timer stops here and null is
        // returned.
        timer.Stop();
        return caption;
    }

    static bool Answers(string url)
    {
        // Any response that opens counts as reachable; a refused connection or an HTTP error
        // status throws WebException and counts as not.
        try { using (new WebClient().OpenRead(url)) return true; }
        catch (WebException) { return false; }
    }

    static string Post(string path, string json)
    {
        using (var web = new WebClient())
        {
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            // UploadString POSTs the body and returns the reply; an error status throws
            // WebException into the fact instead of returning.
            return web.UploadString(Engine + path, json);
        }
    }

    // What a phone does: scans the session's QR code once the engine shows one.
    static void Scan(string session, string name, string phone)
    {
        // The request is repeated for up to 12 seconds until the reply contains "success":true;
        // the JSON is built by concatenation, so name and phone must hold no quotes.
        Assert.True(Pump(() => Post("scan/" + session, "{\"pushname\":\"" + name + "\",\"phone\":\"" + phone + "\"}").Contains("\"success\":true")));
    }

    [Fact]
    public void StartReadsConfigPutsUpTrayStartsEngineAndTestsDashboard()
    {
        // The engine takes its port from PORT; the program polls the port that config.json names.
        Environment.SetEnvironmentVariable("PORT", "3002");
        // PORT is cleared in finally, so later facts' engines listen on 3001 again even after a
        // failed assertion.
        try
        {
            // The config is indented over several lines, so the form's reader must accept
            // formatted JSON.
            using (var app = new App("{\n  \"serverUrl\": \"" + DashboardUrl + "\",\n  \"port\": 3002,\n  \"sessionName\": \"shop_line\"\n}"))
            {
                Assert.Equal(DashboardUrl, app.Text("txtServerUrl"));
                Assert.Equal("shop_line", app.Text("txtSessionName"));
                Assert.True(app.Get<NotifyIcon>("trayIcon").Visible);
                Assert.Contains("LeadScraper Desktop App initialized.", app.Log);
                Assert.Contains("WhatsApp Engine spawned (PID: ", app.Log);
                Assert.Contains("listening on port 3002", app.Log);
                // Badge and connection status come from work that finishes after start, so both
                // are awaited rather than read once.
                Assert.True(Pump(() => app.Text("lblEngineBadge").StartsWith("● ENGINE ONLINE")), app.Text("lblEngineBadge"));
                Assert.True(Pump(() => app.Text("lblConnectionStatus") == "✔ Connected to Dashboard (HTTP 200)"), app.Text("lblConnectionStatus"));
            }
        }
        finally { Environment.SetEnvironmentVariable("PORT", null); }
    }

    [Fact]
    public void EngineButtonsAndTrayRestartEndAndSpawnNode()
    {
        using (var app = new App())
        {
            app.Click("Stop Engine");
            // The engine already refuses connections when the click returns, so stopping waits for
            // the process to end.
            Assert.False(Answers(Engine + "sessions"));
            Assert.Contains("Engine stopped.", app.Log);
            // App's start spawned the first engine; each press must add exactly one listening line
            // and one spawned line, so a restart leaving two engines or none shows as a count
            // mismatch, ending at 4.
            int spawned = 1;
            foreach (Action press in new Action[] { () => app.Click("Start Engine"), () => app.Click("Restart"), () => app.Tray("Restart Engine") })
            {
                press();
                spawned++;
                Assert.True(Pump(() => Regex.Matches(app.Log, "listening on port 3001").Count == spawned), app.Log);
                Assert.Equal(spawned, Regex.Matches(app.Log, @"WhatsApp Engine spawned \(PID: \d+\)").Count);
            }
            Assert.True(Answers(Engine + "sessions"));
        }
    }

    [Fact]
    public void BadgeStandsInTheHeaderAndFollowsThePolls()
    {
        using (var app = new App())
        {
            Label badge = app.Get<Label>("lblEngineBadge");
            Assert.True(Pump(() => badge.Text == "● ENGINE ONLINE (Port 3001)"), badge.Text);
            // The badge must lie wholly within its parent's client area, so a layout that pushes
            // it off the header fails here.
            Assert.True(badge.Parent.ClientRectangle.Contains(badge.Bounds), badge.Bounds + " is outside " + badge.Parent.ClientRectangle);
            // The engine dies by itself: only the next poll can tell.
            app.Get<Process>("nodeProcess").Kill();
            // Only the poll timer can notice this death, and the offline text carries no port.
            Assert.True(Pump(() => badge.Text == "● ENGINE OFFLINE"), badge.Text);
        }
    }

    [Fact]
    public void SaveWritesTheTrimmedUrlTestsItAndTheNextStartReadsIt()
    {
        using (var app = new App())
        {
            // The start's own test of the default URL is over first.
            Assert.True(Pump(() => app.Text("lblConnectionStatus") != "Testing connection..."));
            // Surrounding spaces are trimmed before saving, but the trailing slash is kept, as the
            // config check below shows.
            app.Get<TextBox>("txtServerUrl").Text = "  " + DashboardUrl + "/ ";
            app.Click("Save & Test Connection");
            Assert.Contains("\"serverUrl\": \"" + DashboardUrl + "/\"", File.ReadAllText(ConfigPath));
            Assert.True(Pump(() => app.Text("lblConnectionStatus") == "✔ Connected to Dashboard (HTTP 200)"), app.Text("lblConnectionStatus"));
            app.Get<TextBox>("txtSessionName").Text = "shop_line";
            // Nothing listens on 18081, so this save must report the failure instead of an HTTP
            // status.
            app.Get<TextBox>("txtServerUrl").Text = "http://localhost:18081/leadScraperSaaS";
            app.Click("Save & Test Connection");
            Assert.True(Pump(() => app.Text("lblConnectionStatus").StartsWith("✘ Cannot reach dashboard: ")), app.Text("lblConnectionStatus"));
        }
        // A fresh form reading the saved file shows the last URL and session name, even though
        // that URL could not be reached.
        using (var app = new App(File.ReadAllText(ConfigPath)))
        {
            Assert.Equal("http://localhost:18081/leadScraperSaaS", app.Text("txtServerUrl"));
            Assert.Equal("shop_line", app.Text("txtSessionName"));
        }
    }

    [Fact]
    public void OpenDashboardHandsTheCampaignsPageToTheBrowser()
    {
        // The trailing slash here must not double up when the page name is appended.
        using (var app = new App("{\"serverUrl\": \"" + DashboardUrl + "/\"}"))
        {
            app.Click("Open Dashboard");
            app.Tray("Open Web Dashboard");
            // Debian's Mono can't hand a URL to a browser, and says so; elsewhere the page opens.
            string opened = "Opened browser to: " + Regex.Escape(DashboardUrl + "/wa_campaigns.php") + "|Failed to open browser: ";
            // Two lines, one per press, whichever of the two outcomes the platform gives.
            Assert.Equal(2, Regex.Matches(app.Log, opened).Count);
        }
    }

    [Fact]
    public void ConnectShowsTheQrCodeThenTheScannedSessionsOwnName()
    {
        using (var app = new App())
        {
            // A blank name stops at a "Required" box before any request, so no "Requesting QR"
            // line is logged.
            app.Get<TextBox>("txtSessionName").Text = " ";
            Assert.Equal("Required", Answer("OK", () => app.Click("Connect / Scan QR")));
            Assert.DoesNotContain("Requesting QR", app.Log);

            // Another phone's session comes first in the engine's list.
            Post("connect", "{\"sessionId\":\"ana_phone\"}");
            app.Get<TextBox>("txtSessionName").Text = "my_personal";
            app.Click("Connect / Scan QR");
            Assert.True(Pump(() => app.Text("lblSessionInfo") == "Initializing session..."), app.Text("lblSessionInfo"));
            PictureBox picture = app.Get<PictureBox>("picQrCode");
            Assert.True(Pump(() => picture.Image != null), app.Text("lblSessionInfo"));
            Assert.Equal("Waiting for QR scan on your phone...", app.Text("lblSessionInfo"));
            // Kept to show after the scan that the picture was replaced rather than left in place.
            Image qr = picture.Image;

            // Ana scans first; the label must still show Bob, whose session is the form's.
            Scan("ana_phone", "Ana", "15550100001");
            Scan("my_personal", "Bob", "15550100002");
            Assert.True(Pump(() => app.Text("lblSessionInfo") == "✔ Connected: Bob (+15550100002)"), app.Text("lblSessionInfo"));
            Assert.NotSame(qr, picture.Image);
        }

        // An engine that is slow to hand out the QR code leaves the window responsive meanwhile.
        var engine = new HttpListener();
        // On port 3009, /api/sessions answers at once with a session waiting for a scan; every
        // other request is closed empty after 1.5 s on a pool thread, and the loop ends when
        // engine.Close makes GetContext throw.
        engine.Prefixes.Add("http://localhost:3009/api/");
        engine.Start();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                for (;;)
                {
                    HttpListenerContext call = engine.GetContext();
                    if (call.Request.Url.AbsolutePath == "/api/sessions")
                        using (var reply = new StreamWriter(call.Response.OutputStream)) reply.Write("[{\"sessionId\":\"my_personal\",\"status\":\"waiting_scan\"}]");
                    else
                        ThreadPool.QueueUserWorkItem(__ => { Thread.Sleep(1500); call.Response.Close(); });
                }
            }
            catch (Exception) { }
        });
        using (var app = new App("{\"port\": 3009}"))
        {
            var watch = Stopwatch.StartNew();
            long longest = 0;
            // Eight seconds of pumping with a condition that never holds, recording the longest
            // gap between two checks; a UI thread blocked on a 1.5 s request would push a gap past
            // 1000 ms.
            Pump(() => { longest = Math.Max(longest, watch.ElapsedMilliseconds); watch.Restart(); return false; }, 8);
            // The waiting text comes from the sessions reply even though the other requests only
            // close empty.
            Assert.Equal("Waiting for QR scan on your phone...", app.Text("lblSessionInfo"));
            Assert.True(longest < 1000, "The window froze for " + longest + " ms");
        }
        engine.Close();
    }

    [Fact]
    public void DisconnectAsksThenEndsTheSession()
    {
        using (var app = new App())
        {
            Post("connect", "{\"sessionId\":\"my_personal\"}");
            Scan("my_personal", "Bob", "15550100002");
            PictureBox picture = app.Get<PictureBox>("picQrCode");
            Assert.True(Pump(() => picture.Image != null), app.Text("lblSessionInfo"));

            // The "Confirm" caption shows a question came before anything happened, and No leaves
            // the session on the engine.
            Assert.Equal("Confirm", Answer("No", () => app.Click("Disconnect")));
            Assert.Contains("my_personal", new WebClient().DownloadString(Engine + "sessions"));
            Answer("Yes", () => app.Click("Disconnect"));
            Assert.True(Pump(() => picture.Image == null && app.Text("lblSessionInfo") == "Status: Disconnected"), app.Text("lblSessionInfo"));
            Assert.DoesNotContain("my_personal", new WebClient().DownloadString(Engine + "sessions"));
        }
    }

    [Fact]
    public void SendTestMessageReportsWhatTheEngineDid()
    {
        using (var app = new App())
        {
            TextBox message = app.Get<TextBox>("txtTestMsg");
            // A blank message is rejected before any request, with the result label set at once.
            message.Text = " ";
            app.Click("Send Test Message");
            Assert.Equal("Please enter phone and message.", app.Text("lblTestResult"));

            // Quotes in the message must survive the trip to the engine, as the last log check
            // shows.
            message.Text = "He said \"hi\"";
            // The session exists but is unscanned, so the engine refuses the send and its error
            // text follows "Failed: ".
            Post("connect", "{\"sessionId\":\"my_personal\"}");
            app.Click("Send Test Message");
            Assert.True(Pump(() => app.Text("lblTestResult").StartsWith("Failed: ")), app.Text("lblTestResult"));
            Assert.Contains("is not connected", app.Text("lblTestResult"));

            Scan("my_personal", "Bob", "15550100002");
            app.Click("Send Test Message");
            Assert.True(Pump(() => app.Text("lblTestResult") == "✔ Message sent successfully to +15550100000!"), app.Text("lblTestResult"));
            Assert.True(Pump(() => app.Log.Contains("sent to +15550100000: He said \"hi\"")), app.Log);
        }
    }

    [Fact]
    public void LogLinesCarryTheirTimeAndColourUntilCleared()
    {
        using (var app = new App())
        {
            RichTextBox box = app.Get<RichTextBox>("rtbLogs");
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\] LeadScraper Desktop App initialized\.", box.Text);
            box.Select(box.Text.IndexOf("LeadScraper Desktop"), 11);
            // The init message's first 11 characters must carry RGB(56, 189, 248); the timestamp
            // prefix lies outside the selection.
            Assert.Equal(Color.FromArgb(56, 189, 248).ToArgb(), box.SelectionColor.ToArgb());
            app.Click("Clear Logs");
            Assert.Equal("", box.Text);
        }
    }

    [Fact]
    public void TrayHidesAndRestoresAndClosingAsksWhatToDo()
    {
        using (var app = new App())
        {
            // Minimizing alone must hide the window to the tray.
            app.Form.WindowState = FormWindowState.Minimized;
            Assert.True(Pump(() => !app.Form.Visible));
            app.Tray("Open Window");
            Assert.True(Pump(() => app.Form.Visible && app.Form.WindowState == FormWindowState.Normal));

            // Cancel keeps the window, No only hides it while the engine keeps answering, and Yes
            // disposes the form and stops the engine, so App's Dispose returns early.
            Assert.Equal("Exit LeadScraper WhatsApp Engine", Answer("Cancel", app.Form.Close));
            Assert.True(app.Form.Visible);
            Answer("No", app.Form.Close);
            Assert.True(Pump(() => !app.Form.Visible));
            Assert.True(Answers(Engine + "sessions"));
            Answer("Yes", app.Form.Close);
            Assert.True(app.Form.IsDisposed);
            Assert.False(Answers(Engine + "sessions"));
        }
    }

    [Fact]
    public void ExitCompletelyStopsTheEngineAndEndsTheProgram()
    {
        // Exit Completely ends the whole process, so it runs in a child run of this test.
        if (Environment.GetEnvironmentVariable("LEADSCRAPER_EXIT_CHILD") == "1")
        {
            using (var app = new App()) app.Tray("Exit Completely");
            return;
        }
        // Starts this assembly under mono naming only this fact, with LEADSCRAPER_EXIT_CHILD set
        // so the child takes the branch above.
        var start = new ProcessStartInfo("mono", "\"" + Assembly.GetExecutingAssembly().Location + "\" -method JobTests." + nameof(ExitCompletelyStopsTheEngineAndEndsTheProgram))
            { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["LEADSCRAPER_EXIT_CHILD"] = "1";
        using (Process child = Process.Start(start))
        {
            // Output is read to the end before waiting, so a full pipe cannot stall the child.
            string output = child.StandardOutput.ReadToEnd();
            Assert.True(child.WaitForExit(30000));
            Assert.Equal(0, child.ExitCode);
            // Exit code 0 with no "Total:" line in the output shows the child ended from inside
            // the fact, and the engine must be gone too.
            Assert.DoesNotContain("Total:", output);
            Assert.False(Answers(Engine + "sessions"));
        }
    }
}
