using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Garmeza.ZssjClient.Tests
{
    public class ClientTests
    {
        private const string LoginPage = "http://game.soldeto.example/?ct=lander&ac=zssj&u=12793";
        private const string Page = "<html><body><p>page</p></body></html>";

        [Fact]
        public void StartsAsAFramelessCentredWindowWithHeaderAndLoadingText()
        {
            using (var client = new Client())
            {
                Assert.Equal(FormBorderStyle.None, client.Get(f => f.FormBorderStyle));
                Assert.Equal(new Size(1100, 680), client.Get(f => f.ClientSize));
                var screen = client.Get(f => Screen.FromControl(f).WorkingArea);
                Assert.Equal(new Point(screen.Left + (screen.Width - 1100) / 2, screen.Top + (screen.Height - 680) / 2), client.Get(f => f.Location));
                Assert.Equal(new[] { "刷新", "官网", "攻略", "礼包", "客服", "—", "□", "×" },
                    client.Get(f => Client.HeaderOf(f).Controls.OfType<Button>().Select(b => b.Text).ToArray()));
                Assert.Equal("正在加载登录页面…", client.Status.Text);
            }
        }

        [Fact]
        public void HeaderPaintsItsGradientAndBottomLine()
        {
            using (var client = new Client())
            {
                var bitmap = client.Get(f =>
                {
                    var header = Client.HeaderOf(f);
                    var image = new Bitmap(header.Width, header.Height);
                    header.DrawToBitmap(image, new Rectangle(Point.Empty, header.Size));
                    return image;
                });
                Assert.Equal(Color.FromArgb(15, 15, 18), bitmap.GetPixel(0, 20));
                Assert.Equal(Color.FromArgb(165, 112, 42), bitmap.GetPixel(600, 49));
                Assert.True(bitmap.GetPixel(1090, 20).R > 40, "the gradient turns brown to the right");
            }
        }

        [Fact]
        public void LoadsTheLoginPageWithTheChannel()
        {
            using (var site = new TestSite(target => Page))
            using (var client = new Client(site))
            {
                client.WaitForPage(LoginPage);
                Assert.Contains("/?ct=lander&ac=zssj&u=12793", site.Requests);
                Assert.False(client.Status.Visible);
            }
        }

        [Fact]
        public void ShowsTheReasonWhereTheBrowserCannotStart()
        {
            using (var client = new Client(dataHome: "/dev/null/data"))
            {
                Client.Wait(() => client.Status.Text.StartsWith("登录页面加载失败\r\n"), "the failure shows");
                Assert.True(client.Status.Visible);
            }
        }

        [Fact]
        public void TagsTheLoginAndRegisterFormsWithTheChannel()
        {
            // The register form comes later, in a frame that it sends to.
            const string forms = "<html><body><div class='mod-type'><form id='login-form' action='/login'></form></div><iframe name='sent'></iframe>"
                + "<script>setTimeout(function(){var f=document.createElement('form');f.action='/register';f.target='sent';"
                + "f.innerHTML=\"<input type='hidden' name='do' value='register'>\";document.body.appendChild(f);},300)</script></body></html>";
            using (var site = new TestSite(target => target.StartsWith("/?") ? forms : Page))
            using (var client = new Client(site))
            {
                client.WaitForPage(LoginPage);
                Client.Wait(() => client.Script("document.forms.length==2&&document.forms[1].elements['form[reg_canal]'].value") == "\"12793\"", "the later form is tagged");
                Assert.Equal("\"auto\"", client.Script("document.querySelector('.mod-type').style.marginLeft"));
                client.Script("document.forms[1].submit()");
                Client.Wait(() => site.Requests.Contains("/register?do=register&form%5Breg_canal%5D=12793"), "the register form sends its channel");
                client.Script("document.getElementById('login-form').submit()");
                Client.Wait(() => site.Requests.Contains("/login?reg_canal=12793"), "the login form sends its channel");
            }
        }

        [Fact]
        public void ReloadsABlankLoginPageTwiceThenLeavesItAndSparesCallbackPages()
        {
            using (var site = new TestSite(target => "<html><body></body></html>"))
            using (var client = new Client(site))
            {
                Client.Wait(() => site.Requests.Any(r => r.Contains("client_retry=2")), "the second retry");
                Thread.Sleep(1500);
                var logins = site.Requests.Where(r => r.StartsWith("/?ct=lander")).ToArray();
                Assert.Equal(3, logins.Length);
                Assert.StartsWith("/?ct=lander&ac=zssj&u=12793&client_retry=1&t=", logins[1]);
                client.Navigate("http://game.soldeto.example/QQlogin/example/oauth/callback.php");
                client.WaitForPage("http://game.soldeto.example/QQlogin/example/oauth/callback.php");
                Thread.Sleep(1500);
                Assert.Equal(3, site.Requests.Count(r => r.StartsWith("/?ct=lander")));
            }
        }

        [Fact]
        public void OpensNewWindowsInTheSameView()
        {
            using (var site = new TestSite(target => Page))
            using (var client = new Client(site))
            {
                client.WaitForPage(LoginPage);
                client.Script("setTimeout(function(){window.open('http://game.soldeto.example/opened');})");
                client.WaitForPage("http://game.soldeto.example/opened");
            }
        }

        [Fact]
        public void EntersGameModeOnAGameAddressAndLeavesItOnTheLoginPage()
        {
            using (var site = new TestSite(target => Page))
            using (var client = new Client(site))
            {
                client.WaitForPage(LoginPage);
                client.Navigate("http://game.soldeto.example/?ct=h5game");
                client.WaitForPage("http://game.soldeto.example/?ct=h5game");
                Assert.Equal(client.Get(f => Screen.FromControl(f).WorkingArea), client.Get(f => f.Bounds));
                Assert.Equal(new Size(900, 600), client.Get(f => f.MinimumSize));
                Assert.True(client.Get(f => ResizeHandles(f).All(p => p.Visible) && GoldBorder(f).Visible));
                client.Navigate("http://game.soldeto.example/?ct=lander&ac=zssj");
                client.WaitForPage("http://game.soldeto.example/?ct=lander&ac=zssj");
                Assert.Equal(new Size(1100, 680), client.Get(f => f.ClientSize));
                Assert.False(client.Get(f => ResizeHandles(f).Any(p => p.Visible) || GoldBorder(f).Visible));
            }
        }

        [Fact]
        public void RefreshButtonAndF5ReloadThePage()
        {
            using (var site = new TestSite(target => Page))
            using (var client = new Client(site))
            {
                client.WaitForPage(LoginPage);
                client.Click("刷新");
                Client.Wait(() => site.Requests.Count(r => r == "/?ct=lander&ac=zssj&u=12793") == 2, "the refresh button reloads");
                client.Key("F5");
                Client.Wait(() => site.Requests.Count(r => r == "/?ct=lander&ac=zssj&u=12793") == 3, "F5 reloads");
            }
        }

        [Fact]
        public void MaximizesToTheWorkingAreaAndRestoresByButtonAndF11()
        {
            using (var client = new Client())
            {
                var before = client.Get(f => f.Bounds);
                var workingArea = client.Get(f => Screen.FromControl(f).WorkingArea);
                client.Click("□");
                Client.Wait(() => client.Get(f => f.Bounds) == workingArea, "the button maximizes");
                client.Click("❐");
                Client.Wait(() => client.Get(f => f.Bounds) == before, "the button restores");
                client.Key("F11");
                Client.Wait(() => client.Get(f => f.Bounds) == workingArea, "F11 maximizes");
                Assert.NotNull(client.HeaderButton("❐"));
                client.Key("F11");
                Client.Wait(() => client.Get(f => f.Bounds) == before, "F11 restores");
            }
        }

        [Fact]
        public void ClosingAsksFirstAndContinueKeepsTheClient()
        {
            using (var client = new Client())
            {
                client.Click("×");
                Client.Wait(() => client.ExitDialog != null, "the exit dialog is shown");
                var dialog = client.ExitDialog;
                Assert.Equal("确定退出", ((Button)dialog.AcceptButton).Text);
                dialog.Invoke(new Action(() => ((Button)dialog.CancelButton).PerformClick()));
                Client.Wait(() => client.ExitDialog == null, "the exit dialog closes");
                Assert.True(client.Get(f => f.Visible));
            } // Dispose closes the client through 确定退出 and checks that it stops.
        }

        [Fact]
        public void DraggingTheHeaderMovesTheWindowAndTheRightEdgeWidensItInGameMode()
        {
            using (var site = new TestSite(target => Page))
            using (var client = new Client(site))
            {
                var start = client.Get(f => f.Location);
                Drag(start.X + 100, start.Y + 25, 100, 50);
                Client.Wait(() => client.Get(f => f.Location) == new Point(start.X + 100, start.Y + 50), "the window moves with the drag");
                client.WaitForPage(LoginPage);
                client.Navigate("http://game.soldeto.example/?ct=h5game");
                Client.Wait(() => client.Get(f => f.MinimumSize.Width) == 900, "game mode");
                client.Click("❐");
                Client.Wait(() => client.Get(f => f.Width) == 1100, "the window is restored");
                var bounds = client.Get(f => f.Bounds);
                Drag(bounds.Right - 4, bounds.Top + 300, 100, 0);
                Client.Wait(() => client.Get(f => f.Width) == 1200, "the right edge widens the window");
            }
        }

        private static Panel[] ResizeHandles(Form form) => form.Controls.OfType<Panel>().Where(p => !(p is HeaderPanel)).ToArray();

        private static Panel GoldBorder(Form form) => Client.HeaderOf(form).Controls.OfType<Panel>().Single();

        private static void Drag(int x, int y, int dx, int dy) =>
            Client.XDoTool($"mousemove {x} {y} mousedown 1 sleep 0.5 mousemove {x + dx / 2} {y + dy / 2} sleep 0.3 mousemove {x + dx} {y + dy} sleep 0.5 mouseup 1");
    }
}
