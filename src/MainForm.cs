/*
 * Runs a Windows Forms window and tray icon that start a local Node.js process running server.js,
 * watch it over HTTP on localhost, and pass WhatsApp session commands to it. A UI-thread timer
 * queues a pool-thread GET of /api/sessions every 2.5 seconds. Its reply sets the engine badge
 * and, through ProcessSessionStatus, the session label and the picture box. The box shows either a
 * QR image fetched from /api/qr or a drawn connected badge. The connect, disconnect, send and
 * dashboard-test actions each do their HTTP work on a pool thread and hand results back with
 * BeginInvoke. Settings come from config.json before the controls are built, and lastRenderedQr is
 * shared by the paths that change the picture so the same image is not drawn twice.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;

namespace LeadScraperDesktop
{
    /// <summary>
    /// Holds all of the application's state: the child engine process, the loaded settings and
    /// every control. It stays alive while the window is hidden in the tray, so the engine and
    /// polling keep running until an exit path calls StopEngine.
    /// </summary>
    public class MainForm : Form
    {
        // UI Theme colors
        private Color colorBg = Color.FromArgb(15, 23, 42); // dark slate bg
        private Color colorCard = Color.FromArgb(30, 41, 59); // slate card
        private Color colorBorder = Color.FromArgb(51, 65, 85); // slate border
        private Color colorText = Color.FromArgb(248, 250, 252); // white text
        private Color colorMuted = Color.FromArgb(148, 163, 184); // gray text
        private Color colorGreen = Color.FromArgb(34, 197, 94); // green
        private Color colorCyan = Color.FromArgb(56, 189, 248); // cyan
        private Color colorRed = Color.FromArgb(239, 68, 68); // red

        // UI Components
        private Label lblEngineBadge;
        /// <summary>
        /// Edited by the user. Its text reaches currentServerUrl only when the save button is
        /// clicked.
        /// </summary>
        private TextBox txtServerUrl;
        private Label lblConnectionStatus;
        private TextBox txtSessionName;
        private PictureBox picQrCode;
        private Label lblSessionInfo;
        private TextBox txtTestPhone;
        private TextBox txtTestMsg;
        private Label lblTestResult;
        private RichTextBox rtbLogs;

        // Tray & Timers
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread; the network work is pushed off
        /// that thread inside the handler.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;

        // Node process
        private Process nodeProcess = null;
        /// <summary>
        /// Set in the constructor to config.json in the executable's folder; LoadConfig and
        /// SaveConfig both use this one path.
        /// </summary>
        private string configPath;
        /// <summary>
        /// Default dashboard address, replaced by LoadConfig when the file has a serverUrl entry
        /// and by the save button later.
        /// </summary>
        private string currentServerUrl = "http://localhost/leadScraperSaaS";
        /// <summary>
        /// Every localhost engine URL in this class is built from this value. It can come from
        /// config.json, but no control edits it.
        /// </summary>
        private int currentPort = 3001; // Default port for our node engine
        /// <summary>
        /// Only seeds the session text box. After start-up every request reads the box instead, so
        /// this field can differ from what is in use.
        /// </summary>
        private string currentSession = "my_personal";
        /// <summary>
        /// Records what the picture box shows: "" for nothing, "READY_GRAPHIC" for the connected
        /// badge, or the base64 text of the QR image on screen. Comparing against it lets repeated
        /// polls skip redrawing an unchanged image.
        /// </summary>
        private string lastRenderedQr = "";
        private bool isEngineOnline = false;

        /// <summary>
        /// The order matters. LoadConfig runs before BuildUI so the text boxes start with the saved
        /// URL and session name. Building the log box before anything logs is why start-up logging
        /// waits for Shown.
        /// </summary>
        public MainForm()
        {
            this.Text = "LeadScraper - WhatsApp Local Engine";
            this.Size = new Size(880, 720);
            this.MinimumSize = new Size(820, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = colorBg;
            this.ForeColor = colorText;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            
            // Application.StartupPath is the executable's folder, so settings travel with the
            // install rather than the working directory.
            configPath = Path.Combine(Application.StartupPath, "config.json");
            // Must run before BuildUI. Otherwise the text boxes would be filled from the defaults
            // instead of the file.
            LoadConfig();
            
            InitializeTray();
            BuildUI();
            
            // Handle events
            this.FormClosing += MainForm_FormClosing;
            this.Resize += MainForm_Resize;
            
            // Polling timer to check session status
            pollTimer = new System.Windows.Forms.Timer();
            // 2500 ms between polls. The poll's own HTTP timeout is 2000 ms, so a timed-out
            // request usually finishes before the next tick.
            pollTimer.Interval = 2500;
            pollTimer.Tick += PollTimer_Tick;
            pollTimer.Start();
            
            // Start up
            this.Shown += (s, e) => {
                // Shown fires after the handle and every control exist. AppendLog and the Invoke
                // calls in ProcessSessionStatus both need that handle.
                AppendLog("LeadScraper Desktop App initialized.", colorCyan);
                AppendLog("Checking WhatsApp engine status...", colorMuted);
                // StartEngine returns as soon as the process is spawned, not when it is listening.
                // The badge only turns online once a later poll gets a reply.
                StartEngine();
                TestServerConnection();
            };
        }

        /// <summary>
        /// Builds the tray menu and icon. Because they outlive the hidden window, the user can
        /// restore the window or exit from here while it is minimized to the tray.
        /// </summary>
        private void InitializeTray()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open Window", null, (s, e) => { RestoreFromTray(); });
            trayMenu.Items.Add("Open Web Dashboard", null, (s, e) => { OpenWebDashboard(); });
            trayMenu.Items.Add("Restart Engine", null, (s, e) => { RestartEngine(); });
            trayMenu.Items.Add("-");
            // Environment.Exit ends the process without raising FormClosing, so the tray icon is
            // hidden and the engine is stopped here first.
            trayMenu.Items.Add("Exit Completely", null, (s, e) => {
                trayIcon.Visible = false;
                StopEngine();
                Environment.Exit(0);
            });

            // Simple green circle bitmap for tray icon
            Bitmap iconBmp = new Bitmap(16, 16);
            // Draws a 14-pixel green circle inset one pixel inside the 16x16 bitmap, leaving the
            // corners transparent.
            using (Graphics g = Graphics.FromImage(iconBmp))
            {
                g.Clear(Color.Transparent);
                using (Brush b = new SolidBrush(colorGreen))
                {
                    g.FillEllipse(b, 1, 1, 14, 14);
                }
            }
            
            trayIcon = new NotifyIcon();
            trayIcon.Text = "LeadScraper WhatsApp Engine";
            // GetHicon turns the drawn bitmap into a native icon handle, which Icon.FromHandle
            // wraps for the tray.
            trayIcon.Icon = Icon.FromHandle(iconBmp.GetHicon());
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            
            // Double-clicking the tray icon follows the same restore path as the menu's Open
            // Window item.
            trayIcon.DoubleClick += (s, e) => { RestoreFromTray(); };
        }

        /// <summary>
        /// Lays out every control with fixed pixel positions sized for the 880x720 starting window.
        /// Anchors let the URL card, the right-hand card and the log card stretch when the window
        /// is resized.
        /// </summary>
        private void BuildUI()
        {
            // 1. Header panel
            Panel pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 65,
                Padding = new Padding(20, 12, 20, 10),
                BackColor = colorBg
            };
            // Added first, so the panel is docked to the form's width before the badge is anchored
            // to its right edge.
            this.Controls.Add(pnlHeader);
            
            Label lblTitle = new Label
            {
                Text = "LeadScraper WhatsApp Engine",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = colorCyan,
                AutoSize = true,
                Location = new Point(18, 10)
            };
            pnlHeader.Controls.Add(lblTitle);
            
            Label lblSub = new Label
            {
                Text = "Local WhatsApp Web Automation Bridge for SaaS Outreach",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = colorMuted,
                AutoSize = true,
                Location = new Point(20, 36)
            };
            pnlHeader.Controls.Add(lblSub);

            // Starts gold while nothing is known. UpdateEngineStatus replaces the text and both
            // colors after the first poll. With the right anchor, it stays the same distance from
            // the header's right edge as the window widens.
            lblEngineBadge = new Label
            {
                Text = "● CHECKING ENGINE...",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.Gold,
                BackColor = Color.FromArgb(50, 45, 20),
                Padding = new Padding(10, 6, 10, 6),
                AutoSize = true,
                Location = new Point(620, 18),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            pnlHeader.Controls.Add(lblEngineBadge);

            // 2. Dashboard Connection panel
            Panel pnlConn = CreateCardPanel(18, 75, 825, 75);
            // Left and Right anchors make this card widen with the window while its controls keep
            // their positions.
            pnlConn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            
            Label lblServerTitle = new Label
            {
                Text = "SaaS Web Dashboard URL (Local or Live Server):",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = colorMuted,
                Location = new Point(15, 10),
                AutoSize = true
            };
            pnlConn.Controls.Add(lblServerTitle);
            
            txtServerUrl = new TextBox
            {
                Text = currentServerUrl,
                Font = new Font("Segoe UI", 9.5f),
                BackColor = colorBg,
                ForeColor = colorText,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(15, 32),
                Size = new Size(420, 26)
            };
            pnlConn.Controls.Add(txtServerUrl);
            
            Button btnSaveUrl = CreateButton("Save & Test Connection", colorCyan, Color.FromArgb(12, 74, 110));
            btnSaveUrl.Location = new Point(445, 30);
            btnSaveUrl.Size = new Size(170, 30);
            // Trims the URL, saves all settings and then tests the new address. SaveConfig also
            // writes the session box's current text.
            btnSaveUrl.Click += (s, e) => {
                currentServerUrl = txtServerUrl.Text.Trim();
                SaveConfig();
                TestServerConnection();
            };
            pnlConn.Controls.Add(btnSaveUrl);
            
            Button btnOpenDash = CreateButton("Open Dashboard", colorGreen, Color.FromArgb(20, 83, 45));
            btnOpenDash.Location = new Point(625, 30);
            btnOpenDash.Size = new Size(140, 30);
            btnOpenDash.Click += (s, e) => { OpenWebDashboard(); };
            pnlConn.Controls.Add(btnOpenDash);
            
            // Placed on the title row at x=340, to the right of the card's heading label.
            lblConnectionStatus = new Label
            {
                Text = "Ready to connect",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = colorMuted,
                Location = new Point(340, 10),
                AutoSize = true
            };
            pnlConn.Controls.Add(lblConnectionStatus);

            this.Controls.Add(pnlConn);

            // 3. WhatsApp Session Panel
            Panel pnlLeft = CreateCardPanel(18, 160, 405, 300);
            // Anchored only Top and Left, so this card keeps its 405-pixel width when the window
            // grows.
            pnlLeft.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            
            Label lblLeftTitle = new Label
            {
                Text = "📱 WhatsApp Device Connection",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = colorGreen,
                Location = new Point(15, 12),
                AutoSize = true
            };
            pnlLeft.Controls.Add(lblLeftTitle);
            
            Label lblSessionTitle = new Label
            {
                Text = "Session:",
                Font = new Font("Segoe UI", 9f),
                ForeColor = colorMuted,
                Location = new Point(15, 42),
                AutoSize = true
            };
            pnlLeft.Controls.Add(lblSessionTitle);
            
            txtSessionName = new TextBox
            {
                Text = currentSession,
                Font = new Font("Segoe UI", 9.5f),
                BackColor = colorBg,
                ForeColor = colorText,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(75, 40),
                Size = new Size(130, 26)
            };
            pnlLeft.Controls.Add(txtSessionName);
            
            Button btnConnect = CreateButton("Connect / Scan QR", colorGreen, Color.FromArgb(20, 83, 45));
            btnConnect.Location = new Point(215, 38);
            btnConnect.Size = new Size(170, 29);
            // Only asks the engine to open a session. The QR image appears later, when a poll
            // reports waiting_scan.
            btnConnect.Click += (s, e) => { ConnectWhatsAppSession(); };
            pnlLeft.Controls.Add(btnConnect);
            
            picQrCode = new PictureBox
            {
                Location = new Point(100, 78),
                Size = new Size(200, 180),
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = colorBg
            };
            // Draws the hint only while no image is set, so assigning null to Image brings the
            // hint back.
            picQrCode.Paint += (s, e) =>
            {
                if (picQrCode.Image == null)
                {
                    string text = "Click 'Connect' to\ngenerate WhatsApp QR";
                    using (Font f = new Font("Segoe UI", 9f))
                    using (Brush b = new SolidBrush(colorMuted))
                    {
                        StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        e.Graphics.DrawString(text, f, b, new RectangleF(0, 0, picQrCode.Width, picQrCode.Height), sf);
                    }
                }
            };
            pnlLeft.Controls.Add(picQrCode);

            // Written on the UI thread by ProcessSessionStatus after each poll, and directly by
            // ConnectWhatsAppSession.
            lblSessionInfo = new Label
            {
                Text = "Status: Disconnected",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = colorMuted,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(15, 265),
                Size = new Size(270, 24)
            };
            pnlLeft.Controls.Add(lblSessionInfo);
            
            // Asks for confirmation before sending the disconnect request.
            Button btnDisconnect = CreateButton("Disconnect", colorRed, Color.FromArgb(127, 29, 29));
            btnDisconnect.Location = new Point(295, 262);
            btnDisconnect.Size = new Size(95, 28);
            btnDisconnect.Click += (s, e) => { DisconnectWhatsAppSession(); };
            pnlLeft.Controls.Add(btnDisconnect);

            this.Controls.Add(pnlLeft);

            // 4. Engine Controls & Test Message Panel
            Panel pnlRight = CreateCardPanel(435, 160, 408, 300);
            // This card's right edge follows the window, so it takes any extra width.
            pnlRight.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            
            Label lblRightTitle = new Label
            {
                Text = "⚡ Engine Controls & Quick Test",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = colorCyan,
                Location = new Point(15, 12),
                AutoSize = true
            };
            pnlRight.Controls.Add(lblRightTitle);
            
            // Engine Buttons
            Button btnStart = CreateButton("Start Engine", colorGreen, Color.FromArgb(20, 83, 45));
            btnStart.Location = new Point(15, 40);
            btnStart.Size = new Size(115, 30);
            // StartEngine guards against a second process, so pressing this while the engine runs
            // only logs a note.
            btnStart.Click += (s, e) => { StartEngine(); };
            pnlRight.Controls.Add(btnStart);
            
            Button btnStop = CreateButton("Stop Engine", colorRed, Color.FromArgb(127, 29, 29));
            btnStop.Location = new Point(140, 40);
            btnStop.Size = new Size(115, 30);
            btnStop.Click += (s, e) => { StopEngine(); };
            pnlRight.Controls.Add(btnStop);
            
            Button btnRestart = CreateButton("Restart", colorMuted, colorBorder);
            btnRestart.Location = new Point(265, 40);
            btnRestart.Size = new Size(115, 30);
            // Runs StopEngine, a fixed pause and StartEngine in sequence on the UI thread.
            btnRestart.Click += (s, e) => { RestartEngine(); };
            pnlRight.Controls.Add(btnRestart);
            
            Label lblTestTitle = new Label
            {
                Text = "Send Test Message directly from this PC:",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = colorMuted,
                Location = new Point(15, 85),
                AutoSize = true
            };
            pnlRight.Controls.Add(lblTestTitle);
            
            Label lblPhoneT = new Label
            {
                Text = "Phone:",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = colorMuted,
                Location = new Point(15, 110),
                AutoSize = true
            };
            pnlRight.Controls.Add(lblPhoneT);
            
            txtTestPhone = new TextBox
            {
                Text = "+15550100000",
                Font = new Font("Segoe UI", 9f),
                BackColor = colorBg,
                ForeColor = colorText,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(65, 108),
                Size = new Size(315, 24)
            };
            pnlRight.Controls.Add(txtTestPhone);
            
            Label lblMsgT = new Label
            {
                Text = "Message:",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = colorMuted,
                Location = new Point(15, 140),
                AutoSize = true
            };
            pnlRight.Controls.Add(lblMsgT);
            
            // Multiline, so Enter inserts a Windows line break; SendTestMessage converts those
            // breaks before building the request.
            txtTestMsg = new TextBox
            {
                Text = "Hello! This is a test message from LeadScraper Local Desktop Engine.",
                Font = new Font("Segoe UI", 9f),
                BackColor = colorBg,
                ForeColor = colorText,
                BorderStyle = BorderStyle.FixedSingle,
                Multiline = true,
                Location = new Point(15, 162),
                Size = new Size(365, 60)
            };
            pnlRight.Controls.Add(txtTestMsg);
            
            Button btnSendTest = CreateButton("Send Test Message", colorCyan, Color.FromArgb(12, 74, 110));
            btnSendTest.Location = new Point(15, 230);
            btnSendTest.Size = new Size(365, 32);
            // Validates the phone and message boxes first, then does the network send off the UI
            // thread.
            btnSendTest.Click += (s, e) => { SendTestMessage(); };
            pnlRight.Controls.Add(btnSendTest);
            
            // Shows the outcome of the last test send: a validation message, progress, success or
            // the server's raw reply.
            lblTestResult = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = colorMuted,
                Location = new Point(15, 268),
                Size = new Size(365, 22)
            };
            pnlRight.Controls.Add(lblTestResult);

            this.Controls.Add(pnlRight);

            // 5. Logs panel
            Panel pnlBottom = CreateCardPanel(18, 470, 825, 195);
            // Anchored on all four sides, so the whole vertical growth of the window goes to the
            // log area.
            pnlBottom.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            
            Label lblLogsTitle = new Label
            {
                Text = "📋 Live Activity Logs (Real-time):",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = colorMuted,
                Location = new Point(15, 10),
                AutoSize = true
            };
            pnlBottom.Controls.Add(lblLogsTitle);
            
            Button btnClearLogs = CreateButton("Clear Logs", colorMuted, colorBorder);
            btnClearLogs.Location = new Point(720, 6);
            btnClearLogs.Size = new Size(90, 24);
            btnClearLogs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Clears only the on-screen history; nothing is written to disk.
            btnClearLogs.Click += (s, e) => { rtbLogs.Clear(); };
            pnlBottom.Controls.Add(btnClearLogs);
            
            // Read-only so users cannot edit history. AppendLog moves the selection itself to
            // color each part of a line.
            rtbLogs = new RichTextBox
            {
                Location = new Point(15, 35),
                Size = new Size(795, 145),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(2, 6, 23),
                ForeColor = Color.FromArgb(52, 211, 153),
                Font = new Font("Consolas", 9f),
                BorderStyle = BorderStyle.None,
                ReadOnly = true
            };
            pnlBottom.Controls.Add(rtbLogs);

            this.Controls.Add(pnlBottom);
        }

        /// <summary>
        /// Returns an unplaced card panel; the caller adds it to the form. The Paint handler
        /// redraws its border on every repaint.
        /// </summary>
        private Panel CreateCardPanel(int x, int y, int w, int h)
        {
            Panel pnl = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = colorCard
            };
            pnl.Paint += (s, e) => {
                using (Pen p = new Pen(colorBorder, 1f))
                {
                    // DrawRectangle covers width+1 by height+1 pixels. Subtracting one keeps the
                    // right and bottom edges visible; for a width of 825 the outline runs from x=0
                    // to x=824.
                    e.Graphics.DrawRectangle(p, 0, 0, pnl.Width - 1, pnl.Height - 1);
                }
            };
            return pnl;
        }

        /// <summary>
        /// Gives every button a flat style whose one-pixel border uses the same color as its text.
        /// </summary>
        private Button CreateButton(string text, Color fore, Color back)
        {
            return new Button
            {
                Text = text,
                ForeColor = fore,
                BackColor = back,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = fore, BorderSize = 1 },
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Can be called from any thread; pool threads and process output handlers both call it
        /// directly.
        /// </summary>
        public void AppendLog(string msg, Color col)
        {
            if (this.InvokeRequired)
            {
                // Posts the same call to the UI thread and returns at once. Lines therefore appear
                // in the order they were posted, not when the worker continues.
                this.BeginInvoke((Action)(() => AppendLog(msg, col)));
                return;
            }
            
            // Uses local time with hours, minutes and seconds only, so entries from different days
            // are not told apart.
            string ts = DateTime.Now.ToString("HH:mm:ss");
            // Moving the caret to the end with no selection makes SelectionColor apply to the text
            // appended next, not to existing text.
            rtbLogs.SelectionStart = rtbLogs.TextLength;
            rtbLogs.SelectionLength = 0;
            
            // The timestamp gets a fixed gray, then the color switches for the message itself.
            rtbLogs.SelectionColor = Color.FromArgb(100, 116, 139);
            rtbLogs.AppendText("[" + ts + "] ");
            
            rtbLogs.SelectionColor = col;
            rtbLogs.AppendText(msg + "\r\n");
            
            rtbLogs.ScrollToCaret();
            
            // Past 2500 lines the oldest text is trimmed. Select counts characters, not lines, so
            // each trim removes the first 1000 characters; with lines of about 50 characters that
            // is roughly 20 lines.
            if (rtbLogs.Lines.Length > 2500)
            {
                rtbLogs.Select(0, 1000);
                rtbLogs.SelectedText = "";
            }
        }

        /// <summary>
        /// Reads three values with regular expressions rather than a JSON parser. Any key that is
        /// missing or does not match keeps its field default, and any exception leaves all
        /// remaining defaults in place.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    // The value cannot contain a double quote. With an escaped quote inside, the
                    // match stops at the backslash before it and keeps only the text before it.
                    Match m = Regex.Match(json, "\"serverUrl\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success) currentServerUrl = m.Groups[1].Value;
                    
                    Match mp = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)");
                    // On failure, TryParse still writes its out argument. For example, a port of
                    // 99999999999 overflows int, so currentPort becomes 0.
                    if (mp.Success) int.TryParse(mp.Groups[1].Value, out currentPort);
                    
                    Match ms = Regex.Match(json, "\"sessionName\"\\s*:\\s*\"([^\"]+)\"");
                    if (ms.Success) currentSession = ms.Groups[1].Value;
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites the whole file each time with text built by concatenation. The session name
        /// comes from the text box, not currentSession. The two boolean keys are always written
        /// true, and LoadConfig does not read them.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                string json = "{\n" +
                    "  \"serverUrl\": \"" + currentServerUrl + "\",\n" +
                    "  \"port\": " + currentPort + ",\n" +
                    "  \"sessionName\": \"" + txtSessionName.Text.Trim() + "\",\n" +
                    "  \"autoStart\": true,\n" +
                    "  \"minimizeToTray\": true\n" +
                    "}\n";
                File.WriteAllText(configPath, json);
                AppendLog("Config saved to config.json", colorCyan);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the new URL still stays in memory for this run.
                AppendLog("Failed to save config: " + ex.Message, colorRed);
            }
        }

        /// <summary>
        /// Spawns node with server.js unless the earlier process is still running. Output from the
        /// process is streamed into the log, and any failure to find the script or launch returns
        /// after logging.
        /// </summary>
        private void StartEngine()
        {
            // A process object that has exited is replaced, so Start works again after the engine
            // crashes.
            if (nodeProcess != null && !nodeProcess.HasExited)
            {
                AppendLog("Engine process is already active.", colorMuted);
                return;
            }

            // Looks for node in this order: beside the executable, then the default install
            // folder, then the bare name "node".
            string nodeExe = Path.Combine(Application.StartupPath, "node.exe");
            if (!File.Exists(nodeExe))
            {
                nodeExe = @"C:\Program Files\nodejs\node.exe";
            }
            if (!File.Exists(nodeExe))
            {
                // With UseShellExecute false, a bare file name is searched on PATH when the
                // process starts. If it is not found there, Start throws and the catch below logs
                // it.
                nodeExe = "node"; // PATH fallback
            }

            // Looks for the script in three places: the app folder, a whatsapp-service subfolder,
            // and a whatsapp-service folder beside the app folder.
            string serverJs = Path.Combine(Application.StartupPath, "server.js");
            if (!File.Exists(serverJs))
            {
                serverJs = Path.Combine(Application.StartupPath, "whatsapp-service", "server.js");
            }
            if (!File.Exists(serverJs))
            {
                serverJs = Path.Combine(Application.StartupPath, "..", "whatsapp-service", "server.js");
            }

            if (!File.Exists(serverJs))
            {
                AppendLog("ERROR: server.js not found in application directory!", colorRed);
                return;
            }

            AppendLog("Starting WhatsApp Engine via " + Path.GetFileName(nodeExe) + "...", colorCyan);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = nodeExe;
                // Quoted so a script path containing spaces reaches node as one argument.
                psi.Arguments = "\"" + serverJs + "\"";
                // Running in the script's own folder makes relative paths inside server.js resolve
                // beside it.
                psi.WorkingDirectory = Path.GetDirectoryName(serverJs);
                // Output can only be redirected when the shell is not used to start the process.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                nodeProcess = new Process();
                nodeProcess.StartInfo = psi;
                // Output handlers run on pool threads, one line per event. A null Data marks the
                // end of the stream and is skipped along with empty lines.
                nodeProcess.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        AppendLog(e.Data, colorGreen);
                    }
                };
                // Standard error lines are logged in gold rather than red, so warnings do not read
                // as failures.
                nodeProcess.ErrorDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        AppendLog(e.Data, Color.Gold);
                    }
                };
                
                // Handlers are attached before Start, and BeginOutputReadLine and
                // BeginErrorReadLine can only be called after it.
                nodeProcess.Start();
                nodeProcess.BeginOutputReadLine();
                nodeProcess.BeginErrorReadLine();
                
                AppendLog("WhatsApp Engine spawned (PID: " + nodeProcess.Id + ")", colorGreen);
            }
            catch (Exception ex)
            {
                AppendLog("Failed to start WhatsApp Engine: " + ex.Message, colorRed);
            }
        }

        /// <summary>
        /// Ends the spawned engine and marks the badge offline. A second step handles the case
        /// where Kill failed. Every error is swallowed, so this can be called when no engine is
        /// running.
        /// </summary>
        private void StopEngine()
        {
            AppendLog("Stopping WhatsApp Engine...", colorMuted);
            try
            {
                if (nodeProcess != null && !nodeProcess.HasExited)
                {
                    nodeProcess.Kill();
                    // Waits at most two seconds, then drops the reference even if the process has
                    // not yet been reported as exited.
                    nodeProcess.WaitForExit(2000);
                    // Left unchanged when Kill throws, which is what lets the taskkill block below
                    // see the still-running process.
                    nodeProcess = null;
                }
            }
            catch { }
            
            try
            {
                // If Kill failed, this ends the engine this app started, with its child processes,
                // and never another program's node.exe.
                if (nodeProcess != null && !nodeProcess.HasExited)
                {
                    Process k = Process.Start(new ProcessStartInfo() { FileName = "cmd.exe", Arguments = "/c taskkill /f /t /pid " + nodeProcess.Id, CreateNoWindow = true, UseShellExecute = false });
                    // Waits up to one second for taskkill itself, not for the engine's exit.
                    if (k != null) k.WaitForExit(1000);
                }
            }
            catch { }
            
            // Sets the badge offline right away. If the engine still answers, the next poll turns
            // it back online.
            UpdateEngineStatus(false);
            AppendLog("Engine stopped.", colorMuted);
        }

        /// <summary>
        /// Called from a button or the tray menu, so the one-way pause runs on the UI thread and
        /// the window does not respond for those 1.2 seconds.
        /// </summary>
        private void RestartEngine()
        {
            AppendLog("Restarting WhatsApp Engine...", colorCyan);
            StopEngine();
            Thread.Sleep(1200);
            StartEngine();
        }

        /// <summary>
        /// Shows whether the last poll reached the engine.
        /// </summary>
        private void UpdateEngineStatus(bool online)
        {
            // Set on the calling thread before marshaling. The call queued with BeginInvoke
            // assigns the same value again.
            isEngineOnline = online;
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => UpdateEngineStatus(online)));
                return;
            }
            
            if (online)
            {
                // The port shown is the one being polled, taken from currentPort.
                lblEngineBadge.Text = "● ENGINE ONLINE (Port " + currentPort + ")";
                lblEngineBadge.ForeColor = colorGreen;
                lblEngineBadge.BackColor = Color.FromArgb(20, 83, 45);
            }
            else
            {
                lblEngineBadge.Text = "● ENGINE OFFLINE";
                lblEngineBadge.ForeColor = colorRed;
                lblEngineBadge.BackColor = Color.FromArgb(127, 29, 29);
            }
        }

        /// <summary>
        /// Fires on the UI thread and moves the request onto a pool thread. A tick starts a new
        /// request whether or not the previous one has finished.
        /// </summary>
        private void PollTimer_Tick(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // The engine is always reached on localhost, whatever dashboard URL is
                    // configured.
                    string url = "http://localhost:" + currentPort + "/api/sessions";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 2000;
                    // GetResponse throws for refused connections, timeouts and error status codes,
                    // and every one of those lands in the catch as offline.
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                    {
                        string resp = reader.ReadToEnd();
                        // Marks the engine online before parsing, so a reachable engine shows
                        // online even when no session matches.
                        UpdateEngineStatus(true);
                        // Still on the pool thread here. ProcessSessionStatus does its own
                        // marshaling for each control it touches.
                        ProcessSessionStatus(resp);
                    }
                }
                catch
                {
                    // Any failure, including an error thrown while processing the reply, marks the
                    // engine offline.
                    UpdateEngineStatus(false);
                }
            });
        }

        /// <summary>
        /// Finds the entry for the session named in the text box inside the engine's session list.
        /// It then updates the status label and picture box to match, all through the UI thread.
        /// </summary>
        private void ProcessSessionStatus(string json)
        {
            // This runs on a pool thread, so the box is read on the UI thread.
            string session = ((string)this.Invoke((Func<string>)(() => txtSessionName.Text))).Trim();
            // An empty box falls back to my_personal, so polling always looks for some session.
            if (string.IsNullOrEmpty(session)) session = "my_personal";
            
            // Builds a pattern that needs "sessionId" with the exact session name, then "status",
            // inside the same flat braces, because [^}]* cannot cross a closing brace. For example
            // {"sessionId":"my_personal","status":"ready"} yields "ready", but a status placed
            // before the sessionId, or after a nested object, is not found and the session shows
            // as disconnected. The match spans that session's whole flat entry, so its pushname
            // and phone are read from it rather than from another session's.
            string pattern = "[^{}]*\"sessionId\"\\s*:\\s*\"" + Regex.Escape(session) + "\"[^}]*\"status\"\\s*:\\s*\"([^\"]+)\"[^}]*";
            Match m = Regex.Match(json, pattern);
            if (m.Success)
            {
                // Group 1 holds the text between the quotes after "status", for example ready.
                string status = m.Groups[1].Value;
                // Queued without waiting. The closure keeps the match object, which is read later
                // on the UI thread.
                this.BeginInvoke((Action)(() =>
                {
                    if (status == "ready")
                    {
                        // Searched only within this session's matched entry, so another session's
                        // name or number is never shown.
                        Match pushname = Regex.Match(m.Value, "\"pushname\"\\s*:\\s*\"([^\"]+)\"");
                        Match phone = Regex.Match(m.Value, "\"phone\"\\s*:\\s*\"([^\"]+)\"");
                        // A missing pushname shows as User, and a missing phone leaves the
                        // brackets empty, as "(+)".
                        string pn = pushname.Success ? pushname.Groups[1].Value : "User";
                        string ph = phone.Success ? phone.Groups[1].Value : "";
                        
                        lblSessionInfo.Text = "✔ Connected: " + pn + " (+" + ph + ")";
                        lblSessionInfo.ForeColor = colorGreen;
                        
                        // Draws the badge only on the first ready poll. Later ready polls find
                        // READY_GRAPHIC and leave the picture alone.
                        if (lastRenderedQr != "READY_GRAPHIC")
                        {
                            picQrCode.Image = CreateConnectedBadge(pn, ph);
                            lastRenderedQr = "READY_GRAPHIC";
                        }
                    }
                    else if (status == "waiting_scan")
                    {
                        // Each waiting_scan poll also queues a QR fetch. FetchQrCode redraws only
                        // when the image text differs from the last one drawn.
                        lblSessionInfo.Text = "Waiting for QR scan on your phone...";
                        lblSessionInfo.ForeColor = Color.Gold;
                        // This runs once per poll for as long as the session waits for a scan. The
                        // request goes to the thread pool, so the window does not freeze meanwhile.
                        ThreadPool.QueueUserWorkItem(state => FetchQrCode(session));
                    }
                    else if (status == "connecting")
                    {
                        lblSessionInfo.Text = "Initializing session...";
                        lblSessionInfo.ForeColor = colorCyan;
                    }
                    else
                    {
                        // Any other status is shown as it arrives; a status of closed, for
                        // example, reads "Status: closed".
                        lblSessionInfo.Text = "Status: " + status;
                        lblSessionInfo.ForeColor = colorMuted;
                    }
                }));
            }
            else
            {
                // No entry for this session counts as disconnected.
                this.BeginInvoke((Action)(() =>
                {
                    lblSessionInfo.Text = "Status: Disconnected";
                    lblSessionInfo.ForeColor = colorMuted;
                    // Clears the picture only once. Resetting lastRenderedQr lets the next ready
                    // or QR state draw again.
                    if (lastRenderedQr != "")
                    {
                        picQrCode.Image = null;
                        lastRenderedQr = "";
                    }
                }));
            }
        }

        /// <summary>
        /// Fetches the current QR for a session and shows it if it has changed. It runs on a pool
        /// thread and does nothing when the request fails or the reply has no PNG data URL.
        /// </summary>
        private void FetchQrCode(string sessionId)
        {
            try
            {
                // The session name is inserted into the path as typed, without URL encoding.
                string url = "http://localhost:" + currentPort + "/api/qr/" + sessionId;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 3000;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                {
                    string resp = reader.ReadToEnd();
                    // Matches only a qr value that is a PNG data URL and captures the base64 text
                    // after the comma.
                    Match m = Regex.Match(resp, "\"qr\"\\s*:\\s*\"data:image/png;base64,([^\"]+)\"");
                    if (m.Success)
                    {
                        string b64 = m.Groups[1].Value;
                        // lastRenderedQr holds the base64 text of the image on screen, so an
                        // unchanged QR is not decoded again.
                        if (b64 != lastRenderedQr)
                        {
                            // Invalid base64 throws here, and the empty catch at the end leaves
                            // the current picture in place.
                            byte[] bytes = Convert.FromBase64String(b64);
                            Bitmap qr;
                            using (MemoryStream ms = new MemoryStream(bytes))
                            using (Image source = Image.FromStream(ms))
                            {
                                // GDI+ needs the source stream to stay open for as long as an
                                // image loaded from it is in use. Copying into a new Bitmap lets
                                // the stream and the loaded image be disposed at the end of the
                                // using block.
                                qr = new Bitmap(source);
                            }
                            // This runs on a pool thread, so the picture is swapped on the UI
                            // thread, and the one it replaces is disposed.
                            this.BeginInvoke((Action)(() =>
                            {
                                Image old = picQrCode.Image;
                                picQrCode.Image = qr;
                                if (old != null) old.Dispose();
                                lastRenderedQr = b64;
                            }));
                            // Logged from the pool thread. AppendLog does its own marshaling.
                            AppendLog("QR Code updated. Scan with WhatsApp.", Color.Gold);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws the 200x180 image shown in place of the QR once a session is ready; the size
        /// matches the picture box. The caller owns the returned bitmap.
        /// </summary>
        private Bitmap CreateConnectedBadge(string name, string phone)
        {
            Bitmap bmp = new Bitmap(200, 180);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(colorBg);
                
                using (Brush b = new SolidBrush(Color.FromArgb(20, 83, 45)))
                {
                    // A 100-pixel circle starting at x=50 is centered in the 200-pixel width,
                    // since 50 + 100/2 = 100.
                    g.FillEllipse(b, 50, 20, 100, 100);
                }
                using (Pen p = new Pen(colorGreen, 3f))
                {
                    g.DrawEllipse(p, 50, 20, 100, 100);
                }
                
                using (Pen pk = new Pen(colorGreen, 6f))
                {
                    pk.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pk.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // The check mark is two strokes: down from (75,70) to (95,90), then up to
                    // (125,50). Round caps join them smoothly.
                    g.DrawLine(pk, 75, 70, 95, 90);
                    g.DrawLine(pk, 95, 90, 125, 50);
                }
                
                using (Font f1 = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (Font f2 = new Font("Segoe UI", 8.5f))
                using (Brush b = new SolidBrush(colorMuted))
                {
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center };
                    // Both text rows span the full 200-pixel width with center alignment, at y=130
                    // and y=150, under the circle that ends at y=120.
                    g.DrawString("CONNECTED", f1, new SolidBrush(colorGreen), new RectangleF(0, 130, 200, 20), sf);
                    g.DrawString(name + " (" + phone + ")", f2, b, new RectangleF(0, 150, 200, 25), sf);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Asks the engine to open the session typed in the box. The reply is only logged; the QR
        /// itself appears through later polls.
        /// </summary>
        private void ConnectWhatsAppSession()
        {
            // Read on the UI thread before queuing. The worker uses this captured string and never
            // touches the text box.
            string session = txtSessionName.Text.Trim();
            if (string.IsNullOrEmpty(session))
            {
                MessageBox.Show("Please enter a session name (e.g. my_personal).", "Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            AppendLog("Requesting QR code for session '" + session + "'...", colorCyan);
            lblSessionInfo.Text = "Starting session...";
            lblSessionInfo.ForeColor = colorCyan;
            
            ThreadPool.QueueUserWorkItem(delegate {
                try
                {
                    string url = "http://localhost:" + currentPort + "/api/connect";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // Allows ten seconds, longer than the polls, since opening a session can take
                    // a while.
                    req.Timeout = 10000;
                    
                    // The body carries only the session name, as {"sessionId":"<name>"}.
                    string payload = "{\"sessionId\":\"" + session + "\"}";
                    byte[] data = Encoding.UTF8.GetBytes(payload);
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(res.GetResponseStream()))
                    {
                        string respText = sr.ReadToEnd();
                        // The engine's reply is logged as raw text, whatever its content.
                        this.BeginInvoke((Action)(() => AppendLog("Connect request sent: " + respText, colorGreen)));
                    }
                }
                catch (Exception ex)
                {
                    this.BeginInvoke((Action)(() => AppendLog("Connect error: " + ex.Message, colorRed)));
                }
            });
        }

        /// <summary>
        /// Asks the engine to close the session in the text box, after a Yes/No confirmation. An
        /// empty box returns silently.
        /// </summary>
        private void DisconnectWhatsAppSession()
        {
            string session = txtSessionName.Text.Trim();
            if (string.IsNullOrEmpty(session)) return;
            
            if (MessageBox.Show("Disconnect session '" + session + "'?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            
            AppendLog("Disconnecting session '" + session + "'...", colorMuted);
            
            ThreadPool.QueueUserWorkItem(delegate {
                try
                {
                    string url = "http://localhost:" + currentPort + "/api/disconnect";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 5000;
                    
                    string payload = "{\"sessionId\":\"" + session + "\"}";
                    byte[] data = Encoding.UTF8.GetBytes(payload);
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(res.GetResponseStream()))
                    {
                        string respText = sr.ReadToEnd();
                        // On success the picture and lastRenderedQr are cleared; the status label
                        // is left for the next poll to update.
                        this.BeginInvoke((Action)(() => {
                            AppendLog("Session disconnected: " + respText, colorMuted);
                            picQrCode.Image = null;
                            lastRenderedQr = "";
                        }));
                    }
                }
                catch (Exception ex)
                {
                    this.BeginInvoke((Action)(() => AppendLog("Disconnect error: " + ex.Message, colorRed)));
                }
            });
        }

        /// <summary>
        /// Sends the message in the box to the phone in the box through the current session. Empty
        /// phone or message stops with a note in the result label and sends nothing.
        /// </summary>
        private void SendTestMessage()
        {
            string phone = txtTestPhone.Text.Trim();
            string msg = txtTestMsg.Text.Trim();
            string session = txtSessionName.Text.Trim();
            
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(msg))
            {
                lblTestResult.Text = "Please enter phone and message.";
                lblTestResult.ForeColor = colorRed;
                return;
            }
            
            lblTestResult.Text = "Sending test message...";
            lblTestResult.ForeColor = colorCyan;
            AppendLog("Sending test WhatsApp message to " + phone + "...", colorCyan);
            
            ThreadPool.QueueUserWorkItem(delegate {
                try
                {
                    string url = "http://localhost:" + currentPort + "/api/send";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // Allows 25 seconds, the longest timeout here, since the engine may need to
                    // open the chat before it replies.
                    req.Timeout = 25000;
                    
                    // Backslashes are doubled first so that escapes added later are not doubled
                    // again. CRLF is replaced before LF so a Windows line break becomes one \n,
                    // not two. For example, line1 CRLF line2 becomes line1\nline2.
                    string safeMsg = msg.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "\\n").Replace("\n", "\\n");
                    string payload = "{\"sessionId\":\"" + session + "\",\"phone\":\"" + phone + "\",\"message\":\"" + safeMsg + "\"}";
                    byte[] data = Encoding.UTF8.GetBytes(payload);
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(res.GetResponseStream()))
                    {
                        string respText = sr.ReadToEnd();
                        this.BeginInvoke((Action)(() => {
                            // Success is detected by the exact text "success":true with no space.
                            // A reply formatted as "success": true is therefore shown under Failed
                            // with its raw text.
                            if (respText.Contains("\"success\":true"))
                            {
                                lblTestResult.Text = "✔ Message sent successfully to " + phone + "!";
                                lblTestResult.ForeColor = colorGreen;
                                AppendLog("✔ Test message delivered to " + phone, colorGreen);
                            }
                            else
                            {
                                lblTestResult.Text = "Failed: " + respText;
                                lblTestResult.ForeColor = colorRed;
                                AppendLog("Send failed: " + respText, colorRed);
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    this.BeginInvoke((Action)(() => {
                        lblTestResult.Text = "Error: " + ex.Message;
                        lblTestResult.ForeColor = colorRed;
                        AppendLog("Error sending test message: " + ex.Message, colorRed);
                    }));
                }
            });
        }

        /// <summary>
        /// Checks that the dashboard URL answers over HTTP and shows the result next to the URL
        /// box. The status code is reported on success.
        /// </summary>
        private void TestServerConnection()
        {
            lblConnectionStatus.Text = "Testing connection...";
            lblConnectionStatus.ForeColor = colorCyan;
            
            string testPath = currentServerUrl.TrimEnd('/');
            ThreadPool.QueueUserWorkItem(delegate {
                try
                {
                    // An empty or malformed URL makes Create throw inside the try, so it is
                    // reported the same way as an unreachable server.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(testPath);
                    req.Timeout = 5000;
                    // Error status codes make GetResponse throw, so only responses it returns
                    // normally count as connected.
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    {
                        int code = (int)res.StatusCode;
                        this.BeginInvoke((Action)(() => {
                            lblConnectionStatus.Text = "✔ Connected to Dashboard (HTTP " + code + ")";
                            lblConnectionStatus.ForeColor = colorGreen;
                            AppendLog("Connection test successful to " + testPath, colorGreen);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    this.BeginInvoke((Action)(() => {
                        lblConnectionStatus.Text = "✘ Cannot reach dashboard: " + ex.Message;
                        lblConnectionStatus.ForeColor = colorRed;
                        AppendLog("Connection test failed for " + testPath + ": " + ex.Message, colorRed);
                    }));
                }
            });
        }

        /// <summary>
        /// Opens the dashboard page from the configured URL and logs either the address used or the
        /// error.
        /// </summary>
        private void OpenWebDashboard()
        {
            try
            {
                string url = currentServerUrl;
                if (!url.EndsWith("wa_campaigns.php") && !url.EndsWith("index.php"))
                {
                    url = url.TrimEnd('/') + "/wa_campaigns.php";
                }
                // Any exception from Process.Start is caught and logged, not shown in a dialog.
                Process.Start(url);
                AppendLog("Opened browser to: " + url, colorCyan);
            }
            catch (Exception ex)
            {
                AppendLog("Failed to open browser: " + ex.Message, colorRed);
            }
        }

        /// <summary>
        /// Minimizing hides the window from the taskbar and leaves the tray icon as the way back.
        /// Polling and the engine keep running.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
                // The balloon stays up for two seconds and reminds the user which port is still in
                // use.
                trayIcon.ShowBalloonTip(2000, "LeadScraper Active", "Running in background on port " + currentPort + ". Double-click tray icon to open.", ToolTipIcon.Info);
            }
        }

        private void RestoreFromTray()
        {
            // Mono raises Resize while it shows the window, still minimized, and MainForm_Resize
            // would hide it again at once; it is not listened to meanwhile.
            this.Resize -= MainForm_Resize;
            this.Show();
            this.Resize += MainForm_Resize;
            // Set after the handler is attached again. The resulting Resize then sees Normal and
            // does not hide the window.
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
        }

        /// <summary>
        /// Only a close started by the user gets the three-way prompt. Other reasons, such as
        /// Windows shutting down, go straight to stopping the engine.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult dr = MessageBox.Show(
                    "Do you want to exit completely?\n\n" +
                    "- Click YES to stop the WhatsApp engine and exit.\n" +
                    "- Click NO to keep it running in the background.",
                    "Exit LeadScraper WhatsApp Engine",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                
                // No keeps everything running: the close is cancelled and the window is minimized.
                if (dr == DialogResult.No)
                {
                    e.Cancel = true;
                    // Setting Minimized raises Resize, and MainForm_Resize then hides the window
                    // to the tray.
                    this.WindowState = FormWindowState.Minimized;
                    return;
                }
                else if (dr == DialogResult.Cancel)
                {
                    // Cancel leaves the window open and unchanged.
                    e.Cancel = true;
                    return;
                }
            }
            
            // Yes, and every close not started by the user, reaches here. The tray icon is hidden
            // so it does not linger after exit, and the engine is stopped before the process ends.
            trayIcon.Visible = false;
            StopEngine();
        }
    }
}
