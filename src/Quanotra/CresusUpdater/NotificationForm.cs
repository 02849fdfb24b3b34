/*
 * Shows the update notification window. A timer fires once, five seconds after construction, and
 * its handler chooses what to display: the collected user messages first, then the downloaded
 * notification page, then a page built from the available updates. When there is nothing to show,
 * it exits the application. The update page is assembled from an HTML template read once in the
 * constructor and split by repeat markers into a header, a per-product section and a trailer. The
 * form is never passed to Application.Run, so closing it saves the chosen warn mode and calls
 * Application.Exit itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Quanotra.CresusUpdater
{
    public class NotificationForm : Form
    {
        /// <summary>
        /// The form stays hidden until HandleTimerTick calls Show; navigating to a blank page and
        /// writing an empty string gives the browser an empty document beforehand.
        /// </summary>
        public NotificationForm()
        {
            this.InitializeComponent();
            // The template is read only once and reused by every Extract method; LanguageSuffix,
            // "" or "-d", selects its language variant.
            this.htmlTemplate = WebReader.ReadTemplate(String.Format("https://www.quanotra.ch/load/updater-template-01{0}.htm", Program.LanguageSuffix), exitOnError: true);
            this.webBrowser.Navigate("about:blank");

            if (this.webBrowser.Document != null)
            {
                this.webBrowser.Document.Write("");
            }

            // Any other warn mode leaves both radio buttons unchecked, and OnClosed then keeps the
            // engine's setting as it was.
            switch (Program.UpdateEngine.WarnMode)
            {
                case WarnMode.WarnAgain:
                    this.radioButtonWarnAgain.Checked = true;
                    break;

                case WarnMode.WarnOnlyOnNewUpdates:
                    this.radioButtonWarnNewOnly.Checked = true;
                    break;
            }

            SetFontRecursively(this, SystemFonts.MessageBoxFont);
        }

        /// <summary>
        /// ProcessUpdate runs Application.Run() with no main form, so Application.Exit is what ends
        /// the loop; ProcessUpdate then saves settings, persisting the warn mode written here.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            if (this.radioButtonWarnNewOnly.Checked)
            {
                Program.UpdateEngine.WarnMode = WarnMode.WarnOnlyOnNewUpdates;
            }
            else if (this.radioButtonWarnAgain.Checked)
            {
                Program.UpdateEngine.WarnMode = WarnMode.WarnAgain;
            }

            Application.Exit();
        }


        /// <summary>
        /// Children are handled before the parent, and only controls still using the regular
        /// default font (checked by family name) change, in proportion to 8.25. Example: a 9 pt
        /// message box font turns an 8.25 pt control into 9 pt and a 12 pt control into about 13.09
        /// pt.
        /// </summary>
        private static void SetFontRecursively(Control control, Font font)
        {
            //	Any child control ?
            foreach (var item in control.Controls)
            {
                var subcontrol = item as Control;

                if (subcontrol != null)
                {
                    SetFontRecursively(subcontrol, font);
                }
            }

            //	Control having default font ?
            if (control.Font.Name == "Microsoft Sans Serif" &&
                control.Font.Style == System.Drawing.FontStyle.Regular)
            {
                float size = (font.Size * control.Font.Size) / 8.25f;
                control.Font = new Font(font.FontFamily, size, font.Style);
            }
        }


        /// <summary>
        /// Disposing the timer first makes this handler run once; with no user messages, no
        /// notification page and no updates the application exits without ever showing the form.
        /// </summary>
        private void HandleTimerTick(object sender, EventArgs e)
        {
            this.timer.Dispose();

            var updates = Program.UpdateEngine.GetAvailableUpdates();

            string userMessages       = Program.GetUserMessages();
            string notificationMessage = Program.GetNotificationMessage();
            string html;

            if (userMessages != null)
            {
                html = WebReader.ReadTemplate(String.Format("https://www.quanotra.ch/load/updater-message{0}.htm", Program.LanguageSuffix), exitOnError: true);

                html = html.Replace("$message$", userMessages);

                this.webBrowser.DocumentText = html;

                // The warn mode choice is hidden for message pages, but OnClosed still reads the
                // radio buttons' Checked state.
                this.radioButtonWarnAgain.Hide();
                this.radioButtonWarnNewOnly.Hide();

                this.Show();

                // Storing "*" makes a later ProcessNotificationMessage see a stored id different
                // from the page's id, so that notification page is offered again on a later run.
                Program.UpdateEngine.WriteSetting("notification-id", "*");
            }
            else if (notificationMessage != null)
            {
                this.webBrowser.DocumentText = notificationMessage;

                this.radioButtonWarnAgain.Hide();
                this.radioButtonWarnNewOnly.Hide();

                this.Show();
            }
            else if (updates.Count == 0)
            {
                Application.Exit();
            }
            else
            {
                // One update removes 152 pixels, two keep the designer height, three or more add
                // 76 whatever the count. Example: a client height of 400 becomes 248 for one
                // update and 476 for five.
                switch (updates.Count)
                {
                    case 1:
                        this.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height - 2*76);
                        break;

                    case 2:
                        break;

                    default:
                        this.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height + 76);
                        break;
                }

                html = this.GenerateHtmlPage (updates);

                this.webBrowser.DocumentText = html;

                try
                {
                    // The copy goes to page.html in the current directory, which SafeMain set to
                    // the temp folder; write failures are ignored so the form is still shown.
                    File.WriteAllText ("page.html", html);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                this.Show();
            }
        }

        /// <summary>
        /// Builds the page as the header with count conditionals resolved, one filled copy of the
        /// repeat section per update in list order, then the trailer.
        /// </summary>
        private string GenerateHtmlPage(IList<SoftwareRecord> updates)
        {
            StringBuilder buffer = new StringBuilder ();

            //	First, emit the known template header, with conditionals updated
            //	according to the updates being reported.
            
            this.EmitHtmlHeaderWithProductCount (updates, buffer);
            
            //	Then, emit the required part for each product, duplicating the
            //	known section again and again:

            string productSectionHtmlTemplate = this.ExtractProductSectionHtml();

            foreach (var update in updates)
            {
                string html = productSectionHtmlTemplate;

                // Each iteration starts from the unmodified section; the code placeholder gets the
                // lower-cased UrlName.
                html = html.Replace ("@product:code@", update.UrlName.ToLowerInvariant());
                html = html.Replace("@product:name@", update.ProductName);
                html = html.Replace("@product:vold@", update.InstalledVersion);
                html = html.Replace("@product:vnew@", update.AvailableVersion);
                html = html.Replace("@product:id@", update.ProductInstallID);

                string updateValidityInfo;
                string updateStatus;
                DateTime? validDate;

                // German text is chosen only for "-d", every other suffix gets French. The quoted
                // button label is swapped only where the section contains that exact quoted text.
                if (update.IsSerialWithinLimits ())
                {
                    validDate = update.GetSerialValidUntil ();

                    switch (Program.LanguageSuffix)
                    {
                        case "-d":
                            updateValidityInfo = "Updaterecht gültig bis " + validDate.Value.ToShortDateString ();
                            updateStatus = "valid";
                            html = html.Replace ("\"Zum Download\"", "\"Software Updaten\"");
                            break;

                        default:
                            updateValidityInfo = "Droit aux mises à jour valable jusqu'au " + validDate.Value.ToShortDateString ();
                            updateStatus = "valid";
                            html = html.Replace ("\"Accéder au téléchargement\"", "\"Mettre à jour le logiciel\"");
                            break;
                    }
                }
                else
                {
                    // Without a known expiry date, the text says there is no update right at all
                    // instead of giving a date.
                    validDate = update.GetSerialInvalidSince ();

                    switch (Program.LanguageSuffix)
                    {
                        case "-d":
                            updateValidityInfo = validDate.HasValue ? "Updaterecht am " + validDate.Value.ToShortDateString () + " abgelaufen" : "Kein Updaterecht";
                            updateStatus = "invalid";
                            html = html.Replace ("\"Zum Download\"", "\"Update kaufen\"");
                            break;

                        default:
                            updateValidityInfo = validDate.HasValue ? "Droit aux mises à jour échu depuis le " + validDate.Value.ToShortDateString () : "Aucun droit aux mises à jour";
                            updateStatus = "invalid";
                            html = html.Replace ("\"Accéder au téléchargement\"", "\"Acheter une mise à jour\"");
                            break;
                    }
                }

                html = html.Replace("@product:validity@", updateValidityInfo);
                html = html.Replace("@product:update-status@", updateStatus);

                buffer.Append (html);
            }

            //	Finally, copy the required HTML trailer from our template and return
            //	the complete HTML buffer to the caller.

            buffer.Append (this.ExtractTemplateTrailerHtml());
            
            return buffer.ToString ();
        }


        /// <summary>
        /// Without the begin marker IndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException, so the template must contain it.
        /// </summary>
        private string ExtractTemplateHeaderHtml()
        {
            return this.htmlTemplate.Substring (0, this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatBegin));
        }

        /// <summary>
        /// Returns the text strictly between the two markers, with neither marker included.
        /// </summary>
        private string ExtractProductSectionHtml()
        {
            string tmp = this.htmlTemplate.Substring (this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatBegin) + NotificationForm.STR_ProductRepeatBegin.Length);
            return tmp.Substring (0, tmp.IndexOf (NotificationForm.STR_ProductRepeatEnd));
        }

        private string ExtractTemplateTrailerHtml()
        {
            return this.htmlTemplate.Substring (this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatEnd) + NotificationForm.STR_ProductRepeatEnd.Length);
        }

        /// <summary>
        /// Lines are split on '\n' only. A count-1 line is kept, prefix removed, only for exactly
        /// one update, and a count-n line only for two or more; other lines starting with
        /// "#product:" are dropped. Example: "#product:update-count-n:&lt;h1&gt;Updates&lt;/h1&gt;"
        /// with three updates emits "&lt;h1&gt;Updates&lt;/h1&gt;".
        /// </summary>
        private void EmitHtmlHeaderWithProductCount(IList<SoftwareRecord> updates, StringBuilder buffer)
        {
            var lines = this.ExtractTemplateHeaderHtml().Split (new [] { '\n' });

            foreach (var line in lines)
            {
                string text = null;

                if (line.StartsWith ("#product:"))
                {
                    if (line.StartsWith (NotificationForm.STR_ProductCond1))
                    {
                        if (updates.Count == 1)
                        {
                            text = line.Substring(NotificationForm.STR_ProductCond1.Length);
                        }
                    }
                    else if (line.StartsWith (NotificationForm.STR_ProductCondN))
                    {
                        if (updates.Count > 1)
                        {
                            text = line.Substring (NotificationForm.STR_ProductCondN.Length);
                        }
                    }
                }
                else
                {
                    text = line;
                }

                // Empty results are skipped, so blank template lines and dropped conditionals
                // leave no line behind.
                if (!String.IsNullOrEmpty (text))
                {
                    buffer.AppendLine (text);
                }
            }
        }

        private void HandleButtonCloseClicked(object sender, EventArgs e)
        {
            this.Close();
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is created enabled with a 5000 ms interval, the delay before HandleTimerTick
        /// runs; layout and texts come from the form's resources.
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
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            // 
            // NotificationForm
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

        
        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.RadioButton radioButtonWarnNewOnly;
        private System.Windows.Forms.RadioButton radioButtonWarnAgain;

        /// <summary>
        /// These markers delimit the per-product section in the template and never appear in the
        /// generated page.
        /// </summary>
        private const string STR_ProductRepeatBegin = "@product:repeat-begin@";
        private const string STR_ProductRepeatEnd   = "@product:repeat-end@";
        /// <summary>
        /// Prefixes of header lines that depend on the number of updates;
        /// EmitHtmlHeaderWithProductCount strips them.
        /// </summary>
        private const string STR_ProductCond1       = "#product:update-count-1:";
        private const string STR_ProductCondN       = "#product:update-count-n:";
        
        private readonly string htmlTemplate;
        private System.ComponentModel.IContainer components;
    }
}
