/*
 * Drives navigation steps through the shared host's one browser. Pages are local files from
 * Shared.Page and Shared.Beside, or a TestServer whose reply can be delayed. Each result is read
 * back by running a script in the page, usually to get document.title. The cases cover a normal
 * open, a load that outlasts its timeout, and the Back, Forward, Refresh and Stop commands moving
 * through the history.
 */
using example;
using litcore.ictype;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace calriren.Tests
{
    public class NavigateTests
    {
        [Fact]
        public void OpensThePageAndReturnsWhenItIsReady()
        {
            Shared.Open(Shared.Page("<html><head><title>First</title></head><body>x</body></html>"));
            Assert.Equal("First", Shared.Js("return document.title"));
        }

        [Fact]
        public void APageThatNeverFinishesEndsAtTheTimeOutWithoutThrowing()
        {
            // A Delay of 60000 ms keeps the reply pending for far longer than the test runs, so
            // only the step's own timeout can end it.
            using (TestServer server = new TestServer(head => "<title>late</title>") { Delay = 60000 })
            {
                StringWriter log = new StringWriter();
                TextWriter console = Console.Out;
                // Console output goes into log so the step's message can be checked afterwards;
                // the finally block puts the real writer back even if Run throws.
                Console.SetOut(log);
                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    Shared.Run(new Flow(), new MBCefNavigate { Url = server.Url("/"), TimeOutSenconds = 1 });
                }
                finally
                {
                    Console.SetOut(console);
                }
                // With TimeOutSenconds = 1, the step is expected to return no sooner than 2000 ms
                // and no later than 5000 ms after the start, and not to throw.
                Assert.InRange(watch.ElapsedMilliseconds, 2000, 5000);
                Assert.Contains("#1058", log.ToString());
            }
        }

        [Fact]
        public void BackForwardReloadAndStopMoveThroughTheHistory()
        {
            string a = Shared.Page("<title>A</title><p id='a'>a</p>");
            string b = Shared.Beside(a, "b.html", "<title>B</title><p id='b'>b</p>");
            Shared.Open(a);
            Shared.Open(b);
            // The command can return before the earlier page has loaded. Waiting for a paragraph
            // that only page a contains is what makes the title check after it valid.
            Shared.Run(new Flow(), new MBCefCommond { CmdType = CommondType.Back }, Shared.WaitFor("//p[@id='a']"));
            Assert.Equal("A", Shared.Js("return document.title"));
            Shared.Run(new Flow(), new MBCefCommond { CmdType = CommondType.Forward }, Shared.WaitFor("//p[@id='b']"));
            Assert.Equal("B", Shared.Js("return document.title"));

            // The marker lives only in the page's script state. After Refresh and a one-second
            // pause, typeof reporting "undefined" shows the page really reloaded.
            Shared.Js("window.marker = 1");
            Shared.Run(new Flow(), new MBCefCommond { CmdType = CommondType.Refresh });
            Thread.Sleep(1000);
            Assert.Equal("undefined", Shared.Js("return typeof window.marker"));

            using (TestServer server = new TestServer(head => "<title>late</title>") { Delay = 3000 })
            {
                // A timeout of 0 lets the navigate step return at once, so Stop runs while the
                // server is still holding its 3 s reply. The title still being "B" after that
                // reply is due shows the late page never replaced the current one.
                Shared.Run(new Flow(), new MBCefNavigate { Url = server.Url("/"), TimeOutSenconds = 0 }, new MBCefCommond { CmdType = CommondType.Stop });
                Thread.Sleep(3000);
                Assert.Equal("B", Shared.Js("return document.title"));
            }
        }
    }
}
