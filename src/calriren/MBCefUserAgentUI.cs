/*
 * A configuration panel for the header activity: SetActivity loads the activity's fields into the
 * text boxes, and SaveActivity writes them back.
 */
using System;
using System.Windows.Forms;
using MiniBlinkPinvoke;

namespace calriren
{
    public partial class MBCefUserAgentUI : litsdk.ILitUI
    {
        MBCefUserAgent data;
        public MBCefUserAgentUI()
        {
            InitializeComponent();

            // Relies on data set by SetActivity. Text is trimmed, so an entry of only spaces
            // becomes empty and is skipped at run time.
            SaveActivity = () =>
            {
                data.UserAgent = txtContent.Text.Trim();
                data.Name = tbActivityName.Text;
                data.Accept_Language = txtLaunguage.Text.Trim();
            };
            ivnUserAgent.ShowVarName(true, false, true, txtContent);
            ivnLanguage.ShowVarName(true, false, true, txtLaunguage);
        }
        public override void SetActivity(litsdk.Activity activity)
        {
            data = activity as MBCefUserAgent;
            txtContent.Text = data.UserAgent;
            tbActivityName.Text = data.Name;
            txtLaunguage.Text = data.Accept_Language;
        }



    }
}
