/*
 * Shows either server messages or a list of available updates, rendered as HTML in an embedded
 * browser. The constructor fetches a template from the server and sets the warn-mode buttons from
 * Program.UpdateEngine. When the timer fires, HandleTimerTick chooses between a user message, a
 * notification page, the update list, or exiting. The update list comes from cutting the template
 * into header, repeated product section and trailer at marker strings, then filling placeholders
 * per product. Closing the form stores the chosen warn mode and ends the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace CresusUpdater
{
    public partial class NotificationForm : Form
    {
        public NotificationForm()
        {
            InitializeComponent ();

            // The template is fetched once, per Program.LanguageSuffix, and later cut apart by the
            // Extract methods.
            this.htmlTemplate = WebReader.ReadTemplate (string.Format("{0}/load/updater-template-01{1}.htm", Program.ServerUrl, Program.LanguageSuffix), true);

            this.webBrowser.Navigate ("about:blank");

            // Document can still be null right after Navigate, so the empty write is guarded.
            if (this.webBrowser.Document != null)
                this.webBrowser.Document.Write (string.Empty);

            //	Initialise l'état du bouton indiquant le comportement à adopter lorsque de nouvelles
            //	mises à jour apparaissent.

            switch (Program.UpdateEngine.WarnMode)
            {
                // Any other WarnMode leaves both buttons unchecked.
                case WarnMode.WarnAgain:
                    this.radioButtonWarnAgain.Checked = true;
                    break;

                case WarnMode.WarnOnlyOnNewUpdates:
                    this.radioButtonWarnNewOnly.Checked = true;
                    break;
            }


            // This runs after InitializeComponent so every designer-created control exists and is
            // reached.
            SetFontRecursively (this, SystemFonts.MessageBoxFont);
        }

        /// <summary>
        /// With neither button checked, the engine's warn mode stays as it was; closing this form
        /// exits the application.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed (e);

            //	Avant de fermer en douceur, mémorise le comportement à adopter lorsque de nouvelles
            //	mises à jour apparaissent.

            if (this.radioButtonWarnNewOnly.Checked)
            {
                Program.UpdateEngine.WarnMode = WarnMode.WarnOnlyOnNewUpdates;
            }
            else if (this.radioButtonWarnAgain.Checked)
            {
                Program.UpdateEngine.WarnMode = WarnMode.WarnAgain;
            }

            Application.Exit ();
        }

        /// <summary>
        /// Children are handled before their parent. Only controls still in the regular font named
        /// in the check are changed, so fonts set explicitly elsewhere survive.
        /// </summary>
        static void SetFontRecursively(Control control, Font font)
        {
            foreach (object child in control.Controls)
            {
                Control ctrl = child as Control;

                if (ctrl != null)
                {
                    SetFontRecursively (ctrl, font);
                }
            }

            if ((control.Font.Name == "Microsoft Sans Serif") &&
                (control.Font.Style == FontStyle.Regular))
            {
                // Scales against 8.25pt: with a 9pt message-box font, an 8.25pt control gets 9pt
                // and a 16.5pt control gets 18pt.
                control.Font = new Font (font.FontFamily, font.Size * control.Font.Size / 8.25f, font.Style);
            }
        }

        private void HandleTimerTick(object sender, EventArgs e)
        {
            // Disposing the timer makes this handler run only once.
            this.timer.Dispose ();

            var updates = Program.UpdateEngine.GetAvailableUpdates ();

            string userMessages     = Program.GetUserMessages ();
            string notificationPage = Program.GetNotificationMessage ();

            // User messages take priority, then the notification page, then the update list; each
            // earlier branch returns.
            if (userMessages != null)
            {
                var url = string.Format("{0}/load/updater-message{1}.htm", Program.ServerUrl, Program.LanguageSuffix);

                var template = WebReader.ReadTemplate(url, true);
                // The user messages replace $message$ in the server template unchanged.
                var page = template.Replace("$message$", userMessages);

                this.webBrowser.DocumentText = page;

                // The warn-mode buttons only concern update lists, so they are hidden for
                // messages.
                this.radioButtonWarnAgain.Hide ();
                this.radioButtonWarnNewOnly.Hide ();

                this.Show ();

                // Stores "*" as notification-id once user messages are displayed.
                Program.UpdateEngine.WriteSetting ("notification-id", "*");
                return;
            }

            if (notificationPage != null)
            {
                this.webBrowser.DocumentText = notificationPage;

                this.radioButtonWarnAgain.Hide ();
                this.radioButtonWarnNewOnly.Hide ();

                this.Show ();
                return;
            }

            // With no message and no updates, the form is never shown and the application exits.
            if (updates.Count == 0)
            {
                Application.Exit ();
                return;
            }

            // The height follows the number of product sections: one update shrinks it by 152
            // pixels, two keep the designer height, and three or more grow it by a fixed 76
            // whatever the count.
            switch (updates.Count)
            {
                case 1:
                    this.ClientSize = new Size (this.ClientSize.Width, this.ClientSize.Height - 152);
                    break;

                case 2:
                    break;

                default:
                    this.ClientSize = new Size (this.ClientSize.Width, this.ClientSize.Height + 76);
                    break;
            }

            string html = this.GenerateHtmlPage (updates);

            this.webBrowser.DocumentText = html;
            // Writes the generated page to page.html in the current working directory, when that
            // folder can be written to.
            try
            {
                File.WriteAllText ("page.html", html);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            this.Show ();
        }

        /// <summary>
        /// Emits the header with count-dependent lines, one filled copy of the product section per
        /// update, then the trailer.
        /// </summary>
        private string GenerateHtmlPage(IList<SoftwareRecord> updates)
        {
            var buffer = new StringBuilder ();
            
            this.EmitHtmlHeaderWithProductCount (updates, buffer);

            var productRepeat = this.ExtractProductSectionHtml ();

            foreach (var product in updates)
            {
                // Each product starts from an untouched copy of the section, so placeholders stay
                // available for the next product.
                var html = productRepeat;

                html = html.Replace ("@product:code@",	product.UrlName.ToLowerInvariant ());
                html = html.Replace ("@product:name@",	product.ProductName);
                
                html = html.Replace ("@product:vold@",	product.InstalledVersion);
                html = html.Replace ("@product:vnew@",	product.AvailableVersion);
                html = html.Replace ("@product:id@",	product.ProductInstallID);

                string text;
                string status;

                // Suffix "-d" selects German text and any other suffix French. The button label is
                // only swapped if the template contains the quoted default label exactly.
                if (product.IsSerialWithinLimits ())
                {
                    var date = product.GetSerialValidUntil ();

                    switch (Program.LanguageSuffix)
                    {
                        case "-d":
                            text = "Updaterecht gültig bis " + date.Value.ToShortDateString ();
                            status = "valid";
                            html = html.Replace("\"Zum Download\"",  "\"Software Updaten\"");
                            break;
                        default:
                            text = "Droit aux mises à jour valable jusqu'au " + date.Value.ToShortDateString();
                            status = "valid";
                            html = html.Replace("\"Accéder au téléchargement\"",  "\"Mettre à jour le logiciel\"");
                            break;
                    }
                }
                else
                {
                    // Without an expiry date, the text says there is no update right at all.
                    var date = product.GetSerialInvalidSince ();
                    switch (Program.LanguageSuffix)
                    {
                        case "-d":
                            text = date.HasValue ? "Updaterecht am " + date.Value.ToShortDateString () + " abgelaufen" : "Kein Updaterecht";
                            status = "invalid";
                            html = html.Replace("\"Zum Download\"",  "\"Update kaufen\"");
                            break;
                        default:
                            text = date.HasValue ? "Droit aux mises à jour échu depuis le " + date.Value.ToShortDateString () : "Aucun droit aux mises à jour";
                            status = "invalid";
                            html = html.Replace("\"Accéder au téléchargement\"",  "\"Acheter une mise à jour\"");
                            break;
                    }
                }

                // Filled after the language branch, so every product gets text and a status of
                // "valid" or "invalid".
                html = html.Replace ("@product:validity@",		text);
                html = html.Replace ("@product:update-status@",	status);

                buffer.Append (html);
            }
            
			// The trailer closes the page after the last product section.
			buffer.Append (this.ExtractTemplateTrailerHtml ());

            return (buffer.ToString ());
        }

        private string ExtractTemplateHeaderHtml()
        {
            // The template must contain the begin marker; otherwise IndexOf gives -1 and Substring
            // throws.
            return this.htmlTemplate.Substring (0, this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatBegin));
        }

        private string ExtractProductSectionHtml()
        {
            // Starts just past the begin marker and stops at the first end marker after it.
            var index = this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatBegin) + NotificationForm.STR_ProductRepeatBegin.Length;
            var copy = this.htmlTemplate.Substring (index);

            return copy.Substring (0, copy.IndexOf (NotificationForm.STR_ProductRepeatEnd));
        }

        private string ExtractTemplateTrailerHtml()
        {
            // Everything after the end marker, with the marker itself excluded.
            return this.htmlTemplate.Substring (this.htmlTemplate.IndexOf (NotificationForm.STR_ProductRepeatEnd) + NotificationForm.STR_ProductRepeatEnd.Length);
        }
		
		/// <summary>
		/// Copies header lines, keeping an update-count-1 line only for exactly one update and an
		/// update-count-n line only for several, with the prefix stripped. For example, with three
		/// updates "#product:update-count-n:&lt;p&gt;x&lt;/p&gt;" yields "&lt;p&gt;x&lt;/p&gt;".
		/// </summary>
		private void EmitHtmlHeaderWithProductCount(IList<SoftwareRecord> updates, StringBuilder buffer)
		{
			var header = this.ExtractTemplateHeaderHtml ();
			
			foreach (var line in header.Split ('\n'))
			{
				string testedLine = null;
				
				// Any other line starting with "#product:" is dropped.
				if (line.StartsWith ("#product:"))
				{
					if (line.StartsWith (NotificationForm.STR_ProductCond1))
					{
						if (updates.Count == 1)
						{
							testedLine = line.Substring (NotificationForm.STR_ProductCond1.Length);
						}
					}
					else if (line.StartsWith (NotificationForm.STR_ProductCondN))
					{
						if (updates.Count > 1)
						{
							testedLine = line.Substring (NotificationForm.STR_ProductCondN.Length);
						}
					}
				}
				else
				{
					testedLine = line;
				}
				
				// Empty lines are dropped too, though a line holding only '\r' is kept; AppendLine
				// adds its own newline.
				if (!string.IsNullOrEmpty (testedLine))
				{
					buffer.AppendLine (testedLine);
				}
			}
		}

        private void HandleButtonCloseClicked(object sender, EventArgs e)
        {
            this.Close ();
        }

        /// <summary>
        /// The count prefixes must match the start of a header line exactly, trailing colon
        /// included.
        /// </summary>
        private const string			STR_ProductRepeatBegin	= "@product:repeat-begin@";
        private const string			STR_ProductRepeatEnd	= "@product:repeat-end@";
		private const string			STR_ProductCond1		= "#product:update-count-1:";
		private const string			STR_ProductCondN		= "#product:update-count-n:";
		
        /// <summary>
        /// Set once in the constructor and read by the three Extract methods.
        /// </summary>
        private readonly string			htmlTemplate;
    }
}
