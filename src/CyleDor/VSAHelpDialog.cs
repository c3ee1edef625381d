/*
 * Hosts a small always-on-top window with a header image over an embedded browser, and remembers
 * where the user left it. The constructor reads DialogX and DialogY from the executable
 * configuration of the assembly holding this type, and each move or close writes them back. Other
 * threads drive the window through SetNavigation, HideDisplay, ShowDisplay and KillDisplay, which
 * marshal onto the form's thread with Invoke. A normal close only hides the window; only
 * KillDisplay sets trueDie, which lets the closing handler close the form and then end the
 * application.
 */
using System;
using System.Windows.Forms;
using System.Configuration;
using System.Media;
using System.Security.Cryptography;
using System.Drawing;
namespace CyleDor
{
    internal class VSAHelpDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Location of the assembly file; it is opened as executable configuration both to read and
        /// to save the position.
        /// </summary>
        public string myPath;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Set only by MyClose; while false, the closing handler cancels every close and hides the
        /// window instead.
        /// </summary>
        protected bool trueDie;

        /// <summary>
        /// Last known screen position, loaded from configuration and refreshed on each move; zero
        /// means nothing usable was loaded.
        /// </summary>
        protected int currentX;
        protected int currentY;

        public VSAHelpDialog()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("VSA Help Dialog Constructor: START");
                try
                {
                    InitializeComponent();
                    System.Reflection.Assembly execAssembly = System.Reflection.Assembly.GetAssembly(typeof(CyleDor.VSAHelpDialog));
                    string DialogPath = execAssembly.Location;
                    myPath = DialogPath;
                    System.Diagnostics.Debug.WriteLine("Dialog: " + DialogPath);
                    System.Configuration.Configuration configNote = System.Configuration.ConfigurationManager.OpenExeConfiguration(myPath);
                    // A missing key gives a null setting, and a non-numeric value gives a
                    // FormatException; both are SystemExceptions, so the position fields stay at
                    // zero. If X parses but Y fails, X keeps its value while Y stays zero, so the
                    // window still centers.
                    currentX = int.Parse(configNote.AppSettings.Settings["DialogX"].Value);
                    currentY = int.Parse(configNote.AppSettings.Settings["DialogY"].Value);
                }
                catch (System.SystemException ex)
                {
                    System.Diagnostics.Debug.WriteLine("Config Error: " + ex.Message);
                }

                // Only a strictly positive pair is used, so a saved 0 or a negative coordinate
                // falls back to centering. This overrides the Manual start position set in
                // InitializeComponent.
                if (currentX > 0 && currentY > 0)
                {
                    System.Diagnostics.Debug.WriteLine("Set Desktop Location (" + currentX + "," + currentY + ")");
                    this.SetDesktopLocation(currentX, currentY);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("Dialog To Center Screen");
                    StartPosition = FormStartPosition.CenterScreen;
                }
                trueDie = false;

