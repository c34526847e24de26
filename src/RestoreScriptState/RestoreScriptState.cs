using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SaveScriptState;

namespace RestoreScriptState
{
    /// <summary>
    /// Main processing class to restore the script state from a state file.
    /// </summary>
    public class RestoreScriptState : ScriptStateBase
    {
        /// <summary>
        /// Types that can be associated with a script element.
        /// </summary>
        private enum SCRIPT_TYPE {
            /// <summary>
            /// Each value is the numeric type code in field 2 of an interface element.
            /// ProcessInterfaceElement casts the parsed number to this enum, so the order must not
            /// change.
            /// </summary>
            cmpTextBox=0,
            cmpTextLabel,
            cmpNumberBox,
            cmpCheckBox,
            cmpComboBox,
            cmpImage,
            cmpTextFile,
            cmpEditValues,
            cmpButton,
            cmpCheckList,
            cmpWebLabel,
            cmpRadioButton,
            cmpBevel,
            cmpFileBox,
            cmpRadioGroup
        }
        /// <summary>
        /// Identifies that script section being restored
        /// </summary>
        private enum SECTION_TYPE
        {
            None,
            Main,
            Interface,
            Variables
        }

        /// <summary>
        /// Alternative syntax to store the interface information in the script.
        /// </summary>
        private const string AlternateInterface = @"IniWrite,%ScriptFile%,Main,Interface,";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="args">
        /// An array containing the command line parameters.
        /// </param>
        public RestoreScriptState(string[] args)
            : base(args)
        {
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RestoreScriptState() : base() { }

        /// <summary>
        /// Load a project file into memory.
        /// </summary>
        /// <param name="path">
        /// The fully qualified path to the project.
        /// </param>
        /// <param name="sections">
        /// A list of all sections in the project and the line number that they start on.
        /// </param>
        /// <param name="interfaceSections">
        /// A set of all of the sections that represent the backwards compatible interface elements
        /// </param>
        /// <returns>
        /// A list of all lines from the project file.
        /// </returns>
        private List<string> LoadFile(string path,ref Dictionary<string,int> sections, ref HashSet<string> interfaceSections)
        {
            Trace.WriteLine(path);
            // Both collections are cleared so they describe only this file, because the caller
            // passes the same instances for every script.
            sections.Clear();
            interfaceSections.Clear();
            List<string> lines = new List<string>();

            using (StreamReader sr = new StreamReader(path))
            {
                String line;
                int lineNo = 0;

                while ((line = sr.ReadLine()) != null)
                {
                    lines.Add(line);

                    if (line.StartsWith("["))
                    {
                        // The header is assumed to end with ']', so "[Interface]" becomes
                        // "interface". Lower-casing lets the lower-cased section names from the
                        // state file match.
                        string section = line.Substring(1, line.Length - 2).ToLower();
                        // For a repeated section only the first header is kept, so elements are
                        // always searched from that first header.
                        if (!sections.ContainsKey(section))
                        {
                            sections.Add(section, lineNo);
                        }
                    }
                    else
                    {
                        // A line such as IniWrite,%ScriptFile%,Main,Interface,Page2 adds "page2"
                        // as an interface section. The name ends at the next space or comma, or at
                        // the end of the line.
                        int idx = line.IndexOf(AlternateInterface,StringComparison.CurrentCultureIgnoreCase);
                        if (idx >= 0)
                        {
                            idx += AlternateInterface.Length;
                            int idxEnd = line.IndexOfAny(new char[] { ' ', ',' }, idx);
                            string section;
                            if (idxEnd < 0)
                            {
                                section = line.Substring(idx);
                            }
                            else
                            {
                                section = line.Substring(idx, idxEnd - idx);
                            }
                            // Names containing '%' are expanded from the process environment,
                            // which includes the API_TYPE value set by the base constructor.
                            idx = section.IndexOf('%');
                            if (idx >= 0)
                            {
                                section = System.Environment.ExpandEnvironmentVariables(section);
                            }
                            interfaceSections.Add(section.ToLower());
                        }
                    }
                    // lineNo is the zero-based index into the returned list, which is the value
                    // stored in sections.
                    ++lineNo;
                }
                sr.Close();
            }

            return lines;
        }

        /// <summary>
        /// Parse the value portion of a script element.
        /// Handles quoted commas.
        /// </summary>
        /// <param name="line">The script element to split.</param>
        /// <param name="NameLength">The length of the element name.</param>
        /// <returns>
        /// A list of all comma separated fields in the value.
        /// </returns>
        private unsafe List<string> SplitValue(string line, int NameLength)
        {
            List<string> ElementValues = new List<string>();

            fixed (char*lineP = line)
            {
                bool InString = false;
                char* value = lineP;
                // Skips the element name and the '=' after it. For a=1,"x,y",3 with NameLength 1
                // the fields are 1, "x,y" and 3.
                value += NameLength+1;
                int length = line.Length-NameLength-1;
                String currentValue = "";
                for (int i = 0; i < length; i++)
                {
                    char c = value[i];
                    // Quotes stay in the field text, and a comma between quotes does not split the
                    // field.
                    if (InString)
                    {
                        currentValue+= c;
                        if (c == '"')
                        {
                            InString = false;
                        }
                    }
                    else
                    {
                        if (c == ',')
                        {
                            ElementValues.Add(currentValue);
                            currentValue = "";
                        }
                        else if (c == '"')
                        {
                            currentValue += c;
                            InString = true;
                        }
                        else
                        {
                            currentValue += c;
                        }
                    }
                }
                // A trailing empty field is dropped, so "1,2," gives two fields. An empty value
                // gives an empty list.
                if (currentValue.Length > 0)
                {
                    ElementValues.Add(currentValue);
                }
            }

            return ElementValues;
        }

        /// <summary>
        /// Restore and interface element value.
        /// </summary>
        /// <param name="lines">All lines in the script.</param>
        /// <param name="LineNo">The current line being checked</param>
        /// <param name="line">The line from the state to match</param>
        /// <param name="NameLength">The length of the script element name.</param>
        /// <returns>
        /// True if a matching script element was located and the value updated.
        /// </returns>
        private bool ProcessInterfaceElement(ref List<string> lines, int LineNo, string line, int NameLength)
        {
            // The state line's name matched this one, so the same NameLength is used for both
            // lines.
            List<string> ScriptElementValues = SplitValue(lines[LineNo], NameLength);
            List<string> StateValues = SplitValue(line,NameLength);

            // With fewer than three fields there is no type code at index 2, so the script line is
            // left unchanged.
            if (ScriptElementValues.Count < 3 || StateValues.Count < 3)
            {
                // Defined in another way
                return false;
            }
            // Field 2 is the type code and field 1 the restore level. Convert.ToInt32 throws on
            // non-numeric text, and that exception ends the whole run in RestoreState's catch.
            int ScriptElementType = Convert.ToInt32(ScriptElementValues[2]);
            int StateType = Convert.ToInt32(StateValues[2]);
            // An element whose type differs from the saved one is left alone, since its fields do
            // not line up.
            if (ScriptElementType != StateType)
            {
                return false;
            }
            bool Modified = false;

            // Update the restore level
            int ScriptRestoreLevel = Convert.ToInt32(ScriptElementValues[1]);
            int StateRestoreLevel = Convert.ToInt32(StateValues[1]);
            if (ScriptRestoreLevel != StateRestoreLevel)
            {
                Modified = true;
                ScriptElementValues[1] = StateValues[1];
            }

            // Update fields within the element.
            switch ((SCRIPT_TYPE)ScriptElementType)
            {
                case SCRIPT_TYPE.cmpTextBox:
                case SCRIPT_TYPE.cmpNumberBox:
                case SCRIPT_TYPE.cmpCheckBox:
                case SCRIPT_TYPE.cmpRadioButton:
                    // For these types field 7 holds the value. It is appended when only the state
                    // has it, and cleared when the state lacks it.
                    if (ScriptElementValues.Count < 8)
                    {
                        if (StateValues.Count >= 8)
                        {
                            ScriptElementValues.Add(StateValues[7]);
                            Modified = true;
                        }
                    }
                    else
                    {
                        if (StateValues.Count < 8)
                        {
                            ScriptElementValues[7] = "";
                            Modified = true;
                        }
                        else if(ScriptElementValues[7] != StateValues[7])
                        {
                            ScriptElementValues[7] = StateValues[7];
                            Modified = true;
                        }
                    }
                    break;
                case SCRIPT_TYPE.cmpRadioGroup:
                    // Only the last field is copied, and only when both lines have the same field
                    // count, so the options listed before it stay as the script has them.
                    if (StateValues.Count == ScriptElementValues.Count &&
                        StateValues.Count > 7 &&
                        StateValues[StateValues.Count - 1] != ScriptElementValues[ScriptElementValues.Count - 1])
                    {
                        ScriptElementValues[ScriptElementValues.Count - 1] = StateValues[StateValues.Count - 1];
                        Modified = true;
                    }
                    break;
                case SCRIPT_TYPE.cmpComboBox:
                case SCRIPT_TYPE.cmpFileBox:
                    // Field 0 holds the selected value or path for these types.
                    if (ScriptElementValues[0] != StateValues[0])
                    {
                        Modified = true;
                        ScriptElementValues[0] = StateValues[0];
                    }
                    break;
                case SCRIPT_TYPE.cmpTextLabel:
                    // A label is filled from the state only when the script's label is blank, so
                    // existing text is kept.
                    if (ScriptElementValues[0] != StateValues[0] && ScriptElementValues[0].Trim().Length == 0)
                    {
                        Modified = true;
                        ScriptElementValues[0] = StateValues[0];
                    }
                    break;
            }
            if (Modified)
            {
                // Build the element from the available fields
                string newValue = lines[LineNo].Substring(0, NameLength+1) + ScriptElementValues[0];
                for (int i = 1; i < ScriptElementValues.Count; ++i)
                {
                    newValue += ",";
                    newValue += ScriptElementValues[i];
                }
                lines[LineNo] = newValue;
                Trace.WriteLine(newValue);
            }
            return Modified;
        }
        /// <summary>
        /// Restore a single element
        /// </summary>
        /// <param name="lines">All lines in the script.</param>
        /// <param name="StartLineNo">The first line to check.</param>
        /// <param name="line">Element from the file to use as a replacement.</param>
        /// <returns>
        /// True if a matching script element was located and the value updated.
        /// </returns>
        private bool FindElement(ref List<string> lines, int StartLineNo, string line,SECTION_TYPE sectionType)
        {

            // "Name=Value" gives "Name" and "Value". When a value contains '=', only the part
            // before that '=' is compared.
            string[] tokens = line.Split(new char[] { '=' });

            // Lines with no '=' are not elements and are ignored.
            if (tokens.Length < 2)
            {
                return false;
            }


            // The search runs from the line after the section header up to the next header, so
            // only that section can match.
            for (int i = StartLineNo + 1; i < lines.Count && !(lines[i].StartsWith("[")); i++)
            {
                string[] currLine = lines[i].Split(new char[] { '=' });
                // Names match ignoring case, and only the first matching line in the section is
                // used.
                if (String.Compare(tokens[0], currLine[0], true) == 0)
                {
                    if (sectionType == SECTION_TYPE.Interface)
                    {
                        return ProcessInterfaceElement(ref lines, i, line, currLine[0].Length);
                    }
                    else
                    {
                        // The whole script line is replaced by the state line only when the values
                        // differ ignoring case. A change of case alone is not written.
                        if (String.Compare(tokens[1], currLine[1], true) != 0)
                        {
                            lines[i] = line;
                            return true;
                        }
                    }
                    return false;
                }
            }

            return false;

        }
        private bool FindScriptProject(ref List<string> lines, int StartLineNo, string line, bool InMain)
        {
            return false;
        }
        private void SaveFile(string file, List<string> lines)
        {
            // Relative names resolve the same way as when the file was loaded. The file is
            // overwritten, and StreamWriter's default UTF-8 encoding is used.
            using (StreamWriter sw = new StreamWriter(FullPath(file)))
            {
                foreach (string line in lines)
                {
                    sw.WriteLine(line);
                }
                sw.Close();
            }
        }

        private string FullPath(string filename)
        {
            // With no project root, names are used as given.
            if (projectDir.Length == 0)
            {
                return filename;
            }

            // A drive letter followed by ':' at index 1, as in C:\x.script, marks an absolute
            // path.
            if (filename.Substring(1, 1) == ":")
            {
                return filename;
            }
            // A name such as Projects\Demo\a.script is relative to the project root. Any other
            // name is relative to the selected project's folder.
            if (filename.StartsWith("projects", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(projectDir, filename);
            }
            return Path.Combine(searchDir, filename);
        }

        /// <summary>
        /// Main processing loop to load the state and save to the appropriate files.
        /// </summary>
        public void RestoreState()
        {
            // Nothing is done and no progress events are raised when the constructor found no
            // project.
            if (!FoundProject)
            {
                return;
            }

            // Any failure, including a missing state.ini, is caught so the progress window is
            // still closed below.
            try
            {
                // Get the state file from the %LOCALAPPDATA% directory
                string root = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), @"Winbuilder");
                // The state folder is named after %ProjectName% in the project's script.project,
                // so each project keeps its own state.ini under %LOCALAPPDATA%\Winbuilder.
                string file = Path.Combine(searchDir, "script.project");
                StringBuilder sb = new StringBuilder(255);
                Win32.GetPrivateProfileString("Variables", @"%ProjectName%", "", sb, sb.Capacity, file);
                string stateDir = Path.Combine(root, sb.ToString());
                if (!Directory.Exists(stateDir))
                {
                    Directory.CreateDirectory(stateDir);
                }

                OnStartProgress();

                using (StreamReader sr = new StreamReader(Path.Combine(stateDir,"state.ini")))
                {
                    RestoreState(sr);
                }
            }
            catch (System.Exception)
            {
            }
            // Raised after the try so the window closes even when restoring fails.
            OnEndProgress();
        }

