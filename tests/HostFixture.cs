using example;
using litsdk;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace calriren.Tests
{
    /// <summary>The example host, started once and shared: every step drives its one browser.</summary>
    public static class Shared
    {
        public static readonly Host Host;

        static Shared()
        {
            Host = Host.Start();
        }

        /// <summary>Runs the steps through the example host; the flow holds the variables after them.</summary>
        public static Flow Run(Flow flow, params Activity[] steps)
        {
            flow.Steps.Clear();
            flow.Steps.AddRange(steps);
            flow.Run();
            return flow;
        }

        /// <summary>Opens the page, runs the steps after it, and gives the flow with a string variable "v".</summary>
        public static Flow Open(string url, params Activity[] steps)
        {
            Flow flow = new Flow();
            flow.Strs["v"] = "";
            Run(flow, new MBCefNavigate { Url = url, TimeOutSenconds = 10 });
            return Run(flow, steps);
        }

        /// <summary>Runs a script in the shared browser and gives its result.</summary>
        public static string Js(string script)
        {
            return Run(new Flow { Strs = { ["v"] = "" } }, new MBCefRunJs { JsCode = script, SaveVarName = "v" }).Strs["v"];
        }

        /// <summary>Writes files into a new temp folder and gives the file: URL of the first.</summary>
        public static string Page(string html, string name = "page.html")
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), html);
            return new Uri(Path.Combine(dir, name)).AbsoluteUri;
        }

        /// <summary>Writes a file beside the page at url and gives its file: URL.</summary>
        public static string Beside(string url, string name, string html)
        {
            Uri uri = new Uri(new Uri(url), name);
            File.WriteAllText(uri.LocalPath, html);
            return uri.AbsoluteUri;
        }

        public static MBCefWait WaitFor(string xpath)
        {
            return new MBCefWait { XPathStr = xpath, WaitAppear = true, TimeOutMillisecond = 5000 };
        }
    }
}
