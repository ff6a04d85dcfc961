/*
 * Polls the shared browser until the elements listed in XPathStr appear, or, when WaitAppear is
 * false, stops as soon as they are absent, and fails after TimeOutMillisecond. Each round runs a
 * script built from the XPath list, then sleeps 100 ms, handles pending window messages and checks
 * for cancellation. CanWriteLog shares lastLogTime with Execute, so repeated "still waiting" lines
 * are logged at most once every three seconds. Validate and ShowConfig create the lazy browser
 * instance when it does not exist yet.
 */
using litcore.activity;
using litcore.iecef;
using litsdk;
using MiniBlinkPinvoke;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace calriren
{
    [ActivityInfo(Index = 12, Name = "元素等待", IsFront = false, IsWinForm = true, RefFile = "node.dll,Plugins")]
    public class MBCefWait : Wait
    {
        public override ActivityGroup Group
        {
            get { return ActivityGroup.Page; }
        }

        [HandleProcessCorruptedStateExceptions]
        public override void Execute(ActivityContext context)
        {
            MBCefLoad.InitializeOnMainForm();
            BrowserCallbacks g = MBCefLoad.Browser;

            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();
                // Resetting lastLogTime at the start means the first throttled log comes no sooner
                // than three seconds into the wait.
                lastLogTime = DateTime.Now;
                string json = context.ReplaceVar(XPathStr).Trim();
                if (json == "") { throw new Exception("请输入匹配文本"); }

                // Each line of the input is one XPath expression, with "<iframe>" markers removed
                // before splitting; empty input was already rejected above.
                List<string> xpathlist = json.Replace("<iframe>", "").Split('\n').ToList();

                while (true)
                {
                    bool exist = false;

                    string framename = context.ReplaceVar(FrameName);
                    string xpath = XPath.CefElementExistJs(xpathlist, true);

                    // The "true" result, an element matches, ends a wait to appear; any other
                    // result means keep waiting to appear, or stop at once when waiting to
                    // disappear.
                    string v = g.RunScript(xpath).ToString();
                    if (v != null && v.ToString() == "true")
                    {
                        if (WaitAppear)
                        {
                            API.WriteLog("没有找到大区域: 代表已经匹配完成");
                            exist = true;
                        }
                        else
                        {
                            if (CanWriteLog())
                            {
                                API.WriteLog("没有找到大区域:");
                            }
                        }
                    }
                    else
                    {
                        if (WaitAppear)
                        {
                            if (CanWriteLog())
                            {
                                API.WriteLog(StringTable.StringResources.yX1iMCDQ7i(4002));
                            }
                        }
                        else
                        {
                            API.WriteLog("超时等待[消失],退出该命令");
                            exist = true;
                        }
                    }

                    if (exist) { break; }

                    // Time is checked only after a round that did not finish, so a match on the
                    // round that crosses the limit still succeeds; a TimeOutMillisecond of 5000
                    // allows about 50 rounds of 100 ms plus script time.
                    if (sw.ElapsedMilliseconds > TimeOutMillisecond)
                    {
                        throw new Exception("超时等待[元素:] 显示超过：");
                    }

                    System.Threading.Thread.Sleep(100);
                    // Pending window messages are handled between rounds, and a requested
                    // cancellation ends the loop by throwing.
                    Application.DoEvents();
                    context.ThrowIfCancellationRequested();
                }
            }
            catch (Exception ex)
            {
                // A cancellation also lands here; the log line is skipped then, but the exception
                // is rethrown either way.
                if (!context.GetCancellationTokenSource().IsCancellationRequested)
                {
                    API.WriteLog("等待元素执行出现异常:" + ex.Message);
                }
                throw ex;
            }
            finally { sw.Stop(); }
        }

        private DateTime lastLogTime;

        /// <summary>
        /// 输出信息间隔
        /// </summary>
        private bool CanWriteLog()
        {
            // With lastLogTime at t=0, a call at t=2 s returns false and keeps the time; a call at
            // t=3.5 s returns true and moves lastLogTime to 3.5 s.
            if (lastLogTime.AddSeconds((double)3) > DateTime.Now)
            {
                return false;
            }
            lastLogTime = DateTime.Now;
            return true;
        }

        public override void Validate(ActivityContext context)
        {
            if (!MBCefLoad.LazyInstance.IsValueCreated)
            {
                if (API.GetMainForm != null)
                {
                    MBCefLoad.LazyInstance.Value.Initialize();
                }
            }
            base.Validate(context);
        }

        public override void ShowConfig()
        {
            if (!MBCefLoad.LazyInstance.IsValueCreated)
            {
                MBCefLoad.LazyInstance.Value.Initialize();
            }
            base.ShowConfig();
        }
    }
}
