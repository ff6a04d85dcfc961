/*
 * Captures data for URLs matching a user-given list and appends it as rows to a table variable.
 * Execute keeps the context and the parsed URL list in fields and hooks two static browser events.
 * LoadBeginFilter passes matching requests to wkeNetHookRequest, and PageData delivers received
 * data to WriteData, which checks the URL against the same list. Each body is stored either as a
 * temporary file path or as decoded text in the same column.
 */
using MiniBlinkPinvoke;
using litcore.activity;
using litcore.iecef;
using litsdk;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace calriren
{
    [ActivityInfo(Name = "缓存数据", IsFront = false, IsWinForm = true, RefFile = "node.dll,Plugins")]
    public class MBSniffer : Sniffer
    {
        private string _name;
        private ActivityContext context;
        private List<string> filter;

        public MBSniffer()
        {
            // The default name is the same as the column that later receives the file path or
            // text.
            _name = "文件路径";
            filter = new List<string>();
        }

        public override string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public override ActivityGroup Group
        {
            get { return ActivityGroup.Page; }
        }

        public override void Execute(ActivityContext context)
        {
            this.context = context;
            string urls = context.ReplaceVar(Urls);
            // An empty Urls value gives an empty filter; otherwise each line is one entry, with
            // "<iframe>" markers removed.
            filter = urls == "" ? new List<string>() : urls.Replace("<iframe>", "").Split('\n').ToList();

            // Unsubscribing first keeps one PageData subscription when this activity runs several
            // times, while the context and filter fields are replaced each time, so the hook sees the
            // latest values.
            BrowserCallbacks.PageData -= WriteData;
            BrowserCallbacks.PageData += WriteData;
            BrowserCallbacks.LoadBeginFilter -= OnUrlBeginEvent;
            BrowserCallbacks.LoadBeginFilter += OnUrlBeginEvent;
            API.WriteLog("开始抓取数据（监听url加载）");
        }

        private void WriteData(byte[] bytes, string url, int size)
        {
            // 如果需要采集回来的数据就写入数据
            if (IsMatch(url, filter))
            {
                // Row additions here are serialized with any other code that takes the shared
                // TableActivity.LockTable.
                lock (TableActivity.LockTable)
                {
                    DataTable dt = context.GetTable(DataVarName);

                    // Missing columns are added on every call, so a table variable without them
                    // still accepts the row; existing columns are left unchanged.
                    string[] AddCols = new string[] { "url", "文件路径", "size" };
                    for (int i = 0; i < AddCols.Length; i++)
                    {
                        string name = AddCols[i];
                        if (!dt.Columns.Contains(name))
                        {
                            dt.Columns.Add(name);
                        }
                    }

                    DataRow dr = dt.NewRow();
                    dr["url"] = url;
                    if (DataIsFile)
                    {
                        string file = Path.GetTempFileName();
                        File.WriteAllBytes(file, bytes);
                        dr["文件路径"] = file;
                        dr["size"] = bytes.Length;
                        API.WriteLog(StringTable.StringResources.yX1iMCDQ7i(4154) + file);
                    }
                    else
                    {
                        // In text mode size counts characters, not bytes, so with UTF-8 a
                        // three-byte Chinese character gives size 1.
                        string data = System.Text.Encoding.GetEncoding(Encoding).GetString(bytes);
                        dr["文件路径"] = data;
                        dr["size"] = data.Length;
                        API.WriteLog(StringTable.StringResources.yX1iMCDQ7i(4184) + DataVarName);
                    }
                    dt.Rows.Add(dr);
                }
            }
        }

        public bool OnUrlBeginEvent(IntPtr webView, IntPtr param, string url, IntPtr job)
        {
            // The method returns false whether or not the URL matches; only matching jobs are
            // passed to wkeNetHookRequest.
            if (IsMatch(url, filter))
            {
                API.WriteLog("捕获:" + url + StringTable.StringResources.yX1iMCDQ7i(4240));
                BlinkBrowserPInvoke.wkeNetHookRequest(job);
            }
            return false;
        }
    }
}
