using System.Windows.Forms;

namespace IP_AcceptServer
{
    /// <summary>
    /// 版本信息: shows the program's name and version.
    /// </summary>
    public class VersionForm : Form
    {
        private Label lVersion;
        private Button btOK;

        /// <summary>
        /// The caller's TextDisplay supplies only the window title; the label text comes from the
        /// running assembly's product name and version.
        /// </summary>
        public VersionForm(TextDisplay td)
        {
            this.lVersion = new Label();
            this.btOK = new Button();
            // Layout stays on hold until every control is set up. ResumeLayout(false) then skips
            // an immediate layout pass.
            this.SuspendLayout();
            this.lVersion.Location = new System.Drawing.Point(12, 20);
            this.lVersion.Name = "lVersion";
            this.lVersion.Size = new System.Drawing.Size(260, 20);
            this.lVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lVersion.Text = Application.ProductName + " " + Application.ProductVersion;
            this.btOK.Location = new System.Drawing.Point(105, 55);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(75, 23);
            this.btOK.Text = "OK";
            // Pressing the button closes a form shown with ShowDialog and returns OK. AcceptButton
            // makes Enter do the same.
            this.btOK.DialogResult = DialogResult.OK;
            this.AcceptButton = this.btOK;
            this.ClientSize = new System.Drawing.Size(284, 95);
            this.Controls.Add(this.lVersion);
            this.Controls.Add(this.btOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VersionForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = td.FormName;
            this.ResumeLayout(false);
        }
    }
}
