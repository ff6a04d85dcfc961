/*
 * Reads, writes or clicks page elements in the shared MiniBlink web view, located by one or more
 * XPath lines, and can then wait. Execute builds a script with the inherited Cef...Js helpers,
 * runs it through the browser and reads the returned value according to XPathType. Read results go
 * into the variable named by RWVarName in a way that depends on that variable's type. After any
 * action, a pause of Sleep milliseconds keeps the message loop running and honours cancellation.
 */
using litcore.iecef;
using litcore.ictype;
using litsdk;
using MiniBlinkPinvoke;
using Newtonsoft.Json;
using StringTable;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace calriren
{
    [ActivityInfo(Name = "取值点击", IsFront = false, IsWinForm = true, RefFile = "node.dll,Plugins", Index = 8)]
    public class MBCefXPath : XPath
    {
        [HandleProcessCorruptedStateExceptions]
        public override void Execute(ActivityContext context)
        {
            MBCefLoad.InitializeOnMainForm();
            BrowserCallbacks browser = MBCefLoad.Browser;
            string xpathText = context.ReplaceVar(XPathStr).Trim();
            if (xpathText == "")
            {
                throw new Exception("XPath地址不能为空。");
            }
            // Tabs are removed and the text is split on newlines, so each line becomes one XPath
            // entry for the script builder; a two-line input gives two entries.
            List<string> xpath = xpathText.Replace("\t", "").Split(new char[]
            {
                '\n'
            }).ToList<string>();
            XPathType cmdType = XPathType;
            switch (cmdType)
            {
                case XPathType.ByPath:
                    {
                        string result = browser.RunScript(CefGetAttByXPathJs(xpath, Attribute, true)).ToString();
                        if (result == null)
                        {
                            throw new Exception(StringResources.yX1iMCDQ7i(576));
                        }
                        // The script result is expected to be a JSON array of strings. String and
                        // integer targets use only its first element, and an empty array yields an
                        // empty string.
                        List<string> list = JsonConvert.DeserializeObject<List<string>>(result);
                        string text;
                        if (list.Count == 0)
                        {
                            text = "";
                        }
                        else
                        {
                            text = list[0];
                        }
                        if (context.ContainsStr(RWVarName))
                        {
                            context.SetVarStr(RWVarName, text);
                            API.WriteLog(string.Format(StringResources.yX1iMCDQ7i(840), text.Length));
                        }
                        else if (context.ContainsInt(RWVarName))
                        {
                            int num = 0;
                            // When parsing fails, num keeps the 0 that TryParse assigns, so the
                            // text "abc" stores 0 and logs the failure message instead of
                            // throwing.
                            if (int.TryParse(text, out num))
                            {
                                API.WriteLog(StringResources.yX1iMCDQ7i(874) + text);
                            }
                            else
                            {
                                API.WriteLog(StringResources.yX1iMCDQ7i(900) + text);
                            }
                            context.SetVarInt(RWVarName, num);
                        }
                        else if (context.ContainsList(RWVarName))
                        {
                            // List targets receive the whole array rather than only the first
                            // value.
                            context.AddVarListList(RWVarName, list);
                            API.WriteLog(StringResources.yX1iMCDQ7i(930));
                        }
                        // If RWVarName names none of the three variable kinds, the read value is
                        // dropped without a log.
                        break;
                    }
                case XPathType.TextReturn:
                    {
                        // The text written to the element comes from the string variable
                        // RWVarName, the same name used as the destination when reading.
                        JsValue jsValue = browser.RunScript(CefSetAttByXPathJs(xpath, Attribute, context.GetStr(RWVarName), true));
                        // Success is recognised only when the script evaluates to the text
                        // undefined; any other result, or a null value, throws.
                        if (jsValue == null || jsValue.ToString() != "undefined")
                        {
                            throw new Exception(StringResources.yX1iMCDQ7i(970));
                        }
                        API.WriteLog(StringResources.yX1iMCDQ7i(950));
                        break;
                    }
                case XPathType.Click:
                    {
                        string clickResult = browser.RunScript(CefClickByXPathJs(xpath, Attribute, true)).ToString();
                        // Neither outcome throws; the click result only chooses which log message
                        // is written.
                        if (clickResult == "undefined")
                        {
                            API.WriteLog(StringResources.yX1iMCDQ7i(812));
                        }
                        else
                        {
                            API.WriteLog(StringResources.yX1iMCDQ7i(828));
                        }
                        break;
                    }
            }
            if (Sleep <= 0)
            {
                return;
            }
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Waiting in 100 ms steps means cancellation is noticed within about one step; Sleep =
            // 250 gives roughly three iterations.
            while (stopwatch.ElapsedMilliseconds < Sleep)
            {
                Thread.Sleep(100);
                Application.DoEvents();
                context.ThrowIfCancellationRequested();
            }
            stopwatch.Stop();
        }

        public override ActivityGroup Group
        {
            get
            {
                return ActivityGroup.MBCef;
            }
        }

        public override void Validate(ActivityContext context)
        {
            if (!MBCefLoad.LazyInstance.IsValueCreated && API.GetMainForm != null)
            {
                MBCefLoad.LazyInstance.Value.Initialize();
            }
            base.Validate(context);
        }

        public override void ShowConfig()
        {
            if (MBCefLoad.LazyInstance.IsValueCreated)
            {
                base.ShowConfig();
                return;
            }
            MBCefLoad.LazyInstance.Value.Initialize();
            base.ShowConfig();
        }
    }
}
