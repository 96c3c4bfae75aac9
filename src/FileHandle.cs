/*
 * Copies, counts, inventories, deletes, renames and unzips files and directory trees, logging each
 * step through Program.logIt. All methods are static and share public static state: skipList,
 * bCopy and copyCount for the recursive copy, fileCount for counting, and scanfile, rootDir and
 * fileObject for the inventory. XCopyProject loads the skip list, resets bCopy, walks the tree
 * with XCopyDirectory and then clears copyCount. unzip runs 7z.exe and calls CountFiles only when
 * it exits with 0. scanFiles must set rootDir before listFiles recurses, because listFiles strips
 * that prefix from every path it adds to the "golden" array of fileObject.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Diagnostics;
using System.Security.AccessControl;
using Microsoft.VisualBasic.FileIO;

using Newtonsoft.Json.Linq;

namespace lanveNix
{
    class FileHandle
    {
        /// <summary>
        /// Overall result of a copy run. XCopyProject sets it to true first, and any failed file or
        /// directory step sets it to false; a direct XCopyDirectory call keeps whatever value the
        /// previous run left.
        /// </summary>
        static public bool bCopy = true;
        /// <summary>
        /// File names, not paths, matched by ArrayList.Contains against FileInfo.Name with an exact
        /// comparison. getSkipList only appends, so repeated XCopyProject calls add duplicates,
        /// which does not change the Contains result.
        /// </summary>
        static public ArrayList skipList = new ArrayList();
        /// <summary>
        /// Counts only File.Copy calls that returned without throwing, across the whole recursion;
        /// XCopyProject resets it after logging the total.
        /// </summary>
        static public int copyCount = 0;
        /// <summary>
        /// Incremented by DirFiles and reset to zero by CountFiles once the total has been logged.
        /// </summary>
        static public int fileCount = 0;
        /// <summary>
        /// Inventory JSON with a single "golden" array. listFiles and scanFiles append to it and
        /// nothing shown clears it, so repeated scans accumulate entries.
        /// </summary>
        static public JObject fileObject = new JObject(
            new JProperty("golden", new JArray()));
        /// <summary>
        /// Number of entries listFiles added in the current scan; scanFiles resets it, and the
        /// ClientStatus.json entry is not included in it.
        /// </summary>
        static public int scanfile = 0;
        /// <summary>
        /// Prefix that listFiles replaces in each file path; it must be set by scanFiles before
        /// listFiles runs.
        /// </summary>
        static public string rootDir = string.Empty;

        /// <summary>
        /// Copies the whole tree in one call, overwriting existing files, with no skip list, no
        /// per-file logging and no copyCount update; returns false after any exception.
        /// </summary>
        public static bool xCopy(string sourcePath, string targetPath)
        {
            bool ret = true;
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(sourcePath, targetPath, true);
            }
            catch (PathTooLongException e)
            {
                // PathTooLongException derives from IOException, so its catch has to come first,
                // otherwise the IOException clause would be unreachable for it.
                ret = false;
                Program.logIt("PathTooLongException happen xcopy " + e.ToString());
            }
            catch (IOException e)
            {
                Program.logIt("IOException happen xcopy " + e.ToString());
                ret = false;
            }
            catch (Exception e)
            {
                Program.logIt("Exception happen xcopy " + e.ToString());
                ret = false;
            }
            return ret;
        }
        public static void XCopyDirectory(string originalDirectory, string newDirectory)
        {
            // Recursive copy: creates the target, copies each file in this directory, then
            // recurses into each subdirectory. A failure on one file is logged and the loop moves
            // on; a failure listing this directory ends this branch only, and the parent keeps
            // going.
            try
            {
                // 如果目的路徑不存在則建立目的路徑
                if (!Directory.Exists(newDirectory))
                    Directory.CreateDirectory(newDirectory);

                
                // 建立來源目錄之物件
                DirectoryInfo orgDirectory = new DirectoryInfo(originalDirectory);

                // 複製目錄下所有檔案至新的路徑
                foreach (FileInfo file in orgDirectory.GetFiles())
                {
                    try
                    {
                        // Matching is by name only, so a listed name is skipped in every
                        // subdirectory. For example, "a.ini" is skipped both at the root and in
                        // sub\a.ini.
                        if(skipList != null && skipList.Count !=0)
                        {
                            if (skipList.Contains(file.Name))
                            {
                                Program.logIt(string.Format("skip to copy {0},because it is in skiplist", file.FullName));
                                continue;
                            }
                        }
                        string src_filePath = file.FullName;
                        // Paths are joined with a backslash, so the copy follows Windows path
                        // layout; for example, C:\src\x.txt copied to D:\dst becomes D:\dst\x.txt.
                        string dest_filePath = newDirectory + @"\" + file.Name;
                        // if extension is .exe or .dll, we need get version info
                        string version = string.Empty;
                        // The comparison ignores case, so ".DLL" and ".Exe" match too. The version
                        // is read from the source only for the log line, and when it is null or
                        // empty the plain message is logged instead.
                        if (string.Compare(file.Extension, ".exe", true)==0||
                           string.Compare(file.Extension, ".dll", true)==0)
                        {
                            FileVersionInfo version_info = FileVersionInfo.GetVersionInfo(file.FullName);
                            version = version_info.FileVersion;
                        }

                        File.Copy(src_filePath, dest_filePath, true);

                        if (!string.IsNullOrEmpty(version))
                        {
                            Program.logIt(string.Format("copy {0} To {1} Version={2}", src_filePath, dest_filePath, version));
                        }
                        else
                        {
                            
                            Program.logIt(string.Format("copy {0} To {1}", src_filePath, dest_filePath));
                        }
                        
                        // Reached only when File.Copy did not throw, so skipped and failed files
                        // are never counted.
                        copyCount++;
                    }
                    catch (Exception e)
                    {
                        Program.logIt("Exception happen File.copy " + e.ToString());
                        bCopy = false;

                    }
                }
                


                // 複製所有子目錄下之檔案
                foreach (DirectoryInfo subDir in orgDirectory.GetDirectories())
                {
                    
                    string src_path = subDir.FullName;
                    string dest_path = newDirectory + @"\" + subDir.Name;
                    // Recursion depth follows the tree depth, and the nested call reports problems
                    // only through bCopy, not through a return value.
                    XCopyDirectory(src_path, dest_path);

                }
            }
            catch(Exception e)
            {
                Program.logIt("Exception happen XCopyDirectory " + e.ToString());
                bCopy = false;
            }
        }

        // get file path from white list
        private static void getSkipList()
        {
            // Reads the whitelist key from section config of skiplist.ini beside the executable;
            // if the file is missing, the list stays as it was and the copy skips nothing new.
            try
            {
                string iniFile = Path.Combine(Program.exePath, "skiplist.ini");
                IniFile ini = new IniFile(iniFile);
                if (File.Exists(iniFile))
                {                  
                    string whiteList = ini.GetString("config", "whitelist", "");
                    // Entries are separated by ':' and are not trimmed. For example, "a.txt:b.dll"
                    // gives two names, while "a.txt: b.dll" gives " b.dll", which matches no file.
                    string[] items = whiteList.Split(':');
                    foreach (string item in items)
                    {
                        skipList.Add(item);
                    }
                }else
                {
                    Program.logIt(string.Format("getSkipList {0} is not exist ", iniFile));
                }
            }
            catch(Exception e)
            {
                Program.logIt("getSkipList exception " + e.ToString());
            }

        }
        public static bool XCopyProject(string originalDirectory, string newDirectory)
        {
            Program.logIt("XCopyProject ++");
            // The skip list has to be loaded before the walk starts, and bCopy reset, so that a
            // failure from an earlier run does not carry over into this result.
            getSkipList();
            bCopy = true;
            XCopyDirectory(originalDirectory, newDirectory);
            Program.logIt(string.Format("XCopyProject total {0} files", copyCount));
            Program.logIt(string.Format("XCopyProject -- ret = {0}", bCopy));
            // Cleared after logging so the next run counts from zero; the return value is true
            // only if no step failed.
            copyCount = 0;
            return bCopy;
        }


        // Get the directory and file's count
        public static void CountFiles(string originalDir)
        {
            // Counts and logs every file under the directory through DirFiles, then resets
            // fileCount even when an exception occurred. unzip is the caller, which explains the
            // wording of the log line.
            Program.logIt("CountFiles ++ ");
            try
            {              
               DirFiles(originalDir);
               Program.logIt(string.Format("After unzip there is total {0} files\n", fileCount));
            }
            catch(Exception e)
            {
                Program.logIt("CountFiles exception " + e.ToString());
            }
            fileCount = 0;
            Program.logIt("CountFiles --");
        }
        public static void DirFiles(string originalDirectory)
        {
            // Per-file failures are logged and that file is not counted; a directory that cannot
            // be listed stops that branch only, so the total can be lower than the real file
            // count.
            try
            {
                // 建立來源目錄之物件
                DirectoryInfo orgDirectory = new DirectoryInfo(originalDirectory);

                foreach (FileInfo file in orgDirectory.GetFiles())
                {
                    try
                    {
                        // Same case-insensitive extension test as the copy, used here only to add
                        // the version to the log line.
                        if (string.Compare(file.Extension, ".exe", true) == 0 ||
                            string.Compare(file.Extension, ".dll", true) == 0)
                        {
                            FileVersionInfo version_info = FileVersionInfo.GetVersionInfo(file.FullName);
                            string version = version_info.FileVersion;
                            Program.logIt(string.Format("This file is: {0} version:{1}", file.FullName, version));
                        }
                        else
                        {
                            string src_filePath = file.FullName;
                            Program.logIt(string.Format("This file is: {0}", src_filePath));
                        }

                        fileCount++;
                    }
                    catch (Exception e)
                    {
                        Program.logIt("DirFiles foreach read file info exception" + e.ToString());

                    }
                }



                foreach (DirectoryInfo subDir in orgDirectory.GetDirectories())
                {

                    string src_path = subDir.FullName;
                    DirFiles(src_path);

                }
            }
            catch (Exception e)
            {
                Program.logIt("DirFiles exception " + e.ToString());
            }
        }



        public static void scanFiles(string originalDir)
        {
            Program.logIt("scanFiles ++ ");
            try
            {             
                // Must be assigned before listFiles runs, because every path that listFiles
                // records is rewritten relative to this root.
                rootDir = originalDir;

                
                listFiles(originalDir);

                // Adds an entry for ClientStatus.json in the APSTHOME directory. If that file is
                // missing, reading Length throws, the catch below skips the entry and the count
                // log, and scanfile is still reset.
                string statusFile = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"),@"ClientStatus.json");
                FileInfo fi = new FileInfo(statusFile);
                JObject jsonStatus = new JObject();
                jsonStatus.Add(new JProperty("file", fi.FullName));
                jsonStatus.Add(new JProperty("size", fi.Length));
                jsonStatus.Add(new JProperty("version", ""));
                // The status file gets an empty version and an empty md5, matching the shape of
                // the entries listFiles produces.
                jsonStatus.Add(new JProperty("md5", ""));

                ((JArray)fileObject["golden"]).Add(jsonStatus);


                Program.logIt(string.Format("After unzip there is total {0} files\n", scanfile));
            }
            catch (Exception e)
            {
                Program.logIt("scanFiles exception " + e.ToString());
            }
            scanfile = 0;
            Program.logIt("scanFiles --");
        }


        public static void listFiles(string originalDirectory)
        {
            // Each readable file adds an object with file, size, version and md5 to
            // fileObject["golden"], then each subdirectory is scanned recursively. A file that
            // fails is logged and neither added nor counted.
            try
            {
                // 建立來源目錄之物件
                DirectoryInfo orgDirectory = new DirectoryInfo(originalDirectory);

                foreach (FileInfo file in orgDirectory.GetFiles())
                {
                    try
                    {
                        JObject jsonObject = new JObject();
                        long file_size = file.Length;
                        // This test looks for "fdbackup" anywhere in the directory path and is
                        // case-sensitive. Files under rootDir\fdbackup lose that whole prefix, so
                        // C:\pkg\fdbackup\bin\a.dll and C:\pkg\bin\a.dll both map to APSTHOME
                        // followed by bin\a.dll.
                        if (originalDirectory.Contains("fdbackup"))
                            jsonObject.Add(new JProperty("file", file.FullName.Replace(Path.Combine(rootDir, "fdbackup") + Path.DirectorySeparatorChar, Environment.GetEnvironmentVariable("APSTHOME"))));
                        else
                            jsonObject.Add(new JProperty("file", file.FullName.Replace(rootDir + Path.DirectorySeparatorChar, Environment.GetEnvironmentVariable("APSTHOME"))));

                        jsonObject.Add(new JProperty("size", file_size));

                        if (string.Compare(file.Extension, ".exe", true) == 0 ||
                            string.Compare(file.Extension, ".dll", true) == 0)
                        {
                            FileVersionInfo version_info = FileVersionInfo.GetVersionInfo(file.FullName);
                            string version = version_info.FileVersion;
                            Program.logIt(string.Format("listFiles This file is: {0} version:{1} size:{2}", file.FullName, version, file_size ));
                            // For executables and DLLs, version holds FileVersion from the file's
                            // version resource.
                            jsonObject.Add(new JProperty("version", version));
                        }
                        else
                        {
                            jsonObject.Add(new JProperty("version", ""));
                            string src_filePath = file.FullName;
                            Program.logIt(string.Format("listFiles This file is: {0} size:{1}", src_filePath, file_size));
                        }

                        // md5 is always written as an empty string; no hash is computed here.
                        jsonObject.Add(new JProperty("md5", ""));

                        ((JArray)fileObject["golden"]).Add(jsonObject);

                        scanfile++;
                    }
                    catch (Exception e)
                    {
                        Program.logIt("listFiles foreach read file info exception" + e.ToString());

                    }
                }



                foreach (DirectoryInfo subDir in orgDirectory.GetDirectories())
                {

                    string src_path = subDir.FullName;
                    listFiles(src_path);

                }
            }
            catch (Exception e)
            {
                Program.logIt("listFiles exception " + e.ToString());
            }
        }


        public static bool deleteDirectory(string directoryPath)
        {
            // Returns true when the directory did not exist. The second Delete runs only if the
            // first one returned without throwing but the directory is still present; if the first
            // call throws, the catch skips the retry.
            bool ret = true;
            try
            { 
                // remove the directoryPath
                
                if(Directory.Exists(directoryPath)) 
                {
                    Directory.Delete(directoryPath, true);
                }
                //if 1 time delete fail,we will retry again
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }

            }
            catch(Exception e)
            {
                ret = false;
                Program.logIt("exception happen when delete Directory " + e);
            }

            return ret;
        }
        public static bool deleteFile(string filePath)
        {
            // Same pattern as deleteDirectory: a missing file counts as success, and the retry
            // applies only when the first Delete returned but the file still exists.
            bool ret = true;
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                //if 1 time delete fail,we will retry again
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                ret = false;
                Program.logIt("exception happen when delete file " + e);
            }

            return ret;
           
        }
        public static bool copyFile(string sourceFile, string targetFile)
        {
            // A missing source returns true without copying anything; an existing target is
            // overwritten.
            bool ret = true;
            try
            {
                if (File.Exists(sourceFile))
                {
                    File.Copy(sourceFile, targetFile, true);
                }

            }
            catch (Exception e)
            {
                ret = false;
                Program.logIt("exception happen when copy file " + e);
            }

            return ret;
        }

        public static bool renameFile(string sourceFile, string targetFile)
        {
            // The target is deleted first because File.Move(string, string) throws when the
            // destination exists. If the move then fails, the old target is already gone.
            bool ret = true;
            try
            {
                if(File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
                File.Move(sourceFile, targetFile);
            }
            catch(Exception e)
            {
                ret = false;
                Program.logIt("exception happen when renameFile " + e);
            }
            return ret;

        }
        public static string readDeployHistory()
        {
            // Returns the whole text of deployPluginHistory.txt beside the executable, or an empty
            // string when the file is missing or unreadable, so callers cannot tell an empty file
            // from a failure.
            string content = string.Empty;
            try
            {
                string deployHistoryFile = Path.Combine(Program.exePath, "deployPluginHistory.txt");

                if (File.Exists(deployHistoryFile))
                {
                    StreamReader streamReader = new StreamReader(deployHistoryFile);
                    content = streamReader.ReadToEnd();
                    streamReader.Close();
                }
                else
                {
                    Program.logIt("Can't find deploy history file");
                }
            }
            catch (Exception e)
            {
                content = string.Empty;
                Program.logIt("read history file " + e);
            }
            return content;
        }
        // merge client deploy history and check history
        public static bool mergeHistory(string message)
        {
            // Opens FDAutoUpdaterHistory.txt in APSTHOME in append mode, which creates it if
            // missing. Writes a separator line stamped with the local time, then the message as
            // given.
            bool ret = true;
            try
            {
                string updateHistoryFile = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "FDAutoUpdaterHistory.txt");

                using (StreamWriter sw = new StreamWriter(updateHistoryFile, true))
                {
                    sw.WriteLine(string.Format("===============================Update History {0} ===============================", DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss")));

                    sw.WriteLine(message);

                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                ret = false;
                Program.logIt("merge history fail " + e);
            }

            return ret;
        }


        public static int unzip(string zipfile, string targetDir)
        {

            // Returns 7-Zip's exit code, or -1 when 7z.exe is missing beside the executable or an
            // exception occurs. Extracted files are counted only when the code is 0.
            int exitCode = 0;
            try
            {
                Program.logIt("unzip file ++ " + zipfile );
                
                string sevenZip = Path.Combine(Program.exePath, "7z.exe");

                if (File.Exists(sevenZip))
                {
                    Process unzipProcess = new Process();
                    unzipProcess.StartInfo.FileName = sevenZip;
                    unzipProcess.StartInfo.CreateNoWindow = true;

                    // x extracts with full paths into the -o directory, -aoa overwrites existing
                    // files without asking, and -r recurses. Quotes around both paths keep spaces
                    // intact.
                    unzipProcess.StartInfo.Arguments = string.Format(@"x ""{0}"" -o""{1}"" -aoa -r", zipfile, targetDir);
                    unzipProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    unzipProcess.StartInfo.RedirectStandardOutput = true;
                    unzipProcess.StartInfo.UseShellExecute = false;
                    unzipProcess.Start();
                    // Standard output is read to the end before WaitForExit so the redirected pipe
                    // cannot fill up and stall the child process.
                    while (!unzipProcess.StandardOutput.EndOfStream)
                    {
                        // read process output
                        string line = unzipProcess.StandardOutput.ReadLine();
                        Program.logIt(line);
                    }
                    unzipProcess.WaitForExit();

                    exitCode = unzipProcess.ExitCode;
                    unzipProcess.Dispose();
                }else
                {
                    Program.logIt("missing 7z.exe");
                    exitCode = -1;
                }
                // calculate count
                if(exitCode == 0)
                    CountFiles(targetDir);
            }
            catch (Exception e)
            {
                Program.logIt(string.Format("unzip {0} exception {1}",zipfile,e.ToString()));
                exitCode = -1;
            }
            
            Program.logIt(string.Format("unzip file -- return code={0} \n", exitCode));
            return exitCode;
        }
    }

}
