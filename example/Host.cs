/*
 * Loads a workflow from a JSON file, runs its steps in order and prints the resulting variables,
 * while a WinForms window gives plug-in steps a place to show their controls and dialogs.
 * Host.Start creates the window on a thread of its own and blocks until the window is shown. Only
 * after that does it fill the API delegates, so a step calling GetMainForm gets a live window.
 * Flow.Run executes the steps on the caller's thread. ShowConfig therefore has to marshal onto the
 * window's thread with Invoke, and Print takes the shared table lock while it reads tables.
 */
using litsdk;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace example
{
    /// <summary>A flow file: its variables (those of the context) and its steps.</summary>
    public class Flow : ActivityContext
    {
        public List<Activity> Steps = new List<Activity>();

        public static Flow Read(string path)
        {
            // TypeNameHandling.Auto lets "$type" entries in the JSON pick the concrete class of
            // each step, since Steps is declared as a list of the abstract Activity.
            Flow flow = JsonConvert.DeserializeObject<Flow>(File.ReadAllText(path), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
            flow.Strs["FlowDir"] = new Uri(Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(path)))).AbsoluteUri;
            return flow;
        }

        /// <summary>Validates then executes each step on the calling thread, which must not be the window's.</summary>
        public void Run()
        {
            // Each step is validated just before it runs, so its check sees variables set by
            // earlier steps. The first exception stops the loop and skips every later step.
            foreach (Activity step in Steps)
            {
                step.Validate(this);
                step.Execute(this);
            }
        }

        public void Print(TextWriter output)
        {
            foreach (var v in Strs) output.WriteLine("str {0} = {1}", v.Key, v.Value);
            foreach (var v in Ints) output.WriteLine("int {0} = {1}", v.Key, v.Value);
            foreach (var v in Lists) output.WriteLine("list {0} = {1}", v.Key, JsonConvert.SerializeObject(v.Value));
            // Table rows are read under the same lock object that table steps use.
            lock (litcore.activity.TableActivity.LockTable)
            {
                foreach (var v in Tables)
                {
                    output.WriteLine("table {0}: {1} rows", v.Key, v.Value.Rows.Count);
                    foreach (DataRow row in v.Value.Rows)
                    {
                        output.WriteLine("  " + string.Join(", ", v.Value.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + row[c])));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The host's part: a main window with a tab control, its message loop on a thread of its own,
    /// and the API delegates the plug-in calls.
    /// </summary>
    public class Host
    {
        public Form MainForm;
        public TabControl Tabs;

        public static Host Start()
        {
            Host host = new Host();
            // Set by the Shown handler below, so Start returns only once MainForm and Tabs are
            // assigned and the window has a handle for Invoke.
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                host.MainForm = new Form { Text = "example host", Width = 1000, Height = 700 };
                host.Tabs = new TabControl { Dock = DockStyle.Fill };
                host.MainForm.Controls.Add(host.Tabs);
                host.MainForm.Shown += (s, e) => shown.Set();
                Application.Run(host.MainForm);
            });
            // WinForms needs an STA thread. Making it a background thread lets the process end
            // when Main returns, even though the message loop is still running.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            shown.WaitOne();
            API.WriteLog = line => Console.WriteLine(line);
            API.GetMainForm = () => host.MainForm;
            API.AddTabPage = host.AddTabPage;
            API.ShowConfigForm = ShowConfigForm;
            API.ShowSystemConfigForm = step => API.WriteLog(step.GetType().Name + " has no configuration dialog of its own.");
            return host;
        }

        private void AddTabPage(Control control)
        {
            // The tab title is the control's AccessibleName, or its Name when that is null.
            TabPage page = new TabPage(control.AccessibleName ?? control.Name);
            Tabs.TabPages.Add(page);
            Tabs.SelectedTab = page;
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
        }

        /// <summary>Shows a step's panel in a dialog; OK saves the panel into the step.</summary>
        private static void ShowConfigForm(Activity step, ILitUI panel)
        {
            // Reached through step.ShowConfig, which ShowConfig below invokes on the window's
            // thread, so the modal dialog is owned by MainForm on its own thread.
            panel.SetActivity(step);
            using (Form dialog = new Form { Text = step.Name, Width = 700, Height = 400 })
            {
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                panel.Dock = DockStyle.Fill;
                dialog.Controls.Add(panel);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // Only OK calls SaveActivity; Cancel or closing the dialog leaves the step as it
                // was. Disposing the dialog also disposes the panel, which is one of its controls.
                if (dialog.ShowDialog(API.GetMainForm()) == DialogResult.OK)
                {
                    panel.SaveActivity();
                }
            }
        }

        /// <summary>Opens a step's configuration (ShowConfig) on the window's thread and waits for it.</summary>
        public void ShowConfig(Activity step)
        {
            // Invoke blocks until the dialog closes, so the caller reads the step only after it
            // has been saved.
            MainForm.Invoke(new Action(step.ShowConfig));
        }
    }
}
