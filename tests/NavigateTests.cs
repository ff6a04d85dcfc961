using example;
using Xunit;

namespace calriren.Tests
{
    public class NavigateTests
    {
        [Fact]
        public void OpensThePageAndReturnsWhenItIsReady()
        {
            string url = Shared.Page("<html><head><title>First</title></head><body>x</body></html>");
            Flow flow = new Flow();
            flow.Strs["title"] = "";
            Shared.Run(flow, new MBCefNavigate { Url = url, TimeOutSenconds = 10 }, new MBCefRunJs { JsCode = "return document.title", SaveVarName = "title" });
            Assert.Equal("First", flow.Strs["title"]);
        }
    }
}
