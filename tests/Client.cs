using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garmeza.ZssjClient.Tests
{
    // Serves the page that the test gives for each request on 127.0.0.1, and keeps each request's target.
    internal sealed class TestSite : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> page;
        private readonly List<string> requests = new List<string>();

        public TestSite(Func<string, string> page)
        {
            this.page = page;
            listener.Start();
            Task.Run(async () =>
            {
                while (true) Answer(await listener.AcceptTcpClientAsync());
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public string[] Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        private void Answer(TcpClient client) => Task.Run(() =>
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var target = reader.ReadLine().Split(' ')[1];
                while (reader.ReadLine() != string.Empty) { }
                lock (requests) requests.Add(target);
                var body = Encoding.UTF8.GetBytes(page(target));
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        });

        public void Dispose() => listener.Stop();
    }

    // Starts the client as Program.Main does, with its hosts mapped to a test site. Every client runs on one
    // UI thread: Mono's WinForms posts awaited continuations to the first UI thread it had.
    internal sealed class Client : IDisposable
    {
        private static readonly BlockingCollection<Action> UiThreadWork = StartUiThread();
        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim();

        public Client(TestSite site = null, string dataHome = null)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                site == null ? null : "--host-resolver-rules=\"MAP *.soldeto.example 127.0.0.1:" + site.Port + "\"");
            UiThreadWork.Add(() =>
            {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                stopped.Set();
            });
            Wait(() => Application.OpenForms.OfType<MainForm>().Any(f => f.IsHandleCreated && f.Visible), "the main form is shown");
            Form = Application.OpenForms.OfType<MainForm>().Single();
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable()) action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public MainForm Form { get; }

        public Label Status => Get(f => f.Controls.OfType<Label>().Single());

        public WebView2 Browser => Get(f => f.Controls.OfType<WebView2>().Single());

        public T Get<T>(Func<MainForm, T> read) => (T)Form.Invoke(new Func<T>(() => read(Form)));

        public static HeaderPanel HeaderOf(Form form) => form.Controls.OfType<HeaderPanel>().Single();

        public Button HeaderButton(string text) => Get(f => HeaderOf(f).Controls.OfType<Button>().Single(b => b.Text == text));

        public void Click(string text) => Form.BeginInvoke(new Action(() => HeaderButton(text).PerformClick()));

        public void Navigate(string url) => Form.BeginInvoke(new Action(() => Browser.CoreWebView2.Navigate(url)));

        public string Script(string script) => Get(f => Browser.CoreWebView2.ExecuteScriptAsync(script)).Result;

        public void WaitForPage(string url) => Wait(() => Get(f => Browser.Source?.AbsoluteUri) == url, "the browser shows " + url);

        public static void Wait(Func<bool> condition, string what, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting until " + what);
                Thread.Sleep(100);
            }
        }

        // Runs xdotool on the client's display, e.g. to drive the pointer as a person would.
        public static void XDoTool(string arguments) => Process.Start("xdotool", arguments).WaitForExit();

        // Presses a key in the client's window.
        public void Key(string key) => XDoTool("key --window " + Get(f => f.Handle) + " " + key);

        public ExitDialog ExitDialog => Application.OpenForms.OfType<ExitDialog>().SingleOrDefault();

        // Closes the client through its exit dialog's 确定退出, once its browser has started or failed.
        public void Dispose()
        {
            if (stopped.IsSet) return;
            Wait(() => Get(f => Browser.CoreWebView2 != null || Status.Text != "正在加载登录页面…"), "the browser starts or fails");
            Form.BeginInvoke(new Action(Form.Close));
            Wait(() => ExitDialog != null, "the exit dialog is shown");
            ExitDialog.Invoke(new Action(() => ((Button)ExitDialog.AcceptButton).PerformClick()));
            Assert.True(stopped.Wait(30000), "The client didn't stop");
        }
    }
}
