/*
 * Hosts a web login and game page in a borderless WinForms window with a custom header, and
 * switches between a fixed-size login layout and a resizable game layout. InitializeBrowserAsync
 * runs once the form is shown. It sets up WebView2, and from then on the navigation handlers
 * decide from each URL whether to call EnterGameMode or ExitGameMode. The gameMode and
 * manuallyMaximized flags are shared by WndProc, the header mouse handlers, the resize panels and
 * LayoutBrowser. Maximizing is done by hand: the window stays in the Normal state and is set to
 * the screen's working area, with restoreBounds kept for the way back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garmeza.ZssjClient
{
    /// <summary>
    /// A frameless main window. Dragging, edge resizing and maximize are rebuilt here with Win32
    /// hit-test codes, sent through SendMessage or returned from WndProc.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Win32 message ids: non-client left button down (used to start a system move or resize),
        /// the hit-test query, and the start of a modal move or size loop.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;
        private const int WmNcHitTest = 0x84;
        private const int WmEnterSizeMove = 0x0231;
        /// <summary>
        /// Standard Win32 hit-test results: the caption value starts a window drag, and the edge
        /// and corner values start a resize from that side.
        /// </summary>
        private const int HtCaption = 2;
        private const int HtLeft = 10;
        private const int HtRight = 11;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;
        private const int HtBottom = 15;
        private const int HtBottomLeft = 16;
        private const int HtBottomRight = 17;
        /// <summary>
        /// Width in pixels of the band along each edge that acts as a resize grip in game mode. It
        /// also sizes the resize panels and the top strip of the header.
        /// </summary>
        private const int ResizeBorder = 8;
        /// <summary>
        /// The login address carries the "ct=lander" and "ac=zssj" markers that the navigation
        /// handlers test for. The other four addresses only open in the default browser.
        /// </summary>
        private const string LoginUrl = "http://game.soldeto.example/?ct=lander&ac=zssj";
        private const string HomeUrl = "https://www.soldeto.example/?ct=web&name=zssj";
        private const string GuideUrl = "https://www.soldeto.example/?ct=web&ac=news&name=zssj&cid=7";
        private const string GiftUrl = "https://www.soldeto.example/?ct=gift";
        private const string ServiceUrl = "https://www.soldeto.example/?ct=kefu";

        private readonly string baseDirectory;
        private readonly Panel header;
        private readonly Panel headerBorder;
        private readonly WebView2 browser;
        private readonly Label status;
        private readonly Button maximizeButton;
        private readonly Panel[] resizeHandles;
        /// <summary>
        /// Set only after the exit dialog is confirmed, so the second Close call passes
        /// OnFormClosing without being cancelled again.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// True while a game URL is loaded. It enables edge resizing, the dark header and the
        /// smaller minimum size.
        /// </summary>
        private bool gameMode;
        /// <summary>
        /// True while the window fills the working area through MaximizeToWorkingArea. WindowState
        /// itself stays Normal throughout.
        /// </summary>
        private bool manuallyMaximized;
        /// <summary>
        /// Counts reloads caused by a blank page. OnNavigationCompleted stops retrying at 2, and
        /// the count resets once a page with the ac=zssj login marker loads.
        /// </summary>
        private int blankLoginRecoveryCount;
        /// <summary>
        /// Window bounds saved just before the first manual maximize. Both RestoreWindow and
        /// RestoreForEdgeResize return the window to these bounds.
        /// </summary>
        private Rectangle restoreBounds;

        /// <summary>
        /// ReleaseCapture followed by SendMessage with WM_NCLBUTTONDOWN hands the current mouse
        /// press to Windows' own move and resize loop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Builds the whole UI in code. The status label and the browser share one rectangle below
        /// the 50-pixel header, and the browser stays hidden until WebView2 has started.
        /// </summary>
        public MainForm()
        {
            baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Text = "soldeto战神世纪";
            Icon = LoadIcon();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(1100, 680);
            MinimumSize = new Size(1100, 680);
            BackColor = Color.FromArgb(8, 10, 11);
            var frameBackground = Path.Combine(baseDirectory, "login-frame.png");
            // With layout None the frame image is drawn unscaled from the top-left corner. It
            // shows through the transparent header and any part the browser does not cover.
            if (File.Exists(frameBackground)) { BackgroundImage = Image.FromFile(frameBackground); BackgroundImageLayout = ImageLayout.None; }
            KeyPreview = true;

            // The header is the drag area. It and each image on it route mouse down, move and
            // leave to the same handlers, so a press anywhere on it moves the window.
            header = new HeaderPanel();
            header.Dock = DockStyle.Top;
            header.Height = 50;
            header.BackColor = Color.Transparent;
            header.MouseDown += HeaderMouseDown;
            header.MouseMove += HeaderMouseMove;
            header.MouseLeave += HeaderMouseLeave;
            Controls.Add(header);

            headerBorder = new Panel();
            headerBorder.Dock = DockStyle.Bottom;
            headerBorder.Height = 2;
            headerBorder.BackColor = Color.FromArgb(231, 166, 58);
            headerBorder.Visible = false;
            header.Controls.Add(headerBorder);

            AddHeaderImage("title.png", new Rectangle(0, 0, 205, 50), PictureBoxSizeMode.Zoom);
            AddNavButton("刷新", 442, (sender, e) => RefreshBrowser());
            AddNavButton("官网", 539, (sender, e) => OpenExternal(HomeUrl));
            AddNavButton("攻略", 636, (sender, e) => OpenExternal(GuideUrl));
            AddNavButton("礼包", 733, (sender, e) => OpenExternal(GiftUrl));
            AddNavButton("客服", 830, (sender, e) => OpenExternal(ServiceUrl));
            // Window buttons sit at fixed x positions matching the 1100-pixel start width. The
            // Top|Right anchor keeps them at the right edge when the form grows.
            AddWindowButton("—", 980, 24, false, (sender, e) => WindowState = FormWindowState.Minimized);
            maximizeButton = AddWindowButton("□", 1005, 24, false, (sender, e) => ToggleMaximize());
            AddWindowButton("×", 1030, 24, true, (sender, e) => Close());
            // The 2-pixel bottom border is added before the buttons and images, so it is raised
            // again to stay on top of them.
            headerBorder.BringToFront();

            // Shows loading text, and later any start-up error, in the same place the browser will
            // take.
            status = new Label();
            status.Bounds = new Rectangle(0, 50, 1100, 630);
            status.Text = "正在加载登录页面…";
            status.TextAlign = ContentAlignment.MiddleCenter;
            status.ForeColor = Color.White;
            status.Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Regular);
            Controls.Add(status);

            browser = new WebView2();
            browser.Bounds = new Rectangle(0, 50, 1100, 630);
            browser.Visible = false;
            Controls.Add(browser);
            // Z-order: the browser covers the status label and the header covers the browser.
            // Resize panels are raised above both only in game mode.
            browser.BringToFront();
            header.BringToFront();

            // The order here (left, right, bottom, bottom-left, bottom-right) must match the
            // bounds array in LayoutResizeHandles, which pairs entries by index. The top edge has
            // no panel because the header's top strip handles it.
            resizeHandles = new Panel[]
            {
                CreateResizeHandle(Cursors.SizeWE, HtLeft),
                CreateResizeHandle(Cursors.SizeWE, HtRight),
                CreateResizeHandle(Cursors.SizeNS, HtBottom),
                CreateResizeHandle(Cursors.SizeNESW, HtBottomLeft),
                CreateResizeHandle(Cursors.SizeNWSE, HtBottomRight)
            };

            // Browser start-up waits for Shown so the form has a window handle and is on screen
            // before WebView2 is created.
            Shown += async (sender, e) => await InitializeBrowserAsync();
            FormClosing += OnFormClosing;
            KeyDown += OnKeyDown;
            // Every size change, whether from edge dragging or a manual maximize, goes through
            // LayoutBrowser to resize the browser and move the resize panels.
            Resize += (sender, e) => LayoutBrowser();
        }

        /// <summary>
        /// Gives the borderless window resize edges by answering hit tests. This only happens in
        /// game mode while not manually maximized.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            // The default processing runs first, so its result stands unless the cursor is inside
            // one of the edge bands below.
            base.WndProc(ref message);
            // When a move or size loop starts while manually maximized, the window is treated as
            // no longer maximized. The bounds are left as they are and the button glyph is reset.
            if (message.Msg == WmEnterSizeMove && gameMode && manuallyMaximized)
            {
                manuallyMaximized = false;
                maximizeButton.Text = "□";
                return;
            }

            // The cursor is read from Cursor.Position rather than lParam and converted to client
            // coordinates, because the checks are made against ClientSize.
            if (message.Msg != WmNcHitTest || !gameMode || manuallyMaximized || WindowState != FormWindowState.Normal) return;
            var point = PointToClient(Cursor.Position);
            bool left = point.X >= 0 && point.X < ResizeBorder;
            bool right = point.X <= ClientSize.Width && point.X > ClientSize.Width - ResizeBorder;
            bool top = point.Y >= 0 && point.Y < ResizeBorder;
            bool bottom = point.Y <= ClientSize.Height && point.Y > ClientSize.Height - ResizeBorder;
            // Corners are tested before single edges. For example, with a 1600×900 client and the
            // cursor at (3, 898), both left and bottom hold, so the result is HtBottomLeft.
            if (left && top) message.Result = (IntPtr)HtTopLeft;
            else if (right && top) message.Result = (IntPtr)HtTopRight;
            else if (left && bottom) message.Result = (IntPtr)HtBottomLeft;
            else if (right && bottom) message.Result = (IntPtr)HtBottomRight;
            else if (left) message.Result = (IntPtr)HtLeft;
            else if (right) message.Result = (IntPtr)HtRight;
            else if (top) message.Result = (IntPtr)HtTop;
            else if (bottom) message.Result = (IntPtr)HtBottom;
        }

        private Icon LoadIcon()
        {
            string icoPath = Path.Combine(baseDirectory, "app.ico");
            return File.Exists(icoPath) ? new Icon(icoPath) : SystemIcons.Application;
        }

        /// <summary>
        /// Creates a hidden panel for one edge or corner. Panels raised above the browser catch
        /// presses near the border that would otherwise reach the browser and never produce a hit
        /// test on the form.
        /// </summary>
        private Panel CreateResizeHandle(Cursor cursor, int hitTest)
        {
            var panel = new Panel();
            panel.Visible = false;
            panel.Cursor = cursor;
            panel.BackColor = Color.FromArgb(23, 19, 17);
            // The panel hands the press to Windows with the panel's own hit-test code, so Windows
            // runs a native resize from that side. When manually maximized, the window is first
            // shrunk back under the cursor.
            panel.MouseDown += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left || !gameMode) return;
                RestoreForEdgeResize(hitTest);
                ReleaseCapture();
                SendMessage(Handle, WmNcLButtonDown, new IntPtr(hitTest), IntPtr.Zero);
            };
            Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Starting a resize from a manually maximized window first shrinks it to its saved size,
        /// fitted to the working area. The grabbed edge is placed under the cursor so the drag
        /// continues from that edge.
        /// </summary>
        private void RestoreForEdgeResize(int hitTest)
        {
            if (!manuallyMaximized) return;
            var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Saved bounds smaller than MinimumSize, or never set, fall back to 1100×680. The
            // result is then clamped to the working area.
            Size size = restoreBounds.Width >= MinimumSize.Width && restoreBounds.Height >= MinimumSize.Height
                ? restoreBounds.Size : new Size(1100, 680);
            size.Width = Math.Min(size.Width, workArea.Width);
            size.Height = Math.Min(size.Height, workArea.Height);
            var cursor = Cursor.Position;
            bool west = hitTest == HtLeft || hitTest == HtTopLeft || hitTest == HtBottomLeft;
            bool east = hitTest == HtRight || hitTest == HtTopRight || hitTest == HtBottomRight;
            bool north = hitTest == HtTop || hitTest == HtTopLeft || hitTest == HtTopRight;
            bool south = hitTest == HtBottom || hitTest == HtBottomLeft || hitTest == HtBottomRight;
            int x = restoreBounds.X;
            int y = restoreBounds.Y;
            // The grabbed side is centred on the cursor within the 8-pixel band. For example, an
            // east grab at cursor X 1900 with width 1100 gives x = 1900 − 1100 + 4 = 804.
            if (west) x = cursor.X - ResizeBorder / 2;
            else if (east) x = cursor.X - size.Width + ResizeBorder / 2;
            if (north) y = cursor.Y - ResizeBorder / 2;
            else if (south) y = cursor.Y - size.Height + ResizeBorder / 2;
            // The window is clamped into the working area. A position past the right or bottom
            // edge is pulled back first, and then the left or top limit wins if both apply.
            x = Math.Max(workArea.Left, Math.Min(x, workArea.Right - size.Width));
            y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - size.Height));
            manuallyMaximized = false;
            maximizeButton.Text = "□";
            Bounds = new Rectangle(new Point(x, y), size);
        }

        private void AddHeaderImage(string fileName, Rectangle bounds, PictureBoxSizeMode mode)
        {
            var path = Path.Combine(baseDirectory, fileName);
            if (!File.Exists(path)) return;
            var picture = new PictureBox();
            picture.Bounds = bounds;
            picture.SizeMode = mode;
            picture.BackColor = Color.Transparent;
            picture.Image = Image.FromFile(path);
            // Images on the header pass their mouse events to the header handlers, so pressing on
            // the title image also drags the window.
            picture.MouseDown += HeaderMouseDown;
            picture.MouseMove += HeaderMouseMove;
            picture.MouseLeave += HeaderMouseLeave;
            header.Controls.Add(picture);
        }

        private void AddNavButton(string text, int left, EventHandler handler)
        {
            var button = CreateHeaderButton(text, new Rectangle(left, 10, 88, 29), 10.5F, false);
            button.Click += handler;
            // Top|Right anchoring moves the nav buttons with the right edge as the window widens.
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(button);
        }

        private Button AddWindowButton(string text, int left, int width, bool closeButton, EventHandler handler)
        {
            var button = CreateHeaderButton(text, new Rectangle(left, 10, width, 24), 13F, closeButton);
            button.Click += handler;
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Flat, borderless buttons with transparent press and hover colours. The MouseEnter and
        /// MouseLeave handlers below give the only visual feedback.
        /// </summary>
        private static Button CreateHeaderButton(string text, Rectangle bounds, float fontSize, bool closeButton)
        {
            var button = new Button();
            button.Text = text;
            button.Bounds = bounds;
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.Transparent;
            button.FlatAppearance.MouseDownBackColor = Color.Transparent;
            button.BackColor = Color.Transparent;
            button.ForeColor = Color.FromArgb(220, 220, 220);
            button.Font = new Font("Microsoft YaHei UI", fontSize, FontStyle.Regular);
            button.Cursor = Cursors.Hand;
            button.TabStop = false;
            // Hovering turns the close button reddish on a clear background and other buttons gold
            // on a dark brown background. Leaving restores the shared grey text.
            button.MouseEnter += (sender, e) =>
            {
                button.BackColor = closeButton ? Color.Transparent : Color.FromArgb(52, 39, 29);
                button.ForeColor = closeButton ? Color.FromArgb(255, 112, 98) : Color.FromArgb(255, 222, 147);
            };
            button.MouseLeave += (sender, e) =>
            {
                button.BackColor = Color.Transparent;
                button.ForeColor = Color.FromArgb(220, 220, 220);
            };
            return button;
        }

        /// <summary>
        /// Creates the WebView2 environment with its own profile folder, turns off dev tools, the
        /// context menu and the status bar, wires the navigation handlers, and opens the login
        /// page. Any failure leaves the status label showing the error message.
        /// </summary>
        private async Task InitializeBrowserAsync()
        {
            try
            {
                // The profile lives under the user's LocalApplicationData, so cookies and logins
                // persist between runs.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SOLDETO", "战神世纪微端", "WebView2-2.2.8");
                Directory.CreateDirectory(userDataFolder);
                var options = new CoreWebView2EnvironmentOptions();
                // Passing null as the browser folder makes WebView2 use the installed Evergreen
                // runtime. A missing runtime surfaces as the exception handled below.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
                browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                // The browser is swapped in for the loading label before the first navigation
                // finishes.
                browser.Visible = true;
                status.Visible = false;
                // The login address is loaded with an extra "u" query value appended.
                browser.CoreWebView2.Navigate(LoginUrl + "&u=12793");
            }
            catch (Exception ex)
            {
                status.Visible = true;
                status.Text = "登录页面加载失败\r\n" + ex.Message + "\r\n\r\n请确认已安装 Microsoft Edge WebView2 Runtime。";
            }
        }

        /// <summary>
        /// Pop-ups are suppressed, and the requested page opens in the same browser instead. A
        /// request with no URI is dropped.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (!string.IsNullOrEmpty(e.Uri)) browser.CoreWebView2.Navigate(e.Uri);
        }

        /// <summary>
        /// Switches layout as soon as a navigation starts. A game URL enters game mode, and a
        /// login-page URL while in game mode leaves it.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (IsGameUrl(e.Uri)) EnterGameMode();
            else if (gameMode && e.Uri.IndexOf("ct=lander", StringComparison.OrdinalIgnoreCase) >= 0) ExitGameMode();
        }

        /// <summary>
        /// Runs after each load. It re-checks for game mode, retries pages that came up blank, and
        /// adjusts the login page. Every exception from the awaited script calls is swallowed.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The check uses the browser's final Source, not the requested URI, so any redirect
            // has already happened.
            string currentUrl = browser.Source == null ? string.Empty : browser.Source.AbsoluteUri;
            if (IsGameUrl(currentUrl)) EnterGameMode();
            try
            {
                // The blank-page check runs only for http(s) pages and only until two retries have
                // been spent.
                if (currentUrl.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0
                    && blankLoginRecoveryCount < 2)
                {
                    // Returns 1 on the two callback paths, where an empty body is accepted.
                    // Otherwise it returns the number of direct children of the body, or 0 when
                    // there is no body.
                    var readiness = await browser.CoreWebView2.ExecuteScriptAsync(
                        "(/\\/QQlogin\\/example\\/oauth\\/callback\\.php/i.test(location.pathname)||/\\/weixin\\/user\\.php/i.test(location.pathname))?1:(document.body?document.body.children.length:0)");
                    // ExecuteScriptAsync returns the result as JSON, so a body with no children
                    // comes back as the string "0".
                    if (readiness == "0")
                    {
                        blankLoginRecoveryCount++;
                        // The retry reloads the login address with the attempt number and the
                        // current Unix time in milliseconds, which makes every retry URL distinct.
                        browser.CoreWebView2.Navigate(LoginUrl + "&u=12793&client_retry="
                            + blankLoginRecoveryCount + "&t="
                            + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        return;
                    }
                }

                // Pages carrying the "ct=lander" marker get a script that fixes the page to a
                // black, non-scrolling 630-pixel height and centres the element with class
                // mod-type.
                if (currentUrl.IndexOf("ct=lander", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only the main login page clears the retry count, so other lander pages that
                    // load blank still use up the two retries.
                    if (currentUrl.IndexOf("ac=zssj", StringComparison.OrdinalIgnoreCase) >= 0)
                        blankLoginRecoveryCount = 0;
                    // The script adds hidden fields to forms that have them missing:
                    // form[reg_canal] on registration forms and reg_canal on login forms, both set
                    // to 12793. It runs now, again on every DOM change through a MutationObserver,
                    // and in a capturing submit listener just before a form is sent.
                    await browser.CoreWebView2.ExecuteScriptAsync(
                        "(function(){document.documentElement.style.background='#000';" +
                        "document.documentElement.style.height='630px';" +
                        "document.body.style.margin='0';document.body.style.height='630px';" +
                        "document.body.style.overflow='hidden';" +
                        "var p=document.querySelector('.mod-type');if(p){p.style.marginLeft='auto';p.style.marginRight='auto';}" +
                        "function add(f,n,v){var x=f.elements.namedItem(n);if(!x){x=document.createElement('input');x.type='hidden';x.name=n;f.appendChild(x);}x.value=v;}" +
                        "function tag(){document.querySelectorAll('form').forEach(function(f){if(f.querySelector('input[name=\"do\"][value=\"register\"]')||((f.action||'').indexOf('ct=register')>=0)){add(f,'form[reg_canal]','12793');}if(f.id==='login-form'||f.querySelector('input[name=\"do\"][value=\"login\"]')){add(f,'reg_canal','12793');}});}" +
                        "tag();document.addEventListener('submit',function(e){var f=e.target;if(f&&f.tagName==='FORM'){if(f.querySelector('input[name=\"do\"][value=\"register\"]')||((f.action||'').indexOf('ct=register')>=0)){add(f,'form[reg_canal]','12793');}if(f.id==='login-form'||f.querySelector('input[name=\"do\"][value=\"login\"]')){add(f,'reg_canal','12793');}}},true);" +
                        "new MutationObserver(tag).observe(document.documentElement,{childList:true,subtree:true});})();");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A URL counts as a game page when its lower-cased text contains any of the three markers.
        /// </summary>
        private static bool IsGameUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            string lower = url.ToLowerInvariant();
            return lower.Contains("ct=h5game") || lower.Contains("ac=login&gid=564") || lower.Contains("isclient=1");
        }

        /// <summary>
        /// Runs once per game session, guarded by gameMode. It lowers the minimum size to 900×600,
        /// darkens the header and fills the working area.
        /// </summary>
        private void EnterGameMode()
        {
            if (gameMode) return;
            gameMode = true;
            // The minimum size is lowered before maximizing, so later edge resizes can shrink the
            // window below the 1100×680 login size.
            MinimumSize = new Size(900, 600);
            SetGameHeader(true);
            MaximizeToWorkingArea();
            header.Visible = true;
            header.BringToFront();
        }

        /// <summary>
        /// Returns to the fixed login layout: restores any manual maximize, forces the client size
        /// back to 1100×680 and centres the window on screen.
        /// </summary>
        private void ExitGameMode()
        {
            gameMode = false;
            MinimumSize = new Size(1100, 680);
            // RestoreWindow runs before ClientSize is set, so the saved bounds are applied first
            // and then replaced by the login size.
            RestoreWindow();
            ClientSize = new Size(1100, 680);
            CenterToScreen();
            SetGameHeader(false);
            LayoutBrowser();
            header.Visible = true;
            header.BringToFront();
        }

        /// <summary>
        /// F11 toggles the manual maximize. F5 reloads only after WebView2 has started, and both
        /// keys are marked handled. KeyPreview lets the form see keys even when a child control has
        /// focus.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                ToggleMaximize();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F5 && browser.CoreWebView2 != null)
            {
                RefreshBrowser();
                e.Handled = true;
            }
        }

        private void RefreshBrowser()
        {
            if (browser.CoreWebView2 != null) browser.Reload();
        }

        /// <summary>
        /// Toggles between working-area size and restoreBounds, based on the manuallyMaximized flag
        /// rather than WindowState.
        /// </summary>
        private void ToggleMaximize()
        {
            if (manuallyMaximized) RestoreWindow();
            else MaximizeToWorkingArea();
            LayoutBrowser();
        }

        /// <summary>
        /// Fills the working area of the screen the window is on, without using the Maximized
        /// state, so the custom header and layout keep working. Calling it twice keeps the first
        /// saved bounds.
        /// </summary>
        private void MaximizeToWorkingArea()
        {
            if (!manuallyMaximized)
            {
                restoreBounds = Bounds;
                manuallyMaximized = true;
            }
            // Forced to Normal so setting Bounds takes effect and the window is not left in a
            // system-maximized state.
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromHandle(Handle).WorkingArea;
            maximizeButton.Text = "❐";
            LayoutBrowser();
        }

        /// <summary>
        /// Does nothing unless manually maximized. If no bounds were ever saved (width 0), it falls
        /// back to 1100×680 at the current location.
        /// </summary>
        private void RestoreWindow()
        {
            if (!manuallyMaximized) return;
            manuallyMaximized = false;
            WindowState = FormWindowState.Normal;
            Bounds = restoreBounds.Width > 0 ? restoreBounds : new Rectangle(Location, new Size(1100, 680));
            maximizeButton.Text = "□";
            LayoutBrowser();
        }

        /// <summary>
        /// Switches the header between a dark background with a gold bottom border in game mode and
        /// a transparent background over the frame image otherwise.
        /// </summary>
        private void SetGameHeader(bool enabled)
        {
            header.BackColor = enabled ? Color.FromArgb(23, 19, 17) : Color.Transparent;
            headerBorder.Visible = enabled;
            header.Invalidate();
        }

        /// <summary>
        /// The first close request is always cancelled and an exit dialog is shown. Only a
        /// DialogResult.OK answer sets allowClose and closes the form.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (allowClose) return;
            e.Cancel = true;
            using (var dialog = new ExitDialog(baseDirectory))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    allowClose = true;
                    // Close is posted with BeginInvoke so it runs after this handler has returned
                    // with Cancel set. allowClose then lets that second close through.
                    BeginInvoke(new Action(Close));
                }
            }
        }

        /// <summary>
        /// UseShellExecute hands the URL to the shell, so it opens in the user's default browser.
        /// </summary>
        private void OpenExternal(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// A left press on the header starts a native window drag through the caption hit code. In
        /// game mode, the top 8 pixels start a top, top-left or top-right resize instead, because
        /// there is no top resize panel.
        /// </summary>
        private void HeaderMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || WindowState != FormWindowState.Normal) return;
            var point = PointToClient(Cursor.Position);
            // The corner is chosen from X. For example, at width 1600, X 1595 gives HtTopRight and
            // X 3 gives HtTopLeft.
            if (gameMode && point.Y >= 0 && point.Y < ResizeBorder)
            {
                int hitTest = HtTop;
                if (point.X < ResizeBorder) hitTest = HtTopLeft;
                else if (point.X > ClientSize.Width - ResizeBorder) hitTest = HtTopRight;
                RestoreForEdgeResize(hitTest);
                ReleaseCapture();
                SendMessage(Handle, WmNcLButtonDown, new IntPtr(hitTest), IntPtr.Zero);
                return;
            }
            // Releasing capture and sending WM_NCLBUTTONDOWN with HtCaption makes Windows move the
            // borderless window as if its title bar were dragged.
            ReleaseCapture();
            SendMessage(Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
        }

        /// <summary>
        /// Gives the header and its images resize cursors over the top 8-pixel strip in game mode,
        /// using the same corner rules as HeaderMouseDown. Everywhere else the cursor is the
        /// default arrow.
        /// </summary>
        private void HeaderMouseMove(object sender, MouseEventArgs e)
        {
            var control = sender as Control;
            if (control == null) return;
            var point = PointToClient(Cursor.Position);
            if (!gameMode || point.Y < 0 || point.Y >= ResizeBorder) control.Cursor = Cursors.Default;
            else if (point.X < ResizeBorder) control.Cursor = Cursors.SizeNWSE;
            else if (point.X > ClientSize.Width - ResizeBorder) control.Cursor = Cursors.SizeNESW;
            else control.Cursor = Cursors.SizeNS;
        }

        /// <summary>
        /// Resets the cursor when leaving a header control, so a resize cursor does not remain
        /// after the pointer exits.
        /// </summary>
        private static void HeaderMouseLeave(object sender, EventArgs e)
        {
            var control = sender as Control;
            if (control != null) control.Cursor = Cursors.Default;
        }

        /// <summary>
        /// When in game mode or maximized, the browser fills the client area below the header, with
        /// a height of at least 1. Otherwise it keeps the fixed 1100×630 area. The status label
        /// always follows the browser.
        /// </summary>
        private void LayoutBrowser()
        {
            if (gameMode || manuallyMaximized)
            {
                browser.Bounds = new Rectangle(0, 50, ClientSize.Width, Math.Max(1, ClientSize.Height - 50));
                status.Bounds = browser.Bounds;
            }
            else
            {
                browser.Bounds = new Rectangle(0, 50, 1100, 630);
                status.Bounds = browser.Bounds;
            }
            LayoutResizeHandles();
        }

        /// <summary>
        /// Places the five edge panels along the client edges and shows them only in game mode.
        /// Values are clamped so a very small client still gives positive sizes.
        /// </summary>
        private void LayoutResizeHandles()
        {
            int border = ResizeBorder;
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            // Each entry matches the resizeHandles entry with the same index. For example, at
            // 1600×900 the right strip is at (1592, 8) with size 8×884, and the bottom strip is at
            // (8, 892) with size 1584×8.
            var bounds = new[]
            {
                new Rectangle(0, border, border, Math.Max(1, height - border * 2)),
                new Rectangle(Math.Max(0, width - border), border, border, Math.Max(1, height - border * 2)),
                new Rectangle(border, Math.Max(0, height - border), Math.Max(1, width - border * 2), border),
                new Rectangle(0, Math.Max(0, height - border), border, border),
                new Rectangle(Math.Max(0, width - border), Math.Max(0, height - border), border, border)
            };
            for (int i = 0; i < resizeHandles.Length; i++)
            {
                resizeHandles[i].Bounds = bounds[i];
                // Outside game mode the panels are hidden. In game mode they are raised above the
                // browser and header each time, so they receive the edge presses.
                resizeHandles[i].Visible = gameMode;
                if (gameMode) resizeHandles[i].BringToFront();
            }
        }
    }
}
