using litsdk;
using Newtonsoft.Json;
using System;
using System.Text;

namespace example
{
    public static class Program
    {
        /// <summary>
        /// example FLOW.json: runs the flow's steps and prints its variables.
        /// example --config CLASS: opens that step's configuration dialog and prints its fields after it.
        /// </summary>
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Host host = Host.Start();
            if (args.Length == 2 && args[0] == "--config")
            {
                Activity step = (Activity)Activator.CreateInstance(Type.GetType(args[1] + ", calriren", true));
                host.ShowConfig(step);
                Console.WriteLine(JsonConvert.SerializeObject(step, Formatting.Indented));
                return 0;
            }
            Flow flow = Flow.Read(args[0]);
            try
            {
                flow.Run();
            }
            catch (Exception e)
            {
                Console.WriteLine("step failed: " + e.GetBaseException().Message);
                return 1;
            }
            flow.Print(Console.Out);
            return 0;
        }
    }
}
