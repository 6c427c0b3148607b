/*
 * Shows a fixed-size About dialog, centred on its parent, whose labels are filled from the
 * constructor arguments and stacked top to bottom in a flow panel, ending with an OK button that
 * closes it with DialogResult.OK and is also triggered by Enter.
 */
using System;
using System.Windows.Forms;

namespace AboutForm
{
    public class FormAbout : Form
    {
        public enum Companies
        {
            Delta
        }

        private FlowLayoutPanel FlwPnlAbout;
        private Label LblTitle;
        private Label LblVersion;
        private Label LblAuthor;
        private Label LblCompany;
        private Label LblDescription;
        private Button BtnOk;

        public FormAbout(string title, Version version, string author, Companies company, bool beta, string description)
        {
            // Must run first, because it creates the labels that the following lines write to.
            InitializeComponent();

            Text = "About " + title;
            LblTitle.Text = title;
            LblVersion.Text = "Version " + version.ToString() + (beta ? " (beta)" : "");
            LblAuthor.Text = author;
            LblCompany.Text = company.ToString();
            LblDescription.Text = description;
        }   //FormAbout()

        private void InitializeComponent()
        {
            this.FlwPnlAbout = new System.Windows.Forms.FlowLayoutPanel();
            this.LblTitle = new System.Windows.Forms.Label();
            this.LblVersion = new System.Windows.Forms.Label();
            this.LblAuthor = new System.Windows.Forms.Label();
            this.LblCompany = new System.Windows.Forms.Label();
            this.LblDescription = new System.Windows.Forms.Label();
            this.BtnOk = new System.Windows.Forms.Button();
            this.FlwPnlAbout.SuspendLayout();
            this.SuspendLayout();
            // 
            // FlwPnlAbout
            // 
            this.FlwPnlAbout.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.LblTitle, this.LblVersion, this.LblAuthor, this.LblCompany, this.LblDescription, this.BtnOk});
            this.FlwPnlAbout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FlwPnlAbout.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.FlwPnlAbout.Name = "FlwPnlAbout";
            this.FlwPnlAbout.Padding = new System.Windows.Forms.Padding(10);
            // 
            // Labels
            // 
            this.LblTitle.AutoSize = true;
            this.LblTitle.Name = "LblTitle";
            this.LblVersion.AutoSize = true;
            this.LblVersion.Name = "LblVersion";
            this.LblAuthor.AutoSize = true;
            this.LblAuthor.Name = "LblAuthor";
            this.LblCompany.AutoSize = true;
            this.LblCompany.Name = "LblCompany";
            this.LblDescription.AutoSize = true;
            this.LblDescription.Name = "LblDescription";
            // 
            // BtnOk
            // 
            this.BtnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.BtnOk.Name = "BtnOk";
            this.BtnOk.Text = "OK";
            // 
            // FormAbout
            // 
            this.AcceptButton = this.BtnOk;
            this.ClientSize = new System.Drawing.Size(400, 200);
            this.Controls.Add(this.FlwPnlAbout);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormAbout";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FlwPnlAbout.ResumeLayout(false);
            this.FlwPnlAbout.PerformLayout();
            this.ResumeLayout(false);
        }   //InitializeComponent()
    }
}
