namespace CresusUpdater
{
    partial class NotificationForm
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NotificationForm));
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.buttonClose = new System.Windows.Forms.Button();
            this.radioButtonWarnNewOnly = new System.Windows.Forms.RadioButton();
            this.radioButtonWarnAgain = new System.Windows.Forms.RadioButton();
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 5000;
            this.timer.Tick += new System.EventHandler(this.HandleTimerTick);
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Controls.Add(this.buttonClose);
            this.panel1.Controls.Add(this.radioButtonWarnNewOnly);
            this.panel1.Controls.Add(this.radioButtonWarnAgain);
            this.panel1.Name = "panel1";
            // 
            // buttonClose
            // 
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.HandleButtonCloseClicked);
            // 
            // radioButtonWarnNewOnly
            // 
            resources.ApplyResources(this.radioButtonWarnNewOnly, "radioButtonWarnNewOnly");
            this.radioButtonWarnNewOnly.Name = "radioButtonWarnNewOnly";
            this.radioButtonWarnNewOnly.TabStop = true;
            this.radioButtonWarnNewOnly.UseVisualStyleBackColor = true;
            // 
            // radioButtonWarnAgain
            // 
            resources.ApplyResources(this.radioButtonWarnAgain, "radioButtonWarnAgain");
            this.radioButtonWarnAgain.Name = "radioButtonWarnAgain";
            this.radioButtonWarnAgain.TabStop = true;
            this.radioButtonWarnAgain.UseVisualStyleBackColor = true;
            // 
            // webBrowser
            // 
            resources.ApplyResources(this.webBrowser, "webBrowser");
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.webBrowser);
            this.Controls.Add(this.panel1);
            this.DoubleBuffered = true;
            this.Name = "NotificationForm";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.RadioButton radioButtonWarnNewOnly;
        private System.Windows.Forms.RadioButton radioButtonWarnAgain;
    }
}
