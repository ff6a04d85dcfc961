/*
 * Turns a JSON array of frame records into Frame objects; if deserialization throws, the exception
 * is swallowed and an empty list is returned.
 */
using System.Collections.Generic;

namespace calriren
{
    public class Frame
    {
        public string id = "";
        public string name = "";
        public string src = "";
        public static List<Frame> GetFrames(string json)
        {
            List<Frame> list = new List<Frame>();
            try
            {
                list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Frame>>(json);
            }
            catch { }
            return list;
        }
    }

}
