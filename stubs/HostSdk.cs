// Stand-in for the workflow host program's SDK (namespace litsdk): plain, with only the members
// that the plug-in and the example host call. The real host can't be had here.
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows.Forms;

namespace litsdk
{
    /// <summary>Delegates the host sets before it loads a plug-in.</summary>
    public static class API
    {
        public static Action<string> WriteLog;
        public static Func<Form> GetMainForm;
        public static Action<Control> AddTabPage;
        public static Action<Activity, ILitUI> ShowConfigForm;
        public static Action<Activity> ShowSystemConfigForm;
        public static Action<string, List<string>> SetXPath;
        public static Func<ActivityContext> GetDesignActivityContext;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityInfo : Attribute
    {
        public string Name;
        public bool IsFront;
        public bool IsWinForm;
        public string RefFile;
        public int Index;
    }

    public enum ActivityGroup
    {
        Web,
        Page,
        NodeEvent,
        MBCef
    }

    /// <summary>One workflow step: the host configures, validates and executes it.</summary>
    public abstract class Activity
    {
        public virtual string Name { get; set; }
        public abstract ActivityGroup Group { get; }
        public abstract void Execute(ActivityContext context);
        public virtual void Validate(ActivityContext context) { }
        public virtual void ShowConfig()
        {
            API.ShowSystemConfigForm(this);
        }
    }

    public abstract class ProcessActivity : Activity
    {
    }

    /// <summary>The flow's variables, set by the host, and its cancellation.</summary>
    public class ActivityContext
    {
        public Dictionary<string, string> Strs = new Dictionary<string, string>();
        public Dictionary<string, int> Ints = new Dictionary<string, int>();
        public Dictionary<string, List<string>> Lists = new Dictionary<string, List<string>>();
        public Dictionary<string, DataTable> Tables = new Dictionary<string, DataTable>();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        /// <summary>Puts each string or int variable's value in place of {name}.</summary>
        public string ReplaceVar(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            foreach (var v in Strs) text = text.Replace("{" + v.Key + "}", v.Value);
            foreach (var v in Ints) text = text.Replace("{" + v.Key + "}", v.Value.ToString());
            return text;
        }

        public string GetStr(string name) { return Strs[name]; }
        public void SetVarStr(string name, string value) { Strs[name] = value; }
        public void SetVarInt(string name, int value) { Ints[name] = value; }
        public void SetVarList(string name, List<string> value) { Lists[name] = value; }
        public void AddVarListList(string name, List<string> value) { Lists[name].AddRange(value); }
        public bool ContainsStr(string name) { return Strs.ContainsKey(name); }
        public bool ContainsInt(string name) { return Ints.ContainsKey(name); }
        public bool ContainsList(string name) { return Lists.ContainsKey(name); }
        public DataTable GetTable(string name) { return Tables[name]; }
        public CancellationTokenSource GetCancellationTokenSource() { return cancellation; }
        public void ThrowIfCancellationRequested() { cancellation.Token.ThrowIfCancellationRequested(); }
    }

    /// <summary>A step's configuration panel: its own controls above, the step name below.</summary>
    public class ILitUI : UserControl
    {
        protected SplitContainer scActivityUI;
        protected TextBox tbActivityName;
        public Action SaveActivity;

        public ILitUI()
        {
            scActivityUI = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            tbActivityName = new TextBox { Name = "tbActivityName", Left = 111, Top = 8, Width = 400 };
            scActivityUI.Panel2.Controls.Add(new Label { Text = "Name", Left = 40, Top = 11, AutoSize = true });
            scActivityUI.Panel2.Controls.Add(tbActivityName);
            Controls.Add(scActivityUI);
        }

        public virtual void SetActivity(Activity activity) { }
    }

    /// <summary>The host's variable picker beside a text box; here it only stands in place.</summary>
    public class InsertVarName : UserControl
    {
        public void ShowVarName(bool showStr, bool showInt, bool showList, TextBox target) { }
    }
}
