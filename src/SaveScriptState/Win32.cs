using System.Runtime.InteropServices;
using System.Text;

namespace SaveScriptState
{
    /// <summary>
    /// The Windows API calls used to read values from INI files.
    /// </summary>
    public static class Win32
    {
        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
    }
}
