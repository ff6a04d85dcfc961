/*
 * Checks the network steps against TestServer instances, which record each request's raw head in
 * Requests. Braces in step settings are filled from the flow's variables: a proxy address takes
 * {port} from flow.Ints, and the user agent and language take {n}. The cases cover a proxy being
 * set and cleared, request headers, the header dialog, and MBSniffer capturing matching responses
 * into DataTables, either as text or as a temp file.
 */
using example;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace calriren.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void ProxySendsPagesThroughTheProxyUntilItIsCleared()
        {
            using (TestServer proxy = new TestServer(head => "<title>via proxy</title>"))
            using (TestServer server = new TestServer(head => "<title>direct</title>"))
            {
                Flow flow = new Flow();
                flow.Ints["port"] = proxy.Port;
                // The host proxied.test is never resolved, so the page can only arrive through the
                // proxy. A proxy receives the absolute URL in its request line, which is what the
                // StartsWith check on the next lines reads.
                Shared.Run(flow, new MBCefProxy { ProxySetting = "http://127.0.0.1:{port}" }, new MBCefNavigate { Url = "http://proxied.test/page", TimeOutSenconds = 10 });
                Assert.Equal("via proxy", Shared.Js("return document.title"));
                Assert.StartsWith("GET http://proxied.test/page ", proxy.Requests.Single());

                // An empty ProxySetting switches back to direct loading, so this request reaches
                // server and the proxy's count stays at one.
                Shared.Run(flow, new MBCefProxy { ProxySetting = "" }, new MBCefNavigate { Url = server.Url("/"), TimeOutSenconds = 10 });
                Assert.Equal("direct", Shared.Js("return document.title"));
                Assert.Single(proxy.Requests);
                // A setting without a scheme is expected to throw UriFormatException rather than
                // be ignored.
                Assert.Throws<UriFormatException>(() => Shared.Run(flow, new MBCefProxy { ProxySetting = "127.0.0.1" }));

                // There is no SOCKS client here: a SOCKS proxy fails the load, and the page stays.
                Shared.Run(flow, new MBCefProxy { ProxySetting = "socks4://127.0.0.1:{port}" }, new MBCefNavigate { Url = server.Url("/socks"), TimeOutSenconds = 1 }, new MBCefProxy());
                // server.Requests still holding only its first request shows that the /socks load
                // did not fall back to a direct request either.
                Assert.Equal("direct", Shared.Js("return document.title"));
                Assert.Single(proxy.Requests);
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public void UserAgentAndLanguageGoWithEveryLaterRequest()
        {
            using (TestServer server = new TestServer(head => "<title>seen</title>"))
            {
                Flow flow = new Flow();
                flow.Ints["n"] = 7;
                // A step with no user agent set must throw; any exception type passes.
                Assert.ThrowsAny<Exception>(() => Shared.Run(flow, new MBCefUserAgent()));
                // Both {n} placeholders become 7. The headers set here must then ride along on
                // both later navigations.
                Shared.Run(flow, new MBCefUserAgent { UserAgent = "agent-{n}", Accept_Language = "zh-CN,{n}" },
                    new MBCefNavigate { Url = server.Url("/one"), TimeOutSenconds = 10 }, new MBCefNavigate { Url = server.Url("/two"), TimeOutSenconds = 10 });
                Assert.Equal("seen", Shared.Js("return document.title"));
                Assert.Equal(2, server.Requests.Count);
                // Every recorded head is checked, so the second request must carry the headers
                // too. The "\n" after each value means the value has to end exactly there.
                Assert.All(server.Requests, head => Assert.Contains("User-Agent: agent-7\n", head));
                Assert.All(server.Requests, head => Assert.Contains("Accept-Language: zh-CN,7\n", head));
            }
        }

        [Fact]
        public void UserAgentDialogShowsTheValuesAndOkStoresThemTrimmed()
        {
            MBCefUserAgent step = new MBCefUserAgent { UserAgent = "old agent", Accept_Language = "en" };
            Form main = Shared.Host.MainForm;
            // ShowConfig is queued on the UI thread with BeginInvoke, so the test thread stays
            // free to find and fill the dialog. The loop then polls up to 100 times at 100 ms,
            // about 10 s, for an open form holding a txtContent box.
            main.BeginInvoke(new Action(step.ShowConfig));
            Form dialog = null;
            for (int i = 0; i < 100 && dialog == null; i++)
            {
                Thread.Sleep(100);
                // Forms and their controls belong to the UI thread, so every read and write of the
                // dialog goes through main.Invoke.
                dialog = (Form)main.Invoke(new Func<Form>(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.Find("txtContent", true).Any())));
            }
            Func<string, TextBox> box = name => (TextBox)dialog.Controls.Find(name, true).Single();
            string[] shown = (string[])main.Invoke(new Func<string[]>(() => new[] { box("txtContent").Text, box("txtLaunguage").Text, box("tbActivityName").Text }));
            // The third box shows the step's default name, since step.Name was never set.
            Assert.Equal(new[] { "old agent", "en", "设置请求头" }, shown);
            main.Invoke(new Action(() =>
            {
                // Each value is padded with spaces to see which of them the OK path trims.
                box("txtContent").Text = "  new agent ";
                box("txtLaunguage").Text = " fr ";
                box("tbActivityName").Text = " my step ";
                ((Button)dialog.AcceptButton).PerformClick();
            }));
            // The stored values may land after Invoke returns, so the test polls up to 50 times at
            // 100 ms until Name holds the entered text.
            for (int i = 0; i < 50 && step.Name != " my step "; i++) Thread.Sleep(100);
            Assert.Equal("new agent", step.UserAgent);
            Assert.Equal("fr", step.Accept_Language);
            // The name keeps its spaces, while the user agent and language are stored trimmed.
            Assert.Equal(" my step ", step.Name);
        }

        [Fact]
        public void SnifferAddsEachMatchingResponseOnceAsTextOrAsATempFile()
        {
            using (TestServer server = new TestServer(head => head.StartsWith("GET /data") ? "{\"k\":\"值\"}" : "<title>other</title>"))
            {
                Flow flow = new Flow();
                flow.Tables["t"] = new DataTable();
                flow.Tables["f"] = new DataTable();
                // Urls holds one pattern per line; "/nothing" never matches here. The same step
                // object is run twice on the next line, yet only one row is expected for the
                // single matching response.
                MBSniffer text = new MBSniffer { Urls = "/data.json\n/nothing", DataVarName = "t", Encoding = "utf-8" };
                Shared.Run(flow, text, text, new MBCefNavigate { Url = server.Url("/data.json"), TimeOutSenconds = 10 }, new MBCefNavigate { Url = server.Url("/other"), TimeOutSenconds = 10 });
                DataRow row = flow.Tables["t"].Rows.Cast<DataRow>().Single();
                Assert.Equal(server.Url("/data.json"), row["url"]);
                // In text mode the 文件路径 column holds the decoded body itself. The size "9" is its
                // character count: { " k " : " 值 " } is 9 characters.
                Assert.Equal("{\"k\":\"值\"}", row["文件路径"]);
                Assert.Equal("9", row["size"]);

                // With DataIsFile set and no Encoding, the column holds a temp file path whose
                // bytes equal the raw body. The size "11" is the byte count: 8 one-byte characters
                // plus 3 bytes for 值 in UTF-8.
                Shared.Run(flow, new MBSniffer { Urls = "/data.bin", DataVarName = "f", DataIsFile = true }, new MBCefNavigate { Url = server.Url("/data.bin"), TimeOutSenconds = 10 });
                row = flow.Tables["f"].Rows.Cast<DataRow>().Single();
                Assert.Equal(System.Text.Encoding.UTF8.GetBytes("{\"k\":\"值\"}"), File.ReadAllBytes((string)row["文件路径"]));
                Assert.Equal("11", row["size"]);
            }
        }
    }
}
