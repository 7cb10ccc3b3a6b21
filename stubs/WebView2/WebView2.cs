/*
 * Stand-in for the WebView2 runtime, used where it doesn't exist (Linux under Mono): it is not the
 * Microsoft.Web.WebView2 package, which Windows builds reference instead. It has only the members
 * that MainForm calls, and hands the page to Debian's chromium through PuppeteerSharp: chromium runs
 * headless, its screencast frames are painted in the control, and clicks and typed keys go back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal IBrowser Browser { get; private set; }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Running as root needs chromium's sandbox off; the real runtime reads the environment variable too.
            var arguments = new List<string> { "--no-sandbox", "--disable-gpu", "--disable-quic" };
            arguments.AddRange(SplitArguments(options?.AdditionalBrowserArguments));
            arguments.AddRange(SplitArguments(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")));
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"),
                Headless = true,
                UserDataDir = userDataFolder,
                Args = arguments.ToArray()
            });
            return new CoreWebView2Environment { Browser = browser };
        }

        // Splits a command line at spaces outside double quotes; the quotes stay, as chromium's command line is one string.
        private static IEnumerable<string> SplitArguments(string commandLine)
        {
            var argument = new StringBuilder();
            bool quoted = false;
            foreach (char c in (commandLine ?? string.Empty) + " ")
            {
                if (c != ' ' || quoted)
                {
                    if (c == '"') quoted = !quoted;
                    argument.Append(c);
                }
                else if (argument.Length > 0)
                {
                    yield return argument.ToString();
                    argument.Clear();
                }
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly IPage page;
        private readonly WinForms.WebView2 view;
        private Task pending = Task.CompletedTask;
        private int handledWindows;

        internal CoreWebView2(IPage page, WinForms.WebView2 view)
        {
            this.page = page;
            this.view = view;
            page.Request += async (sender, e) =>
            {
                try
                {
                    if (e.Request.IsNavigationRequest && e.Request.Frame == page.MainFrame)
                        view.Invoke(new Action(() => NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = e.Request.Url })));
                    await e.Request.ContinueAsync();
                }
                catch (Exception)
                {
                }
            };
            page.Load += (sender, e) =>
            {
                var source = new Uri(page.Url);
                view.BeginInvoke(new Action(() =>
                {
                    view.Source = source;
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
                }));
            };
            page.Popup += (sender, e) =>
            {
                if (handledWindows == 0) return;
                handledWindows--;
                Send(p => e.PopupPage.CloseAsync());
            };
            ((CDPSession)page.Client).MessageReceived += (sender, e) =>
            {
                if (e.MessageID == "Page.windowOpen")
                {
                    var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = e.MessageData.GetProperty("url").GetString() };
                    view.Invoke(new Action(() => NewWindowRequested?.Invoke(this, args)));
                    if (args.Handled) handledWindows++;
                }
                else if (e.MessageID == "Page.screencastFrame")
                {
                    // Copied to a bitmap: Mono paints no JPEG-decoded image on screen.
                    Bitmap frame;
                    using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(e.MessageData.GetProperty("data").GetString()))))
                        frame = new Bitmap(image);
                    Send(p => p.Client.SendAsync("Page.screencastFrameAck", new { sessionId = e.MessageData.GetProperty("sessionId").GetInt32() }));
                    view.BeginInvoke(new Action(() => view.ShowFrame(frame)));
                }
            };
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Navigate(string uri) => Send(p => p.Client.SendAsync("Page.navigate", new { url = uri }));

        // Answers the script's value as JSON, "null" for undefined, as WebView2 does.
        public Task<string> ExecuteScriptAsync(string script) =>
            page.EvaluateExpressionAsync<string>("JSON.stringify(eval(" + JsonSerializer.Serialize(script) + "))??'null'");

        internal void Reload() => Send(p => p.Client.SendAsync("Page.reload"));

        // Sends to chromium in order, without waiting; a failed step doesn't stop the next.
        internal void Send(Func<IPage, Task> step)
        {
            lock (page) pending = pending.ContinueWith(t => step(page)).Unwrap();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private CoreWebView2Environment environment;
        private Image frame;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source { get; internal set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            this.environment = environment;
            var pages = await environment.Browser.PagesAsync();
            var page = pages.Length > 0 ? pages[0] : await environment.Browser.NewPageAsync();
            await page.SetViewportAsync(new ViewPortOptions { Width = Math.Max(1, Width), Height = Math.Max(1, Height) });
            await page.SetRequestInterceptionAsync(true);
            var core = new CoreWebView2(page, this);
            await page.Client.SendAsync("Page.startScreencast", new { format = "jpeg", quality = 90 });
            CoreWebView2 = core;
        }

        public void Reload() => CoreWebView2?.Reload();

        internal void ShowFrame(Image image)
        {
            frame?.Dispose();
            frame = image;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int width = Math.Max(1, Width), height = Math.Max(1, Height);
            CoreWebView2?.Send(p => p.SetViewportAsync(new ViewPortOptions { Width = width, Height = height }));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            CoreWebView2?.Send(async p =>
            {
                await p.Mouse.MoveAsync(e.X, e.Y);
                await p.Mouse.DownAsync();
            });
        }

        protected override void OnMouseUp(MouseEventArgs e) => CoreWebView2?.Send(p => p.Mouse.UpAsync());

        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            string key = e.KeyCode == Keys.Enter ? "Enter" : e.KeyCode == Keys.Back ? "Backspace" : e.KeyCode == Keys.Tab ? "Tab" : null;
            if (key != null) CoreWebView2?.Send(p => p.Keyboard.PressAsync(key));
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar)) CoreWebView2?.Send(p => p.Keyboard.SendCharacterAsync(e.KeyChar.ToString()));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && environment != null) Task.Run(() => environment.Browser.CloseAsync()).Wait(5000);
            base.Dispose(disposing);
        }
    }
}
