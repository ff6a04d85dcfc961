using example;
using litsdk;
using System;
using System.Collections.Generic;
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
            flow.Steps.AddRange(steps);
            flow.Run();
            return flow;
        }

        /// <summary>Writes a page into a new temp folder and gives its file: URL.</summary>
        public static string Page(string html, string name = "page.html")
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), html);
            return new Uri(Path.Combine(dir, name)).AbsoluteUri;
        }
    }
}
