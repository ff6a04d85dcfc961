namespace calriren
{
    partial class MBCefUserAgentUI
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labTitle2 = new System.Windows.Forms.Label();
            this.txtContent = new System.Windows.Forms.TextBox();
            this.ivnUserAgent = new litsdk.InsertVarName();
            this.labTitle1 = new System.Windows.Forms.Label();
            this.panelValueType = new System.Windows.Forms.Panel();
            this.rdoNo = new System.Windows.Forms.RadioButton();
            this.rdoYes = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.txtLaunguage = new System.Windows.Forms.TextBox();
            this.ivnLanguage = new litsdk.InsertVarName();
            ((System.ComponentModel.ISupportInitialize)(this.scActivityUI)).BeginInit();
            this.scActivityUI.Panel1.SuspendLayout();
            this.scActivityUI.Panel2.SuspendLayout();
            this.scActivityUI.SuspendLayout();
            this.panelValueType.SuspendLayout();
            this.SuspendLayout();
            // 
            // scActivityUI.Panel1
            // 
            this.scActivityUI.Panel1.Controls.Add(this.ivnLanguage);
            this.scActivityUI.Panel1.Controls.Add(this.txtLaunguage);
            this.scActivityUI.Panel1.Controls.Add(this.label1);
            this.scActivityUI.Panel1.Controls.Add(this.panelValueType);
            this.scActivityUI.Panel1.Controls.Add(this.ivnUserAgent);
            this.scActivityUI.Panel1.Controls.Add(this.txtContent);
            this.scActivityUI.Panel1.Controls.Add(this.labTitle1);
            this.scActivityUI.Panel1.Controls.Add(this.labTitle2);
            // 
            // labTitle2
            // 
            this.labTitle2.AutoSize = true;
            this.labTitle2.Location = new System.Drawing.Point(40, 27);
            this.labTitle2.Name = "labTitle2";
            this.labTitle2.Size = new System.Drawing.Size(65, 12);
            this.labTitle2.TabIndex = 0;
            this.labTitle2.Text = "UserAgent";
            // 
            // txtContent
            // 
            this.txtContent.Location = new System.Drawing.Point(111, 24);
            this.txtContent.Name = "txtContent";
            this.txtContent.Size = new System.Drawing.Size(400, 21);
            this.txtContent.TabIndex = 1;
            // 
            // ivnUserAgent
            // 
            this.ivnUserAgent.Location = new System.Drawing.Point(518, 27);
            this.ivnUserAgent.Name = "ivnUserAgent";
            this.ivnUserAgent.Size = new System.Drawing.Size(16, 16);
            this.ivnUserAgent.TabIndex = 2;
            // 
            // labTitle1
            // 
            this.labTitle1.AutoSize = true;
            this.labTitle1.Location = new System.Drawing.Point(39, 109);
            this.labTitle1.Name = "labTitle1";
            this.labTitle1.Size = new System.Drawing.Size(65, 12);
            this.labTitle1.TabIndex = 0;
            this.labTitle1.Text = "写入来源";
            this.labTitle1.Visible = false;
            // 
            // panelValueType
            // 
            this.panelValueType.Controls.Add(this.rdoNo);
            this.panelValueType.Controls.Add(this.rdoYes);
            this.panelValueType.Location = new System.Drawing.Point(109, 106);
            this.panelValueType.Name = "panelValueType";
            this.panelValueType.Size = new System.Drawing.Size(306, 22);
            this.panelValueType.TabIndex = 3;
            this.panelValueType.Visible = false;
            // 
            // rdoNo
            // 
            this.rdoNo.AutoSize = true;
            this.rdoNo.Location = new System.Drawing.Point(117, 3);
            this.rdoNo.Name = "rdoNo";
            this.rdoNo.Size = new System.Drawing.Size(59, 16);
            this.rdoNo.TabIndex = 0;
            this.rdoNo.TabStop = true;
            this.rdoNo.Text = "不写入文件";
            this.rdoNo.UseVisualStyleBackColor = true;
            // 
            // rdoYes
            // 
            this.rdoYes.AutoSize = true;
            this.rdoYes.Location = new System.Drawing.Point(4, 3);
            this.rdoYes.Name = "rdoYes";
            this.rdoYes.Size = new System.Drawing.Size(71, 16);
            this.rdoYes.TabIndex = 0;
            this.rdoYes.TabStop = true;
            this.rdoYes.Text = "写入dll帮助文件";
            this.rdoYes.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 69);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(95, 12);
            this.label1.TabIndex = 4;
            this.label1.Text = "Accept-Language";
            // 
            // txtLaunguage
            // 
            this.txtLaunguage.Location = new System.Drawing.Point(111, 65);
            this.txtLaunguage.Name = "txtLaunguage";
            this.txtLaunguage.Size = new System.Drawing.Size(400, 21);
            this.txtLaunguage.TabIndex = 5;
            // 
            // ivnLanguage
            // 
            this.ivnLanguage.Location = new System.Drawing.Point(518, 70);
            this.ivnLanguage.Name = "ivnLanguage";
            this.ivnLanguage.Size = new System.Drawing.Size(16, 16);
            this.ivnLanguage.TabIndex = 6;
            // 
            // MBCefUserAgentUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "MBCefUserAgentUI";
            this.scActivityUI.Panel1.ResumeLayout(false);
            this.scActivityUI.Panel1.PerformLayout();
            this.scActivityUI.Panel2.ResumeLayout(false);
            this.scActivityUI.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scActivityUI)).EndInit();
            this.scActivityUI.ResumeLayout(false);
            this.panelValueType.ResumeLayout(false);
            this.panelValueType.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label labTitle2;
        private System.Windows.Forms.TextBox txtContent;
        private litsdk.InsertVarName ivnUserAgent;
        private System.Windows.Forms.Panel panelValueType;
        private System.Windows.Forms.RadioButton rdoNo;
        private System.Windows.Forms.RadioButton rdoYes;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label labTitle1;
        private litsdk.InsertVarName ivnLanguage;
        private System.Windows.Forms.TextBox txtLaunguage;
    }
}
