/*
 * Wraps the Win32 private-profile API so callers can read and write key/value pairs in the one ini
 * file whose path is fixed at construction.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
namespace lanveNix
{
    class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        public IniFile(string INIPath)
        {
            path = INIPath;
        }
        public string GetString(string section, string key, string def)
        {
            // The ini file's folder is created before the lookup. Values longer than the
            // 2048-character buffer come back cut to 2047 characters, and a missing key yields
            // def.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            StringBuilder strBuilder = new StringBuilder(2048);
            GetPrivateProfileString(section, key, def, strBuilder, 2048, path);
            return strBuilder.ToString();
        }
        public void WriteString(string section, string key, string val)
        {
            try
            {
                // Failures are only logged through Program.logIt, so callers never see an
                // exception.
                WritePrivateProfileString(section, key, val, path);
            }
            catch (Exception ex)
            {
                string errorstr = @"Write ini error: " + ex.Message;
                Program.logIt(errorstr);
            }

        }
    }
}
