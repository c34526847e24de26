/*
 * Tests the script-state restorer against a fresh temporary folder. Each test points LOCALAPPDATA
 * at its "local" subfolder and builds projects under "root\Projects\<name>", each with a
 * script.project file. It writes state.ini into the per-project folder the restorer creates, then
 * runs the restorer. It checks the reported events and the rewritten script files. Dispose deletes
 * the whole tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using SaveScriptState;
using Xunit;
using Restorer = RestoreScriptState.RestoreScriptState;

public class RestoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own random folder.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string local;
    readonly string root;

    public RestoreTests()
    {
        local = Path.Combine(temp, "local");
        root = Path.Combine(temp, "root");
        Directory.CreateDirectory(local);
        // This variable is set for the whole process and stays set after the test, which moves the
        // restorer's state folders into the temporary tree.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", local);
    }

    public void Dispose()
    {
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// The [Variables] section names the project and its API type; a later test checks that this
    /// type ends up in the environment as API_TYPE.
    /// </summary>
    string Project(string name, string apiType = "1")
    {
        string dir = Path.Combine(root, "Projects", name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "script.project"),
            "[Variables]\n%ProjectName%=" + name + "\n%API_TYPE%=" + apiType + "\n");
        return dir;
    }

    static string Script(string dir, string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // RestoreState() makes the project's state folder under LOCALAPPDATA when it is missing.
    void State(string projectDir, string text)
    {
        // The state folder is found by name at any depth, so its exact layout under LOCALAPPDATA
        // does not matter; Single fails the test if two folders share the name.
        Run(projectDir);
        string name = Path.GetFileName(projectDir);
        string dir = Directory.GetDirectories(local, name, SearchOption.AllDirectories).Single();
        File.WriteAllText(Path.Combine(dir, "state.ini"), text);
    }

    /// <summary>
    /// Collects "Start", each reported script name and "End" in order, so tests check both which
    /// scripts were restored and that progress is bracketed.
    /// </summary>
    static List<string> Run(string start)
    {
        List<string> events = new List<string>();
        Restorer restorer = new Restorer(new[] { start });
        restorer.StartProgress += (s, e) => events.Add("Start");
        restorer.Progress += (s, e) => events.Add(e.ScriptName);
        restorer.EndProgress += (s, e) => events.Add("End");
        restorer.RestoreState();
        return events;
    }

    [Fact]
    public void ChoosesProjectFromRootOrFromInsideItsFolder()
    {
        string demo = Project("Demo");
        string a = Script(demo, "a.script", "[Main]\nTitle=Old\n");
        // State section headers take the form "[script,section]"; here the script is named
        // relative to the project folder.
        State(demo, "[a.script,Main]\nTitle=Root\n");

        // No dialog handler is installed here, so with a single project under the root that
        // project must be chosen without asking.
        Assert.Equal(new[] { "Start", "a.script", "End" }, Run(root));
        Assert.Equal("Title=Root", File.ReadAllLines(a)[1]);

        // Inside Projects\<name>, names starting with Projects are relative to the root.
        State(demo, "[" + Path.Combine("Projects", "Demo", "a.script") + ",Main]\nTitle=Inside\n");
        Run(demo);
        Assert.Equal("Title=Inside", File.ReadAllLines(a)[1]);

        Directory.CreateDirectory(Path.Combine(temp, "empty"));
        // A folder with no project yields no events at all, not even Start.
        Assert.Empty(Run(Path.Combine(temp, "empty")));
    }

    [Fact]
    public void SeveralProjectsAreChosenInTheDialog()
    {
        string first = Project("First", "1");
        string second = Project("Second", "2");
        string a = Script(second, "a.script", "[Main]\nTitle=Old\n");
        State(second, "[a.script,Main]\nTitle=New\n");
        State(first, "");
        List<string> listed = null;
        bool choose = true;
        // Idle runs while the dialog's modal loop is active, which is the only way to drive it on
        // this thread; the handler does nothing until the dialog is visible.
        EventHandler idle = (s, e) =>
        {
            SelectProject dialog = Application.OpenForms.OfType<SelectProject>().FirstOrDefault();
            if (dialog == null || !dialog.Visible)
            {
                return;
            }
            if (listed != null)
            {
                // Still open after the choice was made.
                dialog.Close();
                return;
            }
            ListBox list = dialog.Controls.OfType<ListBox>().Single();
            // The names are sorted so the check does not depend on the order the dialog lists them
            // in.
            listed = list.Items.Cast<object>().Select(item => item.ToString()).OrderBy(n => n).ToList();
            if (choose)
            {
                list.SelectedIndex = list.FindStringExact("Second");
                // The dialog has exactly one button, and clicking it accepts the selected project.
                dialog.Controls.OfType<Button>().Single().PerformClick();
            }
            else
            {
                dialog.Close();
            }
        };
        Application.Idle += idle;
        try
        {
            Assert.Equal(new[] { "Start", "a.script", "End" }, Run(root));
            Assert.Equal(new List<string> { "First", "Second" }, listed);
            // Choosing Second, whose project file has %API_TYPE%=2, puts API_TYPE into the
            // environment.
            Assert.Equal("2", Environment.GetEnvironmentVariable("API_TYPE"));
            Assert.Equal("Title=New", File.ReadAllLines(a)[1]);

            listed = null;
            choose = false;
            // Closing the dialog without a choice cancels the run, so neither Start nor End is
            // raised.
            Assert.Empty(Run(root));
            Assert.NotNull(listed);
        }
        finally
        {
            Application.Idle -= idle;
        }
    }

    [Fact]
    public void RestoresPlainSections()
    {
        string demo = Project("Demo");
        string a = Script(demo, "a.script", "[Main]\nTitle=Old\nCase=abc\n[Variables]\n%X%=1\n");
        string b = Script(demo, "b.script", "[Main]\nTitle=Same\n");
        string c = Script(demo, "c.script", "[Main]\nTitle=Old\n");
        DateTime old = new DateTime(2000, 1, 1);
        // b's saved state matches its content, so an unchanged timestamp shows that the file is
        // not rewritten.
        File.SetLastWriteTime(b, old);
        State(demo, "[a.script,Main]\nTitle=New\nCase=ABC\n[a.script,Variables]\n%X%=2\n[a.script,Gone]\nX=1\n" +
            "[b.script,Main]\nTitle=Same\n[missing.script,Main]\nTitle=New\n[c.script,Main]\nTitle=New\n");

        Run(demo);

        // Title is replaced, but Case=abc stays, since the saved value differs only in letter
        // case. The Gone section is not added to the file.
        Assert.Equal(new[] { "[Main]", "Title=New", "Case=abc", "[Variables]", "%X%=2" }, File.ReadAllLines(a));
        Assert.Equal(old, File.GetLastWriteTime(b));
        // c is still restored after the entry for missing.script, so one missing file does not
        // stop the run.
        Assert.Equal("Title=New", File.ReadAllLines(c)[1]);
    }

    [Fact]
    public void RestoresInterfaceElementsByType()
    {
        string demo = Project("Demo", "12345");
        string a = Script(demo, "a.script",
            "[Main]\nIniWrite,%ScriptFile%,Main,Interface,Page%API_TYPE%\n" +
            "[Interface]\n" +
            "text=\"T\",1,0,1,1,10,10,old\n" +
            "group=\"G\",1,14,1,1,10,10,x,y,0\n" +
            "combo=one,1,4,1,1,10,10,one,two\n" +
            "blank= ,1,1,1,1,10,10\n" +
            "label=Kept,1,1,1,1,10,10\n" +
            "other=1,1,3,1,1,10,10,False\n" +
            "[Page1234]\n" +
            "check=C,1,3,1,1,10,10,False\n");
        State(demo,
            "[a.script,Interface]\n" +
            "text=\"T\",2,0,1,1,10,10,new\n" +
            "group=\"G\",1,14,1,1,10,10,x,y,1\n" +
            "combo=two,1,4,1,1,10,10,one,two\n" +
            "blank=Filled,1,1,1,1,10,10\n" +
            "label=Saved,1,1,1,1,10,10\n" +
            "other=1,1,0,1,1,10,10,True\n" +
            "[a.script,Page1234]\n" +
            "check=Caption,1,3,1,1,10,10,True\n");

        Run(demo);

        // The element type is the third field. The text, group and combo lines become their saved
        // lines. The check keeps caption C and takes only the saved True. The label keeps its
        // caption unless it was blank. "other" stays unchanged, since its saved type 0 differs
        // from its current type 3.
        Assert.Equal(new[] {
            "[Main]", "IniWrite,%ScriptFile%,Main,Interface,Page%API_TYPE%",
            "[Interface]",
            "text=\"T\",2,0,1,1,10,10,new",
            "group=\"G\",1,14,1,1,10,10,x,y,1",
            "combo=two,1,4,1,1,10,10,one,two",
            "blank=Filled,1,1,1,1,10,10",
            "label=Kept,1,1,1,1,10,10",
            "other=1,1,3,1,1,10,10,False",
            "[Page1234]",
            "check=C,1,3,1,1,10,10,True" }, File.ReadAllLines(a));
    }

    [Fact]
    public void ReportsProgressAndClosesTheWindow()
    {
        string demo = Project("Demo");
        Script(demo, "a.script", "[Main]\nTitle=Old\n");
        Script(demo, "b.script", "[Main]\nTitle=Old\n");

        // Without a state.ini there is nothing to restore, yet Start and End are still raised.
        Assert.Equal(new[] { "Start", "End" }, Run(demo));

        State(demo, "[a.script,Main]\nTitle=New\n[b.script,Main]\nTitle=New\n");
        Assert.Equal(new[] { "Start", "a.script", "b.script", "End" }, Run(demo));

        // Main is not public, so it is reached by reflection; once it returns, no progress window
        // may still be open.
        MethodInfo main = typeof(Restorer).Assembly.GetType("RestoreScriptState.Program")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        main.Invoke(null, new object[] { new[] { demo } });
        Assert.Empty(Application.OpenForms.OfType<frmProgress>());
    }

    [Fact]
    public void RestoresFromAStreamWithNamesAsGiven()
    {
        string path = Path.Combine(temp, "a.script");
        File.WriteAllText(path, "[Main]\nTitle=Old\n");
        string state = "[" + path + ",Main]\nTitle=New\n";

        // Given a reader and no start folder, the restorer uses the script names in the headers as
        // they stand, here an absolute path.
        new Restorer().RestoreState(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(state))));

        Assert.Equal("Title=New", File.ReadAllLines(path)[1]);
    }
}
