// Stand-in for the host program's step bases (litcore.iecef), enums (litcore.ictype) and table lock
// (litcore.activity): plain, with the fields the plug-in's steps read. The real host can't be had here.
using litcore.ictype;
using litsdk;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace litcore.ictype
{
    public enum CommondType { Back, Forward, Stop, Refresh }
    public enum XPathType { ByPath, TextReturn, Click }
    public enum ScrollType { MoveUp, MoveDown, VisionMove, VariableMove }
    public enum ScreenShotType { 当前浏览器主框体, 指定元素 }
}

namespace litcore.activity
{
    public static class TableActivity
    {
        public static readonly object LockTable = new object();
    }
}

namespace litcore.iecef
{
    public abstract class Navigate : ProcessActivity
    {
        public static bool SupportReferer;
        public string Url = "";
        public string Referer = "";
        public bool NewWindow;
        public int TimeOutSenconds = 30;
    }

    public abstract class Commond : ProcessActivity
    {
        public CommondType CmdType;
    }

    public abstract class Wait : ProcessActivity
    {
        public string XPathStr = "";
        public string FrameName = "";
        public bool WaitAppear = true;
        public int TimeOutMillisecond = 10000;
    }

    public abstract class ScreenShot : ProcessActivity
    {
        public ScreenShotType ScreenShotType;
        public string XPathStr = "";
        public string ImageFormat = "";
        public bool UseTempPath;
        public string SaveFilePathVarName = "";
        public bool SaveToClipboard;
    }

    public abstract class PageInfo : ProcessActivity
    {
        public string HtmlVarName = "";
        public string UrlVarName = "";
        public string TitleVarName = "";
        public string ImagesVarName = "";
        public string HrefsVarName = "";
    }

    public abstract class RunJs : ProcessActivity
    {
        public string FrameName = "";
        public string JsCode = "";
        public string SaveVarName = "";
    }

    public abstract class Scroll : ProcessActivity
    {
        public ScrollType ScrollType;
        public string ScrollBy = "";
    }

    public abstract class Proxy : ProcessActivity
    {
        public string ProxySetting = "";
    }

    public abstract class Sniffer : ProcessActivity
    {
        public string Urls = "";
        public string DataVarName = "";
        public bool DataIsFile;
        public string Encoding = "utf-8";

        /// <summary>True when the URL contains one of the non-empty filter lines.</summary>
        public bool IsMatch(string url, List<string> filter)
        {
            return filter.Select(f => f.Trim()).Any(f => f != "" && url.Contains(f));
        }
    }

    public abstract class ToPdf : ProcessActivity
    {
        public string PdfPath = "";
    }

    /// <summary>
    /// The XPath step's base and the host's script builders. Each script is run as a function body
    /// in the page; of the XPaths given (one a line) the first that matches is used.
    /// </summary>
    public abstract class XPath : ProcessActivity
    {
        public string XPathStr = "";
        public string Attribute = "";
        public XPathType XPathType;
        public string RWVarName = "";
        public int Sleep;

        private const string FindNodes =
            "var xps=XPS,nodes=[];for(var i=0;i<xps.length&&nodes.length==0;i++){var x=xps[i].trim();if(x=='')continue;" +
            "var r=document.evaluate(x,document,null,XPathResult.ORDERED_NODE_SNAPSHOT_TYPE,null);" +
            "for(var j=0;j<r.snapshotLength;j++)nodes.push(r.snapshotItem(j));}" +
            "function read(n,a){return n.hasAttribute&&n.hasAttribute(a)?n.getAttribute(a):n[a];}\n";

        private static string Find(List<string> xpaths)
        {
            return FindNodes.Replace("XPS", JsonConvert.SerializeObject(xpaths));
        }

        /// <summary>Returns a JSON array with the attribute or property of every matching node.</summary>
        public static string CefGetAttByXPathJs(List<string> xpaths, string attribute, bool firstMatch)
        {
            return Find(xpaths) + "var a=" + JsonConvert.SerializeObject(attribute) +
                ";return JSON.stringify(nodes.map(function(n){var v=read(n,a);return v==null?'':String(v);}));";
        }

        /// <summary>Sets the attribute or property on every matching node; returns nothing when one matched.</summary>
        public static string CefSetAttByXPathJs(List<string> xpaths, string attribute, string value, bool firstMatch)
        {
            return Find(xpaths) + "if(nodes.length==0)return false;var a=" + JsonConvert.SerializeObject(attribute) +
                ",v=" + JsonConvert.SerializeObject(value) +
                ";nodes.forEach(function(n){if(a in n)n[a]=v;else n.setAttribute(a,v);});";
        }

        /// <summary>Clicks the first matching node; returns nothing when one matched.</summary>
        public static string CefClickByXPathJs(List<string> xpaths, string attribute, bool firstMatch)
        {
            return Find(xpaths) + "if(nodes.length==0)return false;nodes[0].click();";
        }

        /// <summary>Returns true when a node matches, false when none does.</summary>
        public static string CefElementExistJs(List<string> xpaths, bool firstMatch)
        {
            return Find(xpaths) + "return nodes.length>0;";
        }

        /// <summary>Returns the matching IMG's pixels as base64, drawn through a canvas.</summary>
        public static string CefImageByXPathJs(List<string> xpaths, bool firstMatch)
        {
            return Find(xpaths) + "if(nodes.length==0)return null;var img=nodes[0],c=document.createElement('canvas');" +
                "c.width=img.naturalWidth||img.width;c.height=img.naturalHeight||img.height;c.getContext('2d').drawImage(img,0,0);" +
                "return c.toDataURL('image/png').split(',')[1];";
        }

        public static string GetRnd()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>The element-picking script the host runs after a load in design mode; not used here.</summary>
        public static string GetAfterLoadJs()
        {
            return "";
        }
    }
}
