/*
 * Restores saved script state for the project chosen from the command line and shows progress in a
 * form. The restore's events open the form, show each script's name in it and then close it.
 */
using System;
using System.Windows.Forms;
using SaveScriptState;

namespace RestoreScriptState
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            RestoreScriptState state = new RestoreScriptState(args);
            state.StartProgress += new EventHandler(State_StartProgress);
            state.Progress += new EventHandler<ProgressEventHandler>(State_Progress);
            state.EndProgress += new EventHandler(State_EndProgress);
            state.RestoreState();
        }

        static void State_StartProgress(object sender, EventArgs e)
        {
            Progress = new frmProgress();
            Progress.SetTitle("Restore Script State");
            Progress.Show();
        }

        static void State_Progress(object sender, ProgressEventHandler e)
        {
            Progress.SetScript(e.ScriptName);
        }

        static void State_EndProgress(object sender, EventArgs e)
        {
            Progress.Close();
        }

        /// <summary>
        /// This form is shared by the three handlers and set only by the StartProgress handler, so
        /// the Progress and EndProgress handlers rely on that event having fired first.
        /// </summary>
        static frmProgress Progress { get; set; }
    }
}