        /// <summary>
        /// Determine what the section type is.
        /// </summary>
        /// <param name="section">The section name to check for in lower case.</param>
        /// <param name="interfaceSections">Set of the sections that IniWrite lines in the script name as interface sections.</param>
        /// <returns>The section type. SECTION_TYPE.None if nothing maps to one of the cases.</returns>
        private SECTION_TYPE FindSectionType(string section, HashSet<string> interfaceSections)
        {
            SECTION_TYPE sectionType = SECTION_TYPE.None;

            // Expects a lower-case name. Sections named by IniWrite lines in the script also count
            // as interface sections; anything else is None.
            switch (section)
            {
                case "main":
                    sectionType = SECTION_TYPE.Main;
                    break;
                case "interface":
                    sectionType = SECTION_TYPE.Interface;
                    break;
                case "variables":
                    sectionType = SECTION_TYPE.Variables;
                    break;
                default:
                    if (interfaceSections.Contains(section))
                    {
                        sectionType = SECTION_TYPE.Interface;
                    }
                    break;
            }
            return sectionType;
        }

        /// <summary>
        /// Restore the state from the specified stream.
        /// </summary>
        /// <param name="sr">
        /// StreamReader object that contains the state file
        /// </param>
        public void RestoreState(StreamReader sr)
        {
            String line;
            string file = "";
            string section = "";
            List<string> fileLines = null;
            Dictionary<string, int> sections = new Dictionary<string, int>();
            HashSet<string> interfaceSections = new HashSet<string>();
            bool needsSave = false;
            SECTION_TYPE sectionType = SECTION_TYPE.None;

            // Enter a loop.
            while ((line = sr.ReadLine()) != null)
            {
                // Lines starting with '[' hold [file,section]
                if (line.StartsWith("["))
                {
                    // Split the line into Section & file  [file,section]
                    string[] tokens = line.Substring(1, line.Length - 2).Split(new char[] { ',' });

                    // The header needs a comma. "[Projects\Demo\a.script,Interface]" gives the
                    // file Projects\Demo\a.script and the section "interface".
                    section = tokens[1].ToLower();
                    // When the file changes, the previous file is saved first if any element
                    // changed, because fileLines is replaced below. Headers for the same file
                    // reuse the loaded lines.
                    if (String.Compare(tokens[0], file, true ) != 0)
                    {
                        if (needsSave)
                        {
                            SaveFile(file, fileLines);
                        }
                        file = tokens[0];
                        string fullPath = FullPath(file);
                        // For a script that does not exist, fileLines is null, so its element
                        // lines are skipped until the next file header.
                        if (File.Exists(fullPath))
                        {
                            FileInfo fi = new FileInfo(fullPath);
                            OnProgress(fi.Name);
                            fileLines = LoadFile(fullPath, ref sections, ref interfaceSections);
                            // Worked out after LoadFile, because interfaceSections comes from the
                            // newly loaded script.
                            sectionType = FindSectionType(section, interfaceSections);
                        }
                        else
                        {
                            fileLines = null;
                        }
                        // Reset so that a file with no changes is never rewritten.
                        needsSave = false;
                    }
                    else
                    {
                        sectionType = FindSectionType(section, interfaceSections);
                    }
                }
                else
                {
                    // Lines of a section that the loaded script lacks are skipped.
                    if (fileLines != null && sections.ContainsKey(section))
                    {
                        // The search starts from the section's header line in the loaded script.
                        // needsSave stays true once any element has changed.
                        needsSave |= FindElement(ref fileLines, sections[section], line,sectionType);
                    }
                }
            }

            // The last file has no header after it, so it is saved here.
            if (needsSave)
            {
                SaveFile(file, fileLines);
            }
        }

    }
}
