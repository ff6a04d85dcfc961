/*
 * Runs browser flow steps against generated pages and checks what they do to a Flow's string, int
 * and list variables and to the live page. Each test builds a page with Shared.Page, adding a
 * sibling file with Shared.Beside where a link needs one. It then passes one or more step objects
 * with a Flow to Shared.Run, and reads results back from the flow's dictionaries or by running
 * script through Shared.Js. Tests that need a page already loaded call Shared.Open first, and
 * tests that change pages wait with Shared.WaitFor before checking the new one.
 */
using BrowserControls;
using example;
using litcore.ictype;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace calriren.Tests
{
    public class PageStepTests
    {
        /// <summary>
        /// Both links have class 'n' and point at b.html. The first has a numeric data-v and the
        /// second a non-numeric one plus target _blank, and the empty input serves as a write
        /// target.
        /// </summary>
        private const string Links = "<title>A</title><a class='n' data-v='12' href='b.html'>one</a><a class='n' data-v='x' href='b.html' target='_blank'>two</a><input id='f'>";

        [Fact]
        public void XPathReadsTheFirstMatchingPathIntoStringIntAndListVariables()
        {
            // Variables are seeded with values the steps must overwrite, so a step that skipped
            // its write would fail the asserts.
            Flow flow = new Flow();
            flow.Strs["s"] = "";
            flow.Ints["i"] = -1;
            flow.Ints["j"] = -1;
            flow.Lists["l"] = new List<string>();
            // The first XPathStr has two lines and the first of them matches nothing, so the step
            // uses the second path and s gets "12". Read into an int, the same value becomes 12,
            // while the non-numeric "x" ends up as 0 in j. A list variable collects the
            // textContent of every match, not only the first.
            Shared.Run(flow, new MBCefNavigate { Url = Shared.Page(Links), TimeOutSenconds = 10 },
                new MBCefXPath { XPathStr = "//nothing\n//a[@class='n']", Attribute = "data-v", RWVarName = "s" },
                new MBCefXPath { XPathStr = "//a[@class='n']", Attribute = "data-v", RWVarName = "i" },
                new MBCefXPath { XPathStr = "//a[@data-v='x']", Attribute = "data-v", RWVarName = "j" },
                new MBCefXPath { XPathStr = "//a[@class='n']", Attribute = "textContent", RWVarName = "l" });
            Assert.Equal("12", flow.Strs["s"]);
            Assert.Equal(12, flow.Ints["i"]);
            Assert.Equal(0, flow.Ints["j"]);
            Assert.Equal(new[] { "one", "two" }, flow.Lists["l"]);
        }

        [Fact]
        public void XPathWritesAVariableIntoAFieldAndFailsWhereNoneMatches()
        {
            // Shared.Open returns a Flow whose page is already loaded, so the following steps run
            // against Links without a navigate step.
            Flow flow = Shared.Open(Shared.Page(Links));
            flow.Strs["w"] = "hello";
            flow.Strs["none"] = "";
            // With TextReturn the step writes the variable's value into the matched input instead
            // of reading from it.
            Shared.Run(flow, new MBCefXPath { XPathStr = "//input[@id='f']", Attribute = "value", RWVarName = "w", XPathType = XPathType.TextReturn });
            Assert.Equal("hello", Shared.Js("return document.getElementById('f').value"));
            // The page has no textarea, so the write has no target and the step throws.
            Assert.ThrowsAny<Exception>(() => Shared.Run(flow, new MBCefXPath { XPathStr = "//textarea", Attribute = "value", RWVarName = "w", XPathType = XPathType.TextReturn }));
            // {none} is replaced by the empty string held in variable none, leaving only spaces as
            // the path, and the step fails with the message checked below.
            Exception empty = Assert.ThrowsAny<Exception>(() => Shared.Run(flow, new MBCefXPath { XPathStr = " {none} ", RWVarName = "w" }));
            Assert.Equal("XPath地址不能为空。", empty.Message);
        }

        [Fact]
        public void XPathClicksALinkInTheSameTabThenWaitsItsSleep()
        {
            string a = Shared.Page(Links);
            // Beside stores b.html next to page a, so the relative href of the links resolves to
            // it.
            Shared.Beside(a, "b.html", "<title>B</title><p id='b'>b</p>");
            Shared.Open(a);
            // The stopwatch starts before the click, so the elapsed time includes the step's Sleep
            // of 1500 ms; only a lower bound is asserted.
            Stopwatch watch = Stopwatch.StartNew();
            Shared.Run(new Flow(), new MBCefXPath { XPathStr = "//a[@data-v='12']", XPathType = XPathType.Click, Sleep = 1500 });
            Assert.True(watch.ElapsedMilliseconds >= 1500);
            // Waiting for the p element of b.html shows the click navigated the same tab before
            // its title is read.
            Shared.Run(new Flow(), Shared.WaitFor("//p[@id='b']"));
            Assert.Equal("B", Shared.Js("return document.title"));
        }

        [Fact]
        public void XPathClickOpensANewTabWhereNewWindowIsOnAndClosingItEndsItsPage()
        {
            // The server answers every request with an empty body and serves only to count the
            // requests page b sends.
            using (TestServer server = new TestServer(head => ""))
            {
                string a = Shared.Page(Links);
                // b.html requests the server's /tick path every 100 ms, so requests keep arriving
                // as long as its browser lives.
                string b = Shared.Beside(a, "b.html", "<title>B</title><p id='b'>b</p><script>setInterval(function () { var r = new XMLHttpRequest(); r.open('GET', '" + server.Url("/tick") + "'); r.send(); }, 100);</script>");
                TabControl tabs = Shared.Host.Tabs;
                Flow flow = Shared.Run(new Flow(), new MBCefNavigate { Url = a, NewWindow = true, TimeOutSenconds = 10 });
                // Tab controls belong to the UI thread, so every read goes through Invoke.
                int before = (int)tabs.Invoke(new Func<int>(() => tabs.TabPages.Count));
                Shared.Run(flow, new MBCefXPath { XPathStr = "//a[@data-v='x']", XPathType = XPathType.Click, Sleep = 2000 });
                // The target _blank link opens b in a new last tab, and its browser control is
                // taken from that tab page.
                BrowserCallbacks opened = (BrowserCallbacks)tabs.Invoke(new Func<BrowserCallbacks>(() => tabs.TabPages[tabs.TabPages.Count - 1].Controls.OfType<BrowserCallbacks>().First()));
                Assert.Equal(before + 1, (int)tabs.Invoke(new Func<int>(() => tabs.TabPages.Count)));
                Assert.Equal(b, opened.GetStartUrl());
                Assert.Equal("B", opened.PageTitle);
                // Script run through Shared.Js still sees title A, so the new tab did not replace
                // the flow's page.
                Assert.Equal("A", Shared.Js("return document.title"));
                // Closing the tab disposes its browser, whose page then sends nothing more.
                tabs.Invoke(new Action(() => { TabPage page = tabs.TabPages[tabs.TabPages.Count - 1]; tabs.TabPages.Remove(page); page.Dispose(); }));
                // The first pause lets requests already in flight arrive. The count taken then
                // must be nonzero, showing b did poll, and must not grow over the next 600 ms,
                // about six polling periods.
                Thread.Sleep(300);
                int sent = server.Requests.Count;
                Thread.Sleep(600);
                Assert.NotEqual(0, sent);
                Assert.Equal(sent, server.Requests.Count);
                Assert.Equal("A", Shared.Js("return document.title"));
            }
        }

        [Fact]
        public void WaitEndsWhenTheElementAppearsOrGoesAndFailsAfterTheTimeOut()
        {
            // After 1500 ms the script removes p#old and adds p#new, so one page covers both an
            // element appearing and one going.
            Shared.Open(Shared.Page("<p id='old'>o</p><script>setTimeout(function () { document.getElementById('old').remove(); var p = document.createElement('p'); p.id = 'new'; document.body.appendChild(p); }, 1500);</script>"));
            Stopwatch watch = Stopwatch.StartNew();
            // The wait for p#new returns only after the swap, which the next assert confirms by
            // p#old being gone.
            Shared.Run(new Flow(), Shared.WaitFor("//p[@id='new']"));
            Assert.Equal("true", Shared.Js("return !document.getElementById('old')"));
            // With WaitAppear false this wait succeeds because p#old has already been removed.
            Shared.Run(new Flow(), new MBCefWait { XPathStr = "//p[@id='old']", WaitAppear = false, TimeOutMillisecond = 1000 });
            // Restarting times only the failing wait below: it must not throw before its 1000 ms
            // timeout, and 3000 ms bounds the overhead.
            watch.Restart();
            Exception e = Assert.ThrowsAny<Exception>(() => Shared.Run(new Flow(), new MBCefWait { XPathStr = "//p[@id='never']", WaitAppear = true, TimeOutMillisecond = 1000 }));
            Assert.StartsWith("超时等待", e.Message);
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 3000);
        }

        [Fact]
        public void WaitToDisappearFailsWhileTheElementStays()
        {
            // p#here never goes away, so the wait for it to disappear runs out its 1000 ms and
            // throws.
            Shared.Open(Shared.Page("<p id='here'>h</p>"));
            Assert.ThrowsAny<Exception>(() => Shared.Run(new Flow(), new MBCefWait { XPathStr = "//p[@id='here']", WaitAppear = false, TimeOutMillisecond = 1000 }));
        }

        [Fact]
        public void RunJsStoresTheResultWithVariablesReplaced()
        {
            Flow flow = Shared.Open(Shared.Page("<title>T</title>"));
            // {n} in JsCode becomes 20 before the script runs, so it returns 21, which is stored
            // as the string "21" in Strs.
            flow.Ints["n"] = 20;
            Shared.Run(flow, new MBCefRunJs { JsCode = "return {n} + 1", SaveVarName = "v" });
            Assert.Equal("21", flow.Strs["v"]);
            // Without return the script yields undefined, and that is stored as the text
            // "undefined".
            Shared.Run(flow, new MBCefRunJs { JsCode = "document.title", SaveVarName = "v" });
            Assert.Equal("undefined", flow.Strs["v"]);
        }

        [Fact]
        public void PageInfoFillsUrlTitleImagesAndFrames()
        {
            // The duplicate a.png and the img without src check that the images list holds each
            // source once and skips missing ones; relative sources come back absolute, resolved
            // against the page URL.
            string url = Shared.Page("<title>Info</title><img src='a.png'><img src='a.png'><img src='b.png'><img><iframe name='f1'></iframe><iframe name='f2'></iframe><a id='next' href='b.html'>b</a>");
            string b = Shared.Beside(url, "b.html", "<title>B</title><p id='b'>b</p>");
            Flow flow = Shared.Open(url);
            flow.Strs["url"] = flow.Strs["title"] = flow.Strs["html"] = "";
            flow.Lists["images"] = new List<string>();
            flow.Lists["frames"] = new List<string>();
            // The list bound to HrefsVarName receives the iframe names f1 and f2, not the href of
            // the link.
            Shared.Run(flow, new MBCefPageInfo { UrlVarName = "url", TitleVarName = "title", HtmlVarName = "html", ImagesVarName = "images", HrefsVarName = "frames" });
            Assert.Equal(url, flow.Strs["url"]);
            Assert.Equal("Info", flow.Strs["title"]);
            Assert.Equal(new[] { new Uri(new Uri(url), "a.png").AbsoluteUri, new Uri(new Uri(url), "b.png").AbsoluteUri }, flow.Lists["images"]);
            Assert.Equal(new[] { "f1", "f2" }, flow.Lists["frames"]);
            // After clicking to b.html and waiting for it, a step that sets only UrlVarName
            // updates url to the new address.
            Shared.Run(flow, new MBCefXPath { XPathStr = "//a[@id='next']", XPathType = XPathType.Click }, Shared.WaitFor("//p[@id='b']"),
                new MBCefPageInfo { UrlVarName = "url" });
            Assert.Equal(b, flow.Strs["url"]);
        }

        [Fact]
        public void ScrollMovesToTopBottomAndByAWholeNumber()
        {
            // The page fixes scrollHeight at 5000 on documentElement and, once DOMContentLoaded
            // has fired and body exists, on body too, so MoveDown has a known end value.
            Flow flow = Shared.Open(Shared.Page("<script>Object.defineProperty(document.documentElement, 'scrollHeight', { value: 5000 }); document.addEventListener('DOMContentLoaded', function () { Object.defineProperty(document.body, 'scrollHeight', { value: 5000 }); });</script><p>p</p>"));
            // VisionMove by 300 takes scrollY from 0 to 300, and VariableMove by 100 then leaves
            // it at 200.
            Shared.Run(flow, new MBCefScroll { ScrollType = ScrollType.VisionMove, ScrollBy = "300" });
            Assert.Equal("300", Shared.Js("return window.scrollY"));
            Shared.Run(flow, new MBCefScroll { ScrollType = ScrollType.VariableMove, ScrollBy = "100" });
            Assert.Equal("200", Shared.Js("return window.scrollY"));
            Shared.Run(flow, new MBCefScroll { ScrollType = ScrollType.MoveDown });
            Assert.Equal("5000", Shared.Js("return window.scrollY"));
            Shared.Run(flow, new MBCefScroll { ScrollType = ScrollType.MoveUp });
            Assert.Equal("0", Shared.Js("return window.scrollY"));
            // ScrollBy must be a whole number, so 1.5 makes the step throw.
            Assert.ThrowsAny<Exception>(() => Shared.Run(flow, new MBCefScroll { ScrollType = ScrollType.VisionMove, ScrollBy = "1.5" }));
        }
    }
}