                // Each LocationChanged event rewrites the configuration file, so dragging the
                // window saves the position on every move.
                this.LocationChanged += new System.EventHandler(SaveLocation);
                this.Closed += new System.EventHandler(SaveLocation);
                System.Diagnostics.Debug.WriteLine("VSA Help Dialog Constructor: STOP");
            }
            catch
            {
                // Any failure during construction releases the form's resources before the
                // exception reaches the caller.
                base.Dispose(true);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Clean up any resources being used
                    if (this.components != null)
                    {
                        this.components.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Delegate shapes passed to Invoke by the public methods below.
        /// </summary>
        public delegate void MyDelegate();
        public delegate void MyDelegateStr(string str);

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VSAHelpDialog));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("splitContainer1.Panel1.BackgroundImage")));
            this.splitContainer1.Panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.webBrowser1);
            this.splitContainer1.Size = new System.Drawing.Size(292, 466);
            this.splitContainer1.SplitterDistance = 55;
            this.splitContainer1.TabIndex = 0;
            // 
            // webBrowser1
            // 
            this.webBrowser1.AllowWebBrowserDrop = false;
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MaximumSize = new System.Drawing.Size(594, 1194);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(294, 416);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScriptErrorsSuppressed = true;
            this.webBrowser1.Size = new System.Drawing.Size(294, 416);
            this.webBrowser1.TabIndex = 0;
            this.webBrowser1.Url = new System.Uri("http://www.vendor.example/plugin/Inds1/none.htm", System.UriKind.Absolute);
            this.webBrowser1.WebBrowserShortcutsEnabled = false;
            // 
            // VSAHelpDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 11F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(292, 466);
            this.Controls.Add(this.splitContainer1);
            this.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(600, 1200);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 500);
            this.Name = "VSAHelpDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Indicator Help";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.VSAHelpDialogClosing);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        protected void Navigate(string str)
        {
            webBrowser1.Navigate(str);
        }
        protected void MyHide()
        {
            // Opacity is set to zero before hiding; MyShow restores it to 1.
            Opacity = 0;
            this.Hide();
        }
        protected void MyShow()
        {
            // Re-applies the remembered position, which SaveLocation keeps current, before the
            // window reappears.
            if (currentX > 0 && currentY > 0)
            {
                this.SetDesktopLocation(currentX, currentY);
            }
            Opacity = 1;
            this.Show();
        }
        protected void MyClose()
        {
            // Must be set before Close so that VSAHelpDialogClosing lets the close go through.
            trueDie = true;
            this.Close();
        }
        public void SetNavigation(string url)
        {
            // Invoke runs Navigate on the thread that owns the form and blocks until it finishes;
            // the window handle must already exist.
            this.Invoke(new MyDelegateStr(Navigate), new object[] { url });
        }
        public void HideDisplay()
        {
            this.Invoke(new MyDelegate(this.MyHide));
        }

        public void ShowDisplay()
        {
            this.Invoke(new MyDelegate(this.MyShow));
        }

        public void KillDisplay()
        {
            this.Invoke(new MyDelegate(this.MyClose));
        }

        /// <summary>
        /// Handles both LocationChanged and Closed. Removing each key before adding it leaves a
        /// single entry holding the new value; for example, a move to (120, 80) stores DialogX=120
        /// and DialogY=80.
        /// </summary>
        private void SaveLocation(object sender, System.EventArgs e)
        {
            currentX = this.Location.X;
            currentY = this.Location.Y;
            System.Configuration.Configuration configNote = System.Configuration.ConfigurationManager.OpenExeConfiguration(myPath);
            configNote.AppSettings.Settings.Remove("DialogX");
            configNote.AppSettings.Settings.Add("DialogX", Location.X.ToString());
            configNote.AppSettings.Settings.Remove("DialogY");
            configNote.AppSettings.Settings.Add("DialogY", Location.Y.ToString());
            configNote.Save(System.Configuration.ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// Saves the position the same way SaveLocation does, then decides whether the close really
        /// happens.
        /// </summary>
        private void VSAHelpDialogClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            currentX = this.Location.X;
            currentY = this.Location.Y;
            System.Configuration.Configuration configNote = System.Configuration.ConfigurationManager.OpenExeConfiguration(myPath);
            configNote.AppSettings.Settings.Remove("DialogX");
            configNote.AppSettings.Settings.Add("DialogX", Location.X.ToString());
            configNote.AppSettings.Settings.Remove("DialogY");
            configNote.AppSettings.Settings.Add("DialogY", Location.Y.ToString());
            configNote.Save(System.Configuration.ConfigurationSaveMode.Full);
            this.Hide();
            if (!trueDie)
            {
                System.Diagnostics.Debug.WriteLine("Dialog Mask Close");
                // Cancelling keeps the form alive but hidden, so ShowDisplay can bring it back.
                e.Cancel = true;
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Dialog Real Close");
                // Application.Exit closes this form again: a real close runs once.
                this.FormClosing -= new System.Windows.Forms.FormClosingEventHandler(this.VSAHelpDialogClosing);
                Application.Exit();
            }
        }
    }
}
