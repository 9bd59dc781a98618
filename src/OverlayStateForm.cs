/*
 * Runs as a child process that shows an always-on-top bar 48 pixels tall across the primary
 * screen, and talks to its parent over standard input and output. A background thread reads line
 * commands (QUIT, STATE, POLICY, PROMPT_PIN) and queues each one onto the UI thread through
 * SafeBeginInvoke. There, UpdateUiState and ApplyButtonPolicy change the shared fields and rerun
 * LayoutTopBarControls. Button clicks and the PIN dialog send data the other way, as one-line JSON
 * written by EmitCommand. A timer pushes large windows of one class down below the bar, and a
 * separate full-screen curtain form is shown while the parent reports a frozen state.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace MelreNor.Win32Overlay
{
    public class OverlayStateForm : Form
    {
        /// <summary>
        /// Passed to SetWindowDisplayAffinity for both the bar and the curtain, so both windows are
        /// left out of screen capture.
        /// </summary>
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
        /// <summary>
        /// Height of the bar in pixels. It is also the y offset where docked windows start, and the
        /// top-edge limit that decides which windows get moved.
        /// </summary>
        private const int BAR_HEIGHT = 48;

        [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        /// <summary>
        /// EnumWindows calls the delegate once per top-level window until the delegate returns
        /// false. The callback used here always returns true, so every window is visited.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Together these flags keep the target's Z order and leave it inactive, so repositioning a
        /// window neither reorders nor focuses it.
        /// </summary>
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int X,
            int Y,
            int cx,
            int cy,
            uint uFlags
        );

        /// <summary>
        /// Must match the native callback signature. The lambda passed to EnumWindows only has to
        /// live for that synchronous call.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Sequential layout lets the struct marshal as four ints, giving the window edges in
        /// screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private readonly Panel _borderPanel;
        private readonly Label _crestLabel;
        private readonly Label _examTitleLabel;
        private readonly Label _studentIdentityLabel;
        private readonly Label _sessionLabel;
        private readonly Button _refreshButton;
        private readonly Button _wifiButton;
        private readonly Button _pinButton;
        /// <summary>
        /// A Windows Forms timer, so ticks run on the UI thread and can read this.Handle and the
        /// controls without invoking.
        /// </summary>
        private readonly System.Windows.Forms.Timer _browserDockTimer;

        /// <summary>
        /// Built once in the constructor, then only shown and hidden, never recreated.
        /// </summary>
        private Form _freezeCurtain;
        private Label _freezeSubtitle;
        /// <summary>
        /// These defaults are shown until the first STATE line arrives. _sessionCode also appears
        /// in the PIN dialog heading.
        /// </summary>
        private string _sessionCode = "LOCKED";
        private string _batteryText = "100%";
        private string _examTitle = "Protected Examination";
        /// <summary>
        /// Empty means no identity chip. UpdateUiState ignores empty values, so once a name or
        /// index is set it is never cleared.
        /// </summary>
        private string _studentName = "";
        private string _studentIndex = "";
        /// <summary>
        /// Read by LayoutTopBarControls and changed only by POLICY lines.
        /// </summary>
        private bool _showRefresh = true;
        private bool _showWifi = true;
        /// <summary>
        /// Mirrors the last frozen flag received, so the curtain is shown or hidden only on a
        /// change. While it is true, the docking timer does nothing.
        /// </summary>
        private bool _frozen = false;
        /// <summary>
        /// Keeps the reader to one thread even if the window handle is created more than once.
        /// </summary>
        private bool _stdinStarted = false;

        public OverlayStateForm()
        {
            // The size is taken from the primary screen once here. EnsureBrowserBelowPinnedBar
            // corrects it later if the screen changes.
            var bounds = Screen.PrimaryScreen.Bounds;

            this.FormBorderStyle = FormBorderStyle.None;
            // Manual start position is needed for the Location set below to be honoured.
            this.StartPosition = FormStartPosition.Manual;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.BackColor = Color.FromArgb(6, 20, 39);
            
            this.Location = new Point(bounds.Left, bounds.Top);
            this.Size = new Size(bounds.Width, BAR_HEIGHT);

            _borderPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 6, 12, 6),
                BackColor = Color.FromArgb(6, 20, 39)
            };
            // Draws a 2-pixel line along the panel's bottom edge, at Height - 1, and redraws it on
            // every paint.
            _borderPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(245, 158, 11), 2f))
                {
                    e.Graphics.DrawLine(pen, 0, _borderPanel.Height - 1, _borderPanel.Width, _borderPanel.Height - 1);
                }
            };

            // Fixed locations in these initializers are only starting values. LayoutTopBarControls
            // recomputes every control's position except the crest.
            _crestLabel = new Label
            {
                Text = "Oriel",
                ForeColor = Color.FromArgb(4, 13, 26),
                BackColor = Color.FromArgb(245, 158, 11),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(12, 11),
                Size = new Size(48, 25)
            };

            _examTitleLabel = new Label
            {
                Text = "Protected Examination",
                ForeColor = Color.FromArgb(248, 250, 252),
                Font = new Font("Segoe UI", 10.2f, FontStyle.Bold),
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(70, 9),
                Size = new Size(360, 29)
            };

            _studentIdentityLabel = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(110, 231, 183),
                BackColor = Color.FromArgb(13, 46, 43),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(440, 10),
                Size = new Size(260, 27),
                Visible = false
            };

            _sessionLabel = new Label
            {
                Text = "LOCKED · 100%",
                ForeColor = Color.FromArgb(253, 230, 138),
                Font = new Font("Consolas", 9.2f, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(710, 9),
                Size = new Size(146, 28)
            };

            _refreshButton = new Button
            {
                Text = "↻ Refresh",
                ForeColor = Color.FromArgb(147, 197, 253),
                BackColor = Color.FromArgb(16, 36, 66),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
                Location = new Point(864, 9),
                Size = new Size(80, 29),
                Cursor = Cursors.Hand
            };
            _refreshButton.FlatAppearance.BorderColor = Color.FromArgb(96, 165, 250);
            _refreshButton.FlatAppearance.BorderSize = 1;
            // Reports the click to the parent first, then sends an F5 keystroke to whichever
            // window has focus. Any failure of the keystroke is swallowed.
            _refreshButton.Click += (s, e) =>
            {
                EmitCommand("REFRESH_PAGE", "");
                try { System.Windows.Forms.SendKeys.SendWait("{F5}"); } catch { }
            };

            _wifiButton = new Button
            {
                Text = "Wi-Fi",
                ForeColor = Color.FromArgb(110, 231, 183),
                BackColor = Color.FromArgb(16, 36, 66),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
                Location = new Point(950, 9),
                Size = new Size(68, 29),
                Cursor = Cursors.Hand
            };
            _wifiButton.FlatAppearance.BorderColor = Color.FromArgb(52, 211, 153);
            _wifiButton.FlatAppearance.BorderSize = 1;
            _wifiButton.Click += (s, e) =>
            {
                EmitCommand("OPEN_WIFI", "");
                // Opens the network list through explorer with the ms-availablenetworks: URI,
                // after the parent has already been told. Errors are ignored so the bar keeps
                // running.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "ms-availablenetworks:") { UseShellExecute = true }); } catch { }
            };

            _pinButton = new Button
            {
                Text = "Staff PIN",
                ForeColor = Color.FromArgb(4, 13, 26),
                BackColor = Color.FromArgb(245, 158, 11),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(1024, 9),
                Size = new Size(92, 29),
                Cursor = Cursors.Hand
            };
            _pinButton.FlatAppearance.BorderSize = 0;
            // Opens the same modal dialog as the curtain's button.
            _pinButton.Click += (s, e) => PromptPinDialog();

            _borderPanel.Controls.Add(_crestLabel);
            _borderPanel.Controls.Add(_examTitleLabel);
            _borderPanel.Controls.Add(_studentIdentityLabel);
            _borderPanel.Controls.Add(_sessionLabel);
            _borderPanel.Controls.Add(_refreshButton);
            _borderPanel.Controls.Add(_wifiButton);
            _borderPanel.Controls.Add(_pinButton);

            this.Controls.Add(_borderPanel);
            // Lays out once now and again on every resize, so a width change repacks the controls.
            LayoutTopBarControls();
            this.Resize += (s, e) => LayoutTopBarControls();

            BuildFreezeCurtain();

            // With a 1200 ms interval, EnsureBrowserBelowPinnedBar runs about every 1.2 seconds
            // for the life of the form.
            _browserDockTimer = new System.Windows.Forms.Timer
            {
                Interval = 1200
            };
            _browserDockTimer.Tick += (s, e) => EnsureBrowserBelowPinnedBar();
            _browserDockTimer.Start();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The reader starts here rather than in the constructor, so a handle already exists
            // when the first lines are marshalled. The flag stops a recreated handle from starting
            // a second thread.
            if (!_stdinStarted)
            {
                _stdinStarted = true;
                StartStdinReader();
            }
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting. If the form is disposed or has no
        /// handle, the action is dropped, not kept for later.
        /// </summary>
        private void SafeBeginInvoke(Action action)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(action);
                }
            }
            catch
            {
                // Ignore invalid cross-thread operation failures during shutdown/transitions
            }
        }

        private void EnsureBrowserBelowPinnedBar()
        {
            // While frozen, windows are left where they are and the bar is not resized.
            if (_frozen) return;

            try
            {
                var screenBounds = Screen.PrimaryScreen.Bounds;

                // Re-snaps the bar when the screen changes. For example, on a 1920-wide screen it
                // becomes 1920x48 at the screen origin.
                if (this.Width != screenBounds.Width || this.Left != screenBounds.Left || this.Top != screenBounds.Top)
                {
                    this.Location = new Point(screenBounds.Left, screenBounds.Top);
                    this.Size = new Size(screenBounds.Width, BAR_HEIGHT);
                }

                EnumWindows((hWnd, lParam) =>
                {
                    // Skips the bar itself and hidden windows. Returning true keeps the
                    // enumeration going.
                    if (hWnd == this.Handle || !IsWindowVisible(hWnd))
                        return true;

                    // Class names longer than the 127 characters that fit in this buffer are cut
                    // short, so they cannot equal the compared string.
                    var className = new StringBuilder(128);
                    GetClassName(hWnd, className, className.Capacity);

                    if (className.ToString() == "Chrome_WidgetWin_1")
                    {
                        RECT rect;
                        if (GetWindowRect(hWnd, out rect))
                        {
                            int width = rect.Right - rect.Left;
                            int height = rect.Bottom - rect.Top;

                            // On a 1920x1080 screen, a window at top 0 sized 1920x1080 qualifies
                            // (0 < 48, 1920 >= 1896, 1080 >= 1056) and is moved to (0,48) at
                            // 1920x1032. Once moved, its top is 48, so later ticks leave it alone
                            // instead of resizing it again.
                            if (rect.Top < BAR_HEIGHT && width >= screenBounds.Width - 24 && height >= screenBounds.Height - 24)
                            {
                                SetWindowPos(hWnd, IntPtr.Zero, screenBounds.Left, screenBounds.Top + BAR_HEIGHT, screenBounds.Width, screenBounds.Height - BAR_HEIGHT, SWP_NOZORDER | SWP_NOACTIVATE);
                            }
                        }
                    }

                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
                // Ignore shell Z-order exceptions safely
            }
        }

        /// <summary>
        /// Packs controls from the right edge leftward: 8-pixel gaps between buttons, 12-pixel gaps
        /// around the session label and chip, and the exam title gets whatever space is left. On a
        /// 1920-wide bar, the PIN button lands at 1816, Wi-Fi at 1740, Refresh at 1652 and the
        /// session label at 1498.
        /// </summary>
        private void LayoutTopBarControls()
        {
            // right is the running x coordinate of the free region's right edge. Each placed
            // control moves it left.
            int right = this.Width - 12;

            _pinButton.Location = new Point(right - _pinButton.Width, 9);
            right = _pinButton.Left - 8;

            // A hidden button takes no space, so the controls to its left shift right.
            if (_showWifi)
            {
                _wifiButton.Visible = true;
                _wifiButton.Location = new Point(right - _wifiButton.Width, 9);
                right = _wifiButton.Left - 8;
            }
            else
            {
                _wifiButton.Visible = false;
            }

            if (_showRefresh)
            {
                _refreshButton.Visible = true;
                _refreshButton.Location = new Point(right - _refreshButton.Width, 9);
                right = _refreshButton.Left - 8;
            }
            else
            {
                _refreshButton.Visible = false;
            }

            _sessionLabel.Location = new Point(right - _sessionLabel.Width, 9);
            right = _sessionLabel.Left - 12;

            // The identity chip appears when either the name or the index is set.
            bool hasStudent = !string.IsNullOrEmpty(_studentName) || !string.IsNullOrEmpty(_studentIndex);
            if (hasStudent)
            {
                string identity;
                // Both values are joined only when they differ ignoring case. For example, a name
                // and index that match except in case show just the name.
                if (!string.IsNullOrEmpty(_studentName) && !string.IsNullOrEmpty(_studentIndex) && !string.Equals(_studentName, _studentIndex, StringComparison.OrdinalIgnoreCase))
                {
                    identity = _studentName + " · " + _studentIndex;
                }
                else
                {
                    identity = string.IsNullOrEmpty(_studentName) ? _studentIndex : _studentName;
                }

                _studentIdentityLabel.Text = "  " + identity + "  ";
                // Chip width is the measured text width plus 20, clamped to the range 160 to 330
                // pixels. Longer text is cut off with an ellipsis.
                int chipWidth = Math.Min(330, Math.Max(160, TextRenderer.MeasureText(_studentIdentityLabel.Text, _studentIdentityLabel.Font).Width + 20));
                _studentIdentityLabel.Size = new Size(chipWidth, 27);
                _studentIdentityLabel.Location = new Point(right - chipWidth, 10);
                _studentIdentityLabel.Visible = true;
                right = _studentIdentityLabel.Left - 12;
            }
            else
            {
                _studentIdentityLabel.Visible = false;
            }

            // The title starts 10 pixels right of the crest, at x = 70.
            int left = _crestLabel.Right + 10;
            // The title is never narrower than 120 pixels, whatever space remains.
            int width = Math.Max(120, right - left);
            _examTitleLabel.Location = new Point(left, 9);
            _examTitleLabel.Size = new Size(width, 29);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Capture exclusion is applied once the window is shown and its handle exists. Any
            // failure is ignored.
            try { SetWindowDisplayAffinity(this.Handle, WDA_EXCLUDEFROMCAPTURE); } catch { }
        }

        /// <summary>
        /// Extended style bits are ORed into the base parameters. They take effect when the window
        /// handle is created.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80 | 0x08000000; 
                return cp;
            }
        }

        private void BuildFreezeCurtain()
        {
            // The curtain covers the primary screen's bounds, is maximized and topmost, and stays
            // hidden until the first frozen state.
            _freezeCurtain = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                WindowState = FormWindowState.Maximized,
                StartPosition = FormStartPosition.Manual,
                Bounds = Screen.PrimaryScreen.Bounds,
                TopMost = true,
                ShowInTaskbar = false,
                BackColor = Color.FromArgb(4, 13, 26)
            };
            // A user's close, such as Alt+F4, is refused, so the curtain stays until the parent
            // unfreezes. An application exit still closes it.
            _freezeCurtain.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            // The empty panel fills the 35% row, the heading and subtitle take their natural
            // height, and the button is centred in the 65% row.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 65));

            var headingLabel = new Label
            {
                Text = "Oriel Lock App — Examination Screen Paused",
                ForeColor = Color.FromArgb(252, 211, 77),
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Padding = new Padding(0, 0, 0, 12)
            };

            // Kept as a field so UpdateUiState can rewrite it with the current session code.
            _freezeSubtitle = new Label
            {
                Text = "Show your Session Code to a hall invigilator for 1-click remote unfreeze or enter the 6-digit Unfreeze PIN.",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Regular),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Padding = new Padding(20, 0, 20, 24)
            };

            var pinPromptBtn = new Button
            {
                Text = "Enter Invigilator Unfreeze / Exit PIN or Password",
                BackColor = Color.FromArgb(245, 158, 11),
                ForeColor = Color.FromArgb(4, 13, 26),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                Size = new Size(360, 46),
                Anchor = AnchorStyles.None,
                Cursor = Cursors.Hand
            };
            pinPromptBtn.FlatAppearance.BorderSize = 0;
            pinPromptBtn.Click += (s, e) => PromptPinDialog();

            layout.Controls.Add(new Panel(), 0, 0);
            layout.Controls.Add(headingLabel, 0, 1);
            layout.Controls.Add(_freezeSubtitle, 0, 2);
            layout.Controls.Add(pinPromptBtn, 0, 3);

            _freezeCurtain.Controls.Add(layout);
        }

        /// <summary>
        /// Builds a new modal dialog on each call and disposes it afterward. Both action buttons
        /// send the trimmed text and close the dialog. Any verdict comes back only through later
        /// STATE lines from the parent.
        /// </summary>
        private void PromptPinDialog()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Oriel Lock App — Invigilator PIN / Password";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.TopMost = true;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(410, 225);
                dlg.BackColor = Color.FromArgb(11, 25, 46);

                var headingLabel = new Label
                {
                    Text = "Session " + _sessionCode + " · Staff Authorization",
                    ForeColor = Color.FromArgb(252, 211, 77),
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    Location = new Point(20, 18),
                    Size = new Size(370, 24)
                };

                var instructionLabel = new Label
                {
                    Text = "Enter the Invigilator Unfreeze / Exit PIN or Single Password shown in the BYOD Kiosk Monitoring Room:",
                    ForeColor = Color.FromArgb(203, 213, 225),
                    Font = new Font("Segoe UI", 9.2f, FontStyle.Regular),
                    Location = new Point(20, 44),
                    Size = new Size(370, 40)
                };

                // Input is masked and capped at 32 characters. Nothing is checked locally, and an
                // empty box is sent as an empty pin.
                var pinBox = new TextBox
                {
                    MaxLength = 32,
                    PasswordChar = '•',
                    Font = new Font("Consolas", 18f, FontStyle.Bold),
                    TextAlign = HorizontalAlignment.Center,
                    Location = new Point(95, 94),
                    Size = new Size(220, 38)
                };

                var unfreezeBtn = new Button
                {
                    Text = "Unfreeze Screen",
                    Location = new Point(20, 156),
                    Size = new Size(125, 38),
                    BackColor = Color.FromArgb(59, 130, 246),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                };
                unfreezeBtn.FlatAppearance.BorderSize = 0;
                // Trim drops surrounding spaces, so " 123456 " is sent as "123456".
                unfreezeBtn.Click += (s, e) => { EmitCommand("VERIFY_UNFREEZE_PIN", pinBox.Text.Trim()); dlg.Close(); };

                var exitBtn = new Button
                {
                    Text = "Unlock && Exit App",
                    Location = new Point(155, 156),
                    Size = new Size(140, 38),
                    BackColor = Color.FromArgb(245, 158, 11),
                    ForeColor = Color.FromArgb(4, 13, 26),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                };
                exitBtn.FlatAppearance.BorderSize = 0;
                exitBtn.Click += (s, e) => { EmitCommand("VERIFY_EXIT_PIN", pinBox.Text.Trim()); dlg.Close(); };

                var cancelBtn = new Button
                {
                    Text = "Cancel",
                    Location = new Point(305, 156),
                    Size = new Size(85, 38),
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f)
                };
                cancelBtn.FlatAppearance.BorderSize = 0;
                cancelBtn.Click += (s, e) => dlg.Close();

                dlg.Controls.Add(headingLabel);
                dlg.Controls.Add(instructionLabel);
                dlg.Controls.Add(pinBox);
                dlg.Controls.Add(unfreezeBtn);
                dlg.Controls.Add(exitBtn);
                dlg.Controls.Add(cancelBtn);

                // ShowDialog runs its own message loop, so actions queued by the reader thread are
                // still processed while the dialog is open.
                dlg.ShowDialog(this);
                // The controls do not dispose the fonts given to them.
                foreach (Control c in dlg.Controls) c.Font.Dispose();
            }
        }

        /// <summary>
        /// Writes one JSON object per line and flushes it, so the parent sees each command at once.
        /// Double quotes are removed from the value: a value of 12"34 becomes
        /// {"cmd":"VERIFY_EXIT_PIN","pin":"1234"}. Backslashes are escaped as \\.
        /// </summary>
        private void EmitCommand(string cmd, string value)
        {
            Console.WriteLine("{\"cmd\":\"" + cmd + "\",\"pin\":\"" + value.Replace("\\", "\\\\").Replace("\"", "") + "\"}");
            Console.Out.Flush();
        }

        /// <summary>
        /// A background thread reads standard input line by line. All UI work goes through
        /// SafeBeginInvoke, because this thread must not touch controls directly.
        /// </summary>
        private void StartStdinReader()
        {
            var reader = new Thread(() =>
            {
                string line;
                try
                {
                    // ReadLine returns null when the parent closes the stream. That ends the loop
                    // and leads to the exit below.
                    while ((line = Console.ReadLine()) != null)
                    {
                        string trimmed = line.Trim();
                        if (trimmed == "QUIT")
                        {
                            SafeBeginInvoke(() => Application.Exit());
                            return;
                        }
                        else if (trimmed.StartsWith("STATE|"))
                        {
                            // Expected format is STATE|code|battery|frozen|title|name|index, with
                            // at least four parts. For example, STATE|AB12|87%|1 gives code AB12,
                            // battery 87% and frozen true, and leaves the title and student fields
                            // empty so the previous values stay. A pipe inside a value would split
                            // it.
                            var parts = trimmed.Split('|');
                            if (parts.Length >= 4)
                            {
                                string sCode = parts[1];
                                string battery = parts[2];
                                // Only the exact text "1" counts as frozen. Anything else
                                // unfreezes.
                                bool isFrozen = parts[3] == "1";
                                string exTitle = parts.Length >= 5 ? parts[4] : "";
                                string stName = parts.Length >= 6 ? parts[5] : "";
                                string stIdx = parts.Length >= 7 ? parts[6] : "";
                                // The locals are declared inside the loop, so each queued lambda
                                // keeps its own line's values.
                                SafeBeginInvoke(() => UpdateUiState(sCode, battery, isFrozen, exTitle, stName, stIdx));
                            }
                        }
                        else if (trimmed.StartsWith("POLICY|"))
                        {
                            var parts = trimmed.Split('|');
                            if (parts.Length >= 3)
                            {
                                // Any value other than "0", including an empty one, shows the
                                // button.
                                bool showRef = parts[1] != "0";
                                bool showWifi = parts[2] != "0";
                                SafeBeginInvoke(() => ApplyButtonPolicy(showRef, showWifi));
                            }
                        }
                        else if (trimmed == "PROMPT_PIN")
                        {
                            SafeBeginInvoke(() => PromptPinDialog());
                        }
                    }
                }
                catch { }
                
                // After input ends or fails, the app closes through the UI thread if the form is
                // still live. Otherwise it ends the process directly with code 0.
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    SafeBeginInvoke(() => Application.Exit());
                }
                else
                {
                    Environment.Exit(0);
                }
            })
            {
                // As a background thread, the reader does not keep the process alive once the
                // message loop ends.
                IsBackground = true
            };
            reader.Start();
        }

        private void ApplyButtonPolicy(bool showRefresh, bool showWifi)
        {
            _showRefresh = showRefresh;
            _showWifi = showWifi;
            LayoutTopBarControls();
        }

        /// <summary>
        /// Session code and battery are always overwritten, even with empty strings. The title and
        /// student fields change only when the new value is non-empty.
        /// </summary>
        private void UpdateUiState(string sessionCode, string battery, bool frozen, string exTitle, string stName, string stIdx)
        {
            _sessionCode = sessionCode;
            _batteryText = battery;
            if (!string.IsNullOrEmpty(exTitle)) _examTitle = exTitle;
            if (!string.IsNullOrEmpty(stName)) _studentName = stName;
            if (!string.IsNullOrEmpty(stIdx)) _studentIndex = stIdx;

            _examTitleLabel.Text = _examTitle;
            _sessionLabel.Text = _sessionCode + " · " + _batteryText;
            LayoutTopBarControls();

            // Acts only on a change of state, so repeated STATE lines with the same flag do not
            // re-show or re-hide the curtain.
            if (frozen && !_frozen)
            {
                _frozen = true;
                _freezeSubtitle.Text = "Session Code: " + _sessionCode + " — Ask a hall invigilator to click Unfreeze in the Monitoring Room or enter the 6-digit Unfreeze PIN.";
                _freezeCurtain.Show();
                // Exclusion is set after Show, when the curtain's window exists. It runs again on
                // each freeze, and any failure is ignored.
                try { SetWindowDisplayAffinity(_freezeCurtain.Handle, WDA_EXCLUDEFROMCAPTURE); } catch { }
                _freezeCurtain.BringToFront();
                // Brings the bar in front of the curtain, so it stays visible above it.
                this.BringToFront();
            }
            else if (!frozen && _frozen)
            {
                _frozen = false;
                // Hiding keeps the curtain for reuse. Docking resumes on the next timer tick now
                // that _frozen is false.
                _freezeCurtain.Hide();
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, for dialogs and
        /// COM-based controls.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new OverlayStateForm());
        }
    }
}
