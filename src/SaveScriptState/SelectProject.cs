/*
 * Dialog that lists the projects under a Projects folder and returns the folder of the one picked.
 * FindProjects must be called before the dialog is shown. It scans every subfolder for
 * script.project files, adds one entry named by each file's %ProjectName% value, and returns that
 * entry's folder at once when exactly one is listed. Otherwise the caller shows the dialog
 * modally. Double-clicking an item or pressing Select sets DialogResult to OK, which closes the
 * form. The FormClosing handler then copies the selected entry's folder into ProjectDir.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SaveScriptState
{
    public class SelectProject : Form
    {
        /// <summary>
        /// Pairs the display name with its folder; the ListBox shows ToString, so only Name
        /// appears.
        /// </summary>
        internal class Project
        {
            public Project(string name, string dir)
            {
                Name = name;
                Directory = dir;
            }
            /*
             * ToString is called by the ListBox to display the item
             * in the list.
             */
            public override string ToString()
            {
                return Name;
            }
            /// <summary>
            /// Directory holding and instance of this project.
            /// </summary>
            public string Directory { get; set; }
            /// <summary>
            /// The Project Name from the script file.
            /// </summary>
            public string Name { get; set; }
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListBox lstProjects;
        private System.Windows.Forms.Button btnSelect;

        public SelectProject()
        {
            InitializeComponent();
            // Starts empty so that closing without a selection yields an empty folder.
            ProjectDir = string.Empty;
        }

        /// <summary>
        /// Find the available projects and add them to the ListBox.
        /// </summary>
        /// <param name="dir">The Projects directory</param>
        /// <returns>
        /// The project directory if only one project was found. Empty string is returned
        /// if more than one project was found.
        /// </returns>
        public string FindProjects(string dir)
        {
            /*
             * For each subdirectory look for a script.project file.
             * Build a Project object from each script and add to the ListBox
             */
            ProjectsDir = dir;
            // Searches nested folders too, and skips files where reading %ProjectName% copies no
            // characters.
            foreach (string file in Directory.GetFiles(ProjectsDir, "script.project", SearchOption.AllDirectories))
            {
                StringBuilder sb = new StringBuilder(255);
                if (Win32.GetPrivateProfileString("Variables", @"%ProjectName%", "", sb, sb.Capacity, file) != 0)
                {
                    lstProjects.Items.Add(new Project(sb.ToString(), Directory.GetParent(file).FullName));
                }
            }
            // With zero or several projects, this returns empty and the caller must show the
            // dialog.
            if (lstProjects.Items.Count == 1)
            {
                // Only one project so drop through.
                return (lstProjects.Items[0] as Project).Directory;
            }
            return string.Empty;
        }

        private void SelectProject_Load(object sender, EventArgs e)
        {

        }

        private void SelectProject_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs however the form closes, including the close box, but the caller reads
            // ProjectDir only when the result is OK.
            if (lstProjects.SelectedIndex != -1)
            {
                ProjectDir = (lstProjects.SelectedItem as Project).Directory;
            }
        }

        private void lstProjects_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // A double-click on empty list space is ignored, so the dialog stays open.
            if (lstProjects.IndexFromPoint(e.Location) != System.Windows.Forms.ListBox.NoMatches)
            {
                DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void btnSelect_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it, which then fires FormClosing.
            DialogResult = DialogResult.OK;
        }

        public string ProjectsDir { get; set; }

        public string ProjectDir { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.lstProjects = new System.Windows.Forms.ListBox();
            this.btnSelect = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Projects:";
            // 
            // lstProjects
            // 
            this.lstProjects.FormattingEnabled = true;
            this.lstProjects.Location = new System.Drawing.Point(78, 24);
            this.lstProjects.Name = "lstProjects";
            this.lstProjects.Size = new System.Drawing.Size(159, 108);
            this.lstProjects.TabIndex = 1;
            this.lstProjects.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lstProjects_MouseDoubleClick);
            // 
            // btnSelect
            // 
            this.btnSelect.Location = new System.Drawing.Point(116, 156);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size(75, 23);
            this.btnSelect.TabIndex = 2;
            this.btnSelect.Text = "Select";
            this.btnSelect.UseVisualStyleBackColor = true;
            this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
            // 
            // SelectProject
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(298, 199);
            this.Controls.Add(this.btnSelect);
            this.Controls.Add(this.lstProjects);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectProject";
            this.Text = "Select Winbuilder Project";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SelectProject_FormClosing);
            this.Load += new System.EventHandler(this.SelectProject_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
