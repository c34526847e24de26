/*
 * Shows a fixed-size dialog with a "Script:" caption and a label holding the current script name.
 * SetTitle sets the window caption. SetScript updates the label and pumps pending messages so the
 * change is painted. Dispose releases the components container when disposing.
 */
using System.Windows.Forms;

namespace SaveScriptState
{
    /// <summary>
    /// Shows the name of the script being worked on.
    /// </summary>
    public class frmProgress : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblScript;

        public frmProgress()
        {
            InitializeComponent();
        }

        public void SetTitle(string title)
        {
            Text = title;
        }

        public void SetScript(string scriptName)
        {
            lblScript.Text = scriptName;
            // The caller runs no message loop, so the pending messages are handled here to paint
            // the window.
            Application.DoEvents();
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
        /// lblScript has no AutoSize and a fixed width of 196 pixels, so a long script name is
        /// clipped.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.lblScript = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(37, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Script:";
            // 
            // lblScript
            // 
            this.lblScript.Location = new System.Drawing.Point(78, 24);
            this.lblScript.Name = "lblScript";
            this.lblScript.Size = new System.Drawing.Size(196, 13);
            this.lblScript.TabIndex = 1;
            // 
            // frmProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(298, 61);
            this.Controls.Add(this.lblScript);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmProgress";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
