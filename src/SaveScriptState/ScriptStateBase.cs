/*
 * Finds the project folder that save and restore work on, and raises the progress events that a
 * derived class fires around its work. The constructor takes a search folder from the first
 * argument or from the executable's folder. If that folder's parent is named Projects, its
 * grandparent is the project root; otherwise the folder itself is the root and a project is picked
 * under its Projects subfolder. Only when a project is found does it read the API type, put it in
 * the environment and set FoundProject, which callers check before doing anything.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;

namespace SaveScriptState
{
    public class ScriptStateBase
    {
        public event EventHandler StartProgress;
        public event EventHandler<ProgressEventHandler> Progress;
        public event EventHandler EndProgress;
        protected string searchDir;
        protected string projectDir;
        /// <summary>
        /// Stays false unless the constructor runs to its last line, so every early return means no
        /// project.
        /// </summary>
        protected bool FoundProject { get; set; } 

        public ScriptStateBase(string[] args)
        {
            FoundProject = false;
            if (args.Length == 0)
            {
                DirectoryInfo di = Directory.GetParent(Assembly.GetExecutingAssembly().Location);
                searchDir = di.FullName;
            }
            else
            {
                searchDir = args[0];
            }
            // The trailing backslash is stripped so that GetParent returns the real parent:
            // "C:\WB\Projects\Foo\" becomes "C:\WB\Projects\Foo", whose parent is Projects.
            if (searchDir.EndsWith(@"\"))
            {
                searchDir = searchDir.Substring(0, searchDir.Length - 1);
            }
            DirectoryInfo parent = Directory.GetParent(searchDir);
            if ( parent.Name.Equals( @"Projects",StringComparison.OrdinalIgnoreCase ) )
            {
                // Continuing that example, projectDir becomes "C:\WB" while searchDir stays on the
                // project folder.
                projectDir = parent.Parent.FullName;
            }
            else
            {
                string projectsDir = Path.Combine(searchDir, @"Projects");
                if (!Directory.Exists(projectsDir))
                {
                    return;
                }
                projectDir = searchDir;
                // searchDir now points at the chosen project folder instead of the root; an empty
                // result leaves FoundProject false.
                searchDir = SelectProjectDir(projectsDir);
                if (string.IsNullOrEmpty(searchDir))
                {
                    return;
                }
            }

            // Get the API_TYPE for this project
            string file = Path.Combine(searchDir, @"script.project");
            StringBuilder sb = new StringBuilder(5);
            Win32.GetPrivateProfileString("Variables", @"%API_TYPE%", "", sb, sb.Capacity, file);
            Environment.SetEnvironmentVariable("API_TYPE", sb.ToString());
            FoundProject = true;
        }

        /// <summary>
        /// Leaves searchDir null and FoundProject false; only projectDir is set, to the empty
        /// string that FullPath checks.
        /// </summary>
        public ScriptStateBase() { projectDir = string.Empty; }

        protected string SelectProjectDir(string projectsDir)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // FindProjects returns a folder directly when exactly one project exists; otherwise
            // the dialog is shown and its ProjectDir is used only on OK.
            using (SelectProject sp = new SelectProject())
            {
                string dir = sp.FindProjects(projectsDir);
                if (!string.IsNullOrEmpty(dir))
                {
                    return dir;
                }
                if (sp.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return sp.ProjectDir;
                }
                return string.Empty;
            }
        }

        protected virtual void OnStartProgress()
        {
            // The delegate is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null handler.
            EventHandler handler = StartProgress;
            {
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        protected virtual void OnProgress(string scriptName)
        {
            EventHandler<ProgressEventHandler> handler = Progress;
            {
                if (handler != null)
                {
                    // Despite its name, this type is the event arguments object that carries the
                    // script name to subscribers.
                    ProgressEventHandler ph = new ProgressEventHandler();
                    ph.ScriptName = scriptName;
                    handler(this, ph);
                }
            }
        }

        protected virtual void OnEndProgress()
        {
            EventHandler handler = EndProgress;
            {
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }

    public class ProgressEventHandler : EventArgs
    {
        public string ScriptName { get; set; }
    }
}
