/*
 * Command-line tool that keeps a per-PC "golden" JSON list of deployed files in step with a remote
 * store. Main picks one mode from the switches. Each mode reads the PC name and MAC from an ini
 * file to name the JSON, scans a deployment folder into a golden list, merges it with copies
 * fetched through an external transfer executable, and uploads the result. Intermediate copies
 * live in subfolders of rootPath, and a failed upload leaves the file in Backup for later merge
 * runs. The static bFirstInstall flag is set by GetPcNameMacAddressFromfile and read afterwards by
 * createGoldenJson, so that call must come first.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
namespace lanveNix
{
    class Program
    {
        /// <summary>
        /// Directory holding the running assembly.
        /// </summary>
        public static string exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Working root under the common application data folder. The modes keep JsonDownload,
        /// mergeJson, Backup, DeployJson, DeployTemp and DownloadTemp beneath it and put the file
        /// to upload directly in it.
        /// </summary>
        private static string rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fentelix", "Envcheck");
        /// <summary>
        /// Fixed default folder scanned by createGoldenJson; Main replaces it with the sourcePath
        /// argument in createGolden mode.
        /// </summary>
        private static string scanPath = "C:\\ProgramData\\Fentelix\\FDDownloadTools\\DeployTemp\\APST";
        /// <summary>
        /// Set to true by GetPcNameMacAddressFromfile when the ini lacks the PC name or MAC, and
        /// false otherwise, so it is only meaningful after that call.
        /// </summary>
        private static bool bFirstInstall = false;
        /// <summary>
        /// Writes to Trace and appends one CRLF-terminated line to lanveNix.txt in the APSTHOME
        /// folder. When APSTHOME is unset, Path.Combine throws and the catch leaves only the Trace
        /// output. No error ever escapes, so logging can be called from any catch block.
        /// </summary>
        public static void logIt(string s)
        {
            try
            {
                Trace.WriteLine("[lanveNix] " + s);
                string logFile = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "lanveNix.txt");
                if (!File.Exists(logFile))//检测配置文件
                {
                    //创建文件
                    FileStream fileStream = new FileStream(logFile, FileMode.CreateNew);
                    fileStream.Close();
                    fileStream.Dispose();
                }
                else
                {
                    FileInfo fi = new FileInfo(logFile);
                    long fileLength = fi.Length;
                    // 50 * 1024 * 1024 = 52,428,800 bytes. A larger log is deleted outright and
                    // the Append open below starts a fresh file, so old entries are lost rather
                    // than rotated.
                    if (fileLength > 50 * 1024 * 1024)
                    {
                        //文件大于50MB
                        File.Delete(logFile);
                    }
                }

                // FileMode.Append creates the file when it is missing. Encoding.Default is the
                // system ANSI code page on .NET Framework, so how non-ASCII text is stored depends
                // on the machine locale.
                StreamWriter sw = new StreamWriter(new FileStream(logFile, FileMode.Append), Encoding.Default);
                sw.Write(s + "\r\n");
                sw.Close();
                sw.Dispose();
            }
            catch (Exception)
            {

            }
        }
        private static string getVersionAndTime(string message)
        {
            string logstr = string.Empty;
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            DateTime ShowTime = DateTime.Now; 
            logstr = String.Format("{0} on {1} version is: {2}", message, ShowTime.ToString("yyyy/MM/dd  HH:mm:ss"), version);
            return logstr;
        }
        /// <summary>
        /// Runs exactly one mode: the first of createGolden, initialGolden, mergeGolden, forceMerge
        /// and localGolden whose switch InstallContext reports as true, checked in that order.
        /// Other values arrive as name=value arguments such as /sourcePath=... The chosen mode's
        /// code becomes the process exit code; with no recognized switch it stays -1.
        /// </summary>
        static int Main(string[] args)
        {
            logIt(getVersionAndTime("Start!!!!"));
            int ret = -1;
            InstallContext context = new InstallContext(null, args);
            if (context.IsParameterTrue("createGolden"))
            {
                if (context.Parameters.ContainsKey("sourcePath"))
                {
                    scanPath = context.Parameters["sourcePath"];
                }
                // createGoldenJson reads scanPath, so sourcePath has to be applied before the
                // call.
                ret = createGoldenJson();
            }
            else if (context.IsParameterTrue("initialGolden"))
            {
                string filename = string.Empty;
                if (context.Parameters.ContainsKey("filename"))
                {
                    filename = context.Parameters["filename"];
                }
                // An absent filename stays empty, which makes initialGolden name the file after
                // the project version.
                ret = initialGolden(filename);
            }
            else if (context.IsParameterTrue("mergeGolden"))
            {
                string serverjsonPath = string.Empty;
                if (context.Parameters.ContainsKey("serverjsonPath"))
                {
                    serverjsonPath = context.Parameters["serverjsonPath"];
                }
                // mergeGolden needs a serverjsonPath that names an existing file; otherwise no
                // merge is attempted and the exit code stays -1.
                if (!String.IsNullOrEmpty(serverjsonPath))
                {
                    if (File.Exists(serverjsonPath))
                    {
                        ret = mergeGoldenJson(serverjsonPath);
                    }
                }
            }
            else if (context.IsParameterTrue("forceMerge"))
            {
                ret = forceMergeGoldenJson();
            }
            else if (context.IsParameterTrue("localGolden"))
            {
                ret = localBackGoldenJson();
            }
            logIt(getVersionAndTime("End"));
            return ret;
        }

        /// <summary>
        /// Produces this PC's golden JSON, uploads it, and clears the intermediate copies. The
        /// download result picks the path. Code 0 means the server copy exists and is merged with
        /// any Backup file and a fresh scan. Code 1 means there is no server copy, so a
        /// version-level file or a framework download seeds it. Any other code means the server did
        /// not answer, so the scan is only kept locally in Backup. The return is the upload exit
        /// code, or -1 whenever no upload was attempted.
        /// </summary>
        private static int createGoldenJson()
        {
            int retvalue = -1;
            int ret = -1;
            logIt("createGoldenJson++");
            bool bDownload = false;
            // Must precede every bFirstInstall check below, because this call is what sets that
            // flag.
            string pcinfo = GetPcNameMacAddressFromfile();
            int downloadRet = getGoldenFile(pcinfo);
            // All four working copies share the name <pcname>_<mac>.json and differ only by
            // folder, e.g. JsonDownload\PC1_00AABB.json and Backup\PC1_00AABB.json.
            string filename = String.Format("{0}.json", pcinfo);
            string JsonDownloadFolder = Path.Combine(rootPath, "JsonDownload");
            string mergeFolder = Path.Combine(rootPath, "mergeJson");
            string backupFolder = Path.Combine(rootPath, "Backup");
            string deployFolder = Path.Combine(rootPath, "DeployJson");
            if (!Directory.Exists(JsonDownloadFolder))
            {
                Directory.CreateDirectory(JsonDownloadFolder);
            }
            if (!Directory.Exists(mergeFolder))
            {
                Directory.CreateDirectory(mergeFolder);
            }
            if (!Directory.Exists(backupFolder))
            {
                Directory.CreateDirectory(backupFolder);
            }
            if (!Directory.Exists(deployFolder))
            {
                Directory.CreateDirectory(deployFolder);
            }
            string golden_filename = Path.Combine(JsonDownloadFolder, filename); //DC
            string merge_filename = Path.Combine(mergeFolder, filename);  //mergeJson
            string backup_filename = Path.Combine(backupFolder, filename); //backup
            string deploy_filename = Path.Combine(deployFolder, filename);  //deployJson
            string outputPath = Path.Combine(rootPath, filename); //upload
            // Server copy present. On an existing install, a Backup file that was never uploaded
            // is folded into the downloaded copy first so its entries survive. The new scan is
            // then merged on top, and its entries override matching ones.
            if (downloadRet == 0)
            {
                logIt("Download golden json successfully from dc server");
                bDownload = true;
                if (!bFirstInstall)
                {
                    if (File.Exists(backup_filename))
                    {
                        logIt("There is golden json in backup folder, need to merge it first");
                        // Backup is passed as the newer side, so its entries overwrite same-named
                        // ones from the server. Only on a successful merge does the result take
                        // the downloaded file's place.
                        if (GetmergeJson(backup_filename, golden_filename, merge_filename) == 0)
                        {
                            FileHandle.renameFile(merge_filename, golden_filename);
                        }
                    }
                    logIt("generate deployment json");
                    ret = generateDeployJson(scanPath, deploy_filename);
                    if (ret == 0)
                    {
                        logIt("merge deployment json and golden json");
                        // The merge writes straight to outputPath, the file that is uploaded
                        // below.
                        ret = GetmergeJson(deploy_filename, golden_filename, outputPath);
                    }
                }
                else  // for whole new installation
                {
                    // On a first install the server copy is not used and the scan alone becomes
                    // the upload file.
                    logIt("this is totally new installation,but it found that there is old golden file in dc, so it needs to overwrite it");
                    ret = generateDeployJson(scanPath, deploy_filename);
                    if (ret == 0)
                    {
                        FileHandle.renameFile(deploy_filename, outputPath);
                    }
                }
            }
            else if (downloadRet == 1)
            {
                // No server copy yet. bDownload is still true because the server answered, so the
                // result will be uploaded.
                bDownload = true;
                logIt("there is no golden json file in dc server");
                if (!bFirstInstall)
                {
                    string version = string.Empty;
                    string ProjectIni = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "ProjectVer.ini");
                    IniFile iniconfig = new IniFile(ProjectIni);
                    string versionstr = iniconfig.GetString("config", "version", "").Replace(" ", "");
                    // Takes the text after the first colon with spaces removed. For example, "ver
                    // : 2.1" becomes "ver:2.1", IndexOf gives 3 and Substring(4) yields "2.1".
                    // With no colon, IndexOf is -1 and the whole string is kept.
                    version = versionstr.Substring(versionstr.IndexOf(":") + 1);

                    string verjsonFileName = String.Format("{0}.json", version);
                    // deploy_filename is repointed at the version file in JsonDownload, where
                    // getGoldenFile saves it. The cleanup after a successful upload therefore
                    // deletes that path instead of the DeployJson one.
                    deploy_filename = Path.Combine(JsonDownloadFolder, verjsonFileName);
                    ret = getGoldenFile(version);
                    if (ret == 0)
                    {
                        logIt("this is not first installation, we need to initial version golden json file");
                        // The version-level file becomes this PC's upload file, so the server ends
                        // up with a copy named after the PC.
                        FileHandle.renameFile(deploy_filename, outputPath);
                    }
                    else
                    {
                        logIt("this is not first installation, we need to download framework to generate new golden json file");
                        // preGoldenEnv downloads and unpacks a framework into DeployTemp, which is
                        // scanned instead of scanPath. Both temp folders are removed only after a
                        // successful scan.
                        int envRet = preGoldenEnv();
                        if (envRet == 0)
                        {
                            string deployTempPath = Path.Combine(rootPath, "DeployTemp");
                            ret = generateDeployJson(deployTempPath, deploy_filename);
                            if (ret == 0)
                            {
                                FileHandle.renameFile(deploy_filename, outputPath);
                                FileHandle.deleteDirectory(deployTempPath);
                                string tempPath = Path.Combine(rootPath, "DownloadTemp");
                                FileHandle.deleteDirectory(tempPath);
                            }
                        }
                    }
                }
                else  // for whole new installation  
                {
                    logIt("this is totally new installation");
                    ret = generateDeployJson(scanPath, deploy_filename);
                    if (ret == 0)
                    {
                        FileHandle.renameFile(deploy_filename, outputPath);
                    }
                }
            }
            else
            {
                logIt(String.Format("download golden json fail ret={0}", downloadRet));
                bDownload = false;
                // The scan is still produced when the server did not answer, so the later branch
                // can keep it in Backup for a future merge.
                ret = generateDeployJson(scanPath, deploy_filename);
                if(ret==0)
                {
                    FileHandle.renameFile(deploy_filename, outputPath);
                }
            }
            // Upload only happens when the server answered (codes 0 or 1) and the JSON was built.
            // Success clears every intermediate copy, including Backup. Failure renames outputPath
            // into Backup so the next run's downloadRet 0 branch merges it.
            if (bDownload)
            {
                logIt("upload golden json to dc");
                if (ret == 0)
                {
                    retvalue = uploadGoldenFile(outputPath);
                    if (retvalue == 0)
                    {
                        logIt("upload golden json to dc successfully");
                        if (File.Exists(merge_filename))
                        {
                            File.Delete(merge_filename);
                        }
                        if (File.Exists(backup_filename))
                        {
                            File.Delete(backup_filename);
                        }
                        if (File.Exists(deploy_filename))
                        {
                            File.Delete(deploy_filename);
                        } 
                        if (File.Exists(golden_filename))
                        {
                            File.Delete(golden_filename);
                        }
                    }
                    else
                    {
                        logIt("upload golden json to dc fail, save to backup folder");
                        FileHandle.renameFile(outputPath, backup_filename);
                    }
                }
            }
            else
            {
                logIt("download golden json from dc fail,so it can't upload new file,just only backup it in local");
                // The scan is kept only as the Backup file, and any downloaded copy is removed.
                if (File.Exists(outputPath))
                {
                    FileHandle.renameFile(outputPath, backup_filename);
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }
                    if (File.Exists(golden_filename))
                    {
                        File.Delete(golden_filename);
                    }
                }
            }
            logIt(String.Format("createGoldenJson-- ret ={0}", retvalue));
            return retvalue;
        }

        /// <summary>
        /// Builds a golden JSON from a freshly downloaded framework and uploads it as
        /// &lt;filename&gt;.json, or as &lt;version&gt;.json when filename is empty, with the
        /// version read from ProjectVer.ini as in createGoldenJson. Returns 0 on upload success, 1
        /// when the file was built but the upload failed, and -1 when the framework download or the
        /// scan failed.
        /// </summary>
        private static int initialGolden(string filename)
        {
            logIt("initialGolden ++");
            int ret = -1;
            string deployFolder = Path.Combine(rootPath, "DeployJson");
            string version = string.Empty;
            string ProjectIni = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "ProjectVer.ini");
            IniFile iniconfig = new IniFile(ProjectIni);
            string versionstr = iniconfig.GetString("config", "version", "").Replace(" ", "");
            version = versionstr.Substring(versionstr.IndexOf(":") + 1);
            string deploy_filename = String.Format("{0}.json", version);
            if (!String.IsNullOrEmpty(filename))
            {
                deploy_filename = String.Format("{0}.json", filename);
            }
            string outputPath = Path.Combine(rootPath, deploy_filename);
            int envRet = preGoldenEnv();
            if (envRet == 0)
            {
                string deployTempPath = Path.Combine(rootPath, "DeployTemp");
                // Writes directly to outputPath in rootPath. An upload failure therefore leaves
                // the file there for manual upload and keeps DeployTemp and DownloadTemp.
                ret = generateDeployJson(deployTempPath, outputPath);
                if (ret == 0)
                {
                    int retvalue = uploadGoldenFile(outputPath);
                    if (retvalue == 0)
                    {
                        logIt("initialGolden: upload initial json file successfully");
                        ret = 0;
                        FileHandle.deleteDirectory(deployTempPath);
                        string tempPath = Path.Combine(rootPath, "DownloadTemp");
                        FileHandle.deleteDirectory(tempPath);
                    }
                    else
                    {
                        logIt("initialGolden: upload initial json file fail, it needs to upload this file manually");
                        ret = 1;
                    }
                }
            }
            logIt(String.Format("initialGolden -- ret ={0}", ret));
            return ret;

        }
        /// <summary>
        /// Folds this PC's Backup file into a server copy supplied by path and uploads the result.
        /// The Backup file is the newer side; if it is missing, readJSON throws inside GetmergeJson
        /// and the method returns -1 without uploading. The return reflects only the merge: an
        /// upload failure still returns 0 and leaves the merged file in Backup.
        /// </summary>
        private static int mergeGoldenJson(string serverjson)
        {
            int ret = -1;
            logIt(string.Format("mergeGoldenJson++ sourcepath={0}", serverjson));
            string pcinfo = GetPcNameMacAddressFromfile();
            string filename = String.Format("{0}.json", pcinfo);
            string mergeFolder = Path.Combine(rootPath, "mergeJson");
            string backupFolder = Path.Combine(rootPath, "Backup");
            string deployFolder = Path.Combine(rootPath, "DeployJson");
            if (!Directory.Exists(mergeFolder))
            {
                Directory.CreateDirectory(mergeFolder);
            }
            if (!Directory.Exists(deployFolder))
            {
                Directory.CreateDirectory(deployFolder);
            }
            string merge_filename = Path.Combine(mergeFolder, filename);
            string backup_filename = Path.Combine(backupFolder, filename);
            string deploy_filename = Path.Combine(deployFolder, filename);
            string outputPath = Path.Combine(rootPath, filename);
            ret = GetmergeJson(backup_filename, serverjson, outputPath);
            if (ret == 0)
            {
                logIt("mergeGoldenJson: upload merge json to dc ");
                int retvalue = uploadGoldenFile(outputPath);
                if (retvalue == 0)
                {
                    logIt("mergeGoldenJson: upload merge json to dc successfully ");
                    if (File.Exists(backup_filename))
                    {
                        File.Delete(backup_filename);
                    }
                    if (File.Exists(merge_filename))
                    {
                        File.Delete(merge_filename);
                    }
                }
                else
                {
                    logIt("mergeGoldenJson: upload merge json to dc fail ");
                    FileHandle.renameFile(outputPath, backup_filename);
                }
            }
            logIt(string.Format("mergeGoldenJson-- ret={0}", ret));
            return ret;
        }

        /// <summary>
        /// Seeds the server's copy for this PC from the version-level golden file. If that file
        /// downloads, it is renamed to the PC name and uploaded, and the result is 0 or the upload
        /// exit code. If the server reports no version file (1), a helper executable is copied to
        /// the common data folder and launched without waiting with -filename=&lt;version&gt;, and
        /// 1000 is returned. Any other download code is returned as is.
        /// </summary>
        private static int forceMergeGoldenJson()
        {
            int retvalue = -1;
            logIt("forceMergeGoldenJson++");
            string pcinfo = GetPcNameMacAddressFromfile();
            string filename = String.Format("{0}.json", pcinfo);
            logIt(String.Format("this case is that,dc doesn't have {0}", pcinfo));
            string backupFolder = Path.Combine(rootPath, "Backup");
            string deployFolder = Path.Combine(rootPath, "DeployJson");
            string JsonDownloadFolder = Path.Combine(rootPath, "JsonDownload");
            string backup_filename = Path.Combine(backupFolder, filename);
            string upload_filename = Path.Combine(rootPath, filename);
            string deploy_filename = Path.Combine(deployFolder, filename);
            if (!Directory.Exists(deployFolder))
            {
                Directory.CreateDirectory(deployFolder);
            }
            if (!Directory.Exists(JsonDownloadFolder))
            {
                Directory.CreateDirectory(JsonDownloadFolder);
            }
            logIt("forceMergeGoldenJson:it will download initial golden file ");
            string version = string.Empty;
            string ProjectIni = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "ProjectVer.ini");
            IniFile iniconfig = new IniFile(ProjectIni);
            string versionstr = iniconfig.GetString("config", "version", "").Replace(" ", "");
            version = versionstr.Substring(versionstr.IndexOf(":") + 1);
            // The version file lands in JsonDownload as <version>.json, and deploy_filename is
            // reused to point there.
            deploy_filename = Path.Combine(JsonDownloadFolder, String.Format("{0}.json", version));
            retvalue = getGoldenFile(version);
            if (retvalue == 0)
            {
                logIt("this is not first installation, we need to initial version golden json file");
                FileHandle.renameFile(deploy_filename, upload_filename);
                int uploadRet = uploadGoldenFile(upload_filename);
                if (uploadRet == 0)
                {
                    logIt("forceMergeGoldenJson: upload golden json to dc successfully ");
                    if (File.Exists(backup_filename))
                    {
                        File.Delete(backup_filename);
                    }
                    retvalue = 0;
                }
                else
                {
                    logIt("forceMergeGoldenJson: upload golden json to dc fail ");
                    retvalue = uploadRet;
                    // The failed upload is kept in Backup, where later mergeGolden or createGolden
                    // runs read it.
                    FileHandle.renameFile(upload_filename, backup_filename);
                }
            }
            else if (retvalue == 1)
            {
                string exefile = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"),"InitialGoldenJson.exe");
                string newexefile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Fentelix\\FDDownloadTools\\InitialGoldenJson.exe");
                // If the helper is missing, or it is still absent after the copy, retvalue stays
                // 1.
                if(File.Exists(exefile))
                {
                    FileHandle.copyFile(exefile, newexefile);
                    if(File.Exists(newexefile))
                    {
                        string para = String.Format("-filename={0}",version);
                        // wait is false, so runexe returns -1 without an exit code, and 1000 is
                        // set regardless of how the helper ends.
                        runexe(newexefile,para,false);
                        retvalue = 1000;
                    }
                }
                
            }
            logIt(string.Format("forceMergeGoldenJson ret={0}", retvalue));
            return retvalue;

         }

        /// <summary>
        /// Reports whether this PC has a Backup file that was never uploaded. If so it prints
        /// "filePath=&lt;full path&gt;" to standard output and returns 0; otherwise it returns -1.
        /// </summary>
        private static int localBackGoldenJson()
        {
            int ret = -1;
            logIt("localBackGoldenJson++");
            string pcinfo = GetPcNameMacAddressFromfile();
            string filename = String.Format("{0}.json", pcinfo);
            string backupFolder = Path.Combine(rootPath, "Backup");
            string backup_filename = Path.Combine(backupFolder, filename);
            if(File.Exists(backup_filename))
            {
                Console.WriteLine(String.Format("filePath={0}", backup_filename));
                ret = 0;
            }
            else
            {
                logIt("there is no backup file exist");
            }
            logIt(String.Format("localBackGoldenJson ret={0}", ret));
            return ret;
        }
        /// <summary>
        /// Returns "&lt;pcname&gt;_&lt;mac&gt;" from the pcinfo section of the ini in APSTHOME.
        /// When either value is empty, it marks the run as a first install, runs the report tool
        /// with -getmac and rereads the same keys. If they are still empty the result is just "_".
        /// Any exception yields an empty string, which makes getGoldenFile return -1.
        /// </summary>
        private static string GetPcNameMacAddressFromfile()
        {
            string macAddress = string.Empty;
            string PcName = string.Empty;
            string pcinfo = string.Empty;
            logIt("Get PC Local PcName and MacAddress ++");
            try
            {
                string apstHome = Environment.GetEnvironmentVariable("APSTHOME");
                string tetherwing = Path.Combine(apstHome, "tetherwing.ini");
                if (File.Exists(tetherwing))
                {
                    IniFile iniconfig = new IniFile(tetherwing);
                    macAddress = iniconfig.GetString("pcinfo", "macaddr", "");
                    PcName = iniconfig.GetString("pcinfo", "pcname", "");
                }
                if (String.IsNullOrEmpty(macAddress) || String.IsNullOrEmpty(PcName))  // generate by twreport.exe
                {
                    logIt("mac address and pc is empty read from tetherwing.ini,there is first installation");
                    bFirstInstall = true;
                    getmacfromexe();
                    IniFile iniconfig = new IniFile(tetherwing);
                    macAddress = iniconfig.GetString("pcinfo", "macaddr", "");
                    PcName = iniconfig.GetString("pcinfo", "pcname", "");
                }
                pcinfo = String.Format("{0}_{1}", PcName, macAddress);
            }
            catch (Exception ex)
            {
                logIt(@"Get GetPcNameMacAddressFromfile exception " + ex.ToString());
            }

            logIt(@"Get PC Local PcName and MacAddress is: " + pcinfo);
            return pcinfo;
        }
        /// <summary>
        /// Downloads &lt;name&gt;.json from the remote bucket into JsonDownload through the
        /// transfer executable and maps its exit code: 0 stays 0, 11 becomes 1, anything else
        /// passes through. An empty name skips the call and returns -1, and a missing executable
        /// also gives -1 through runexe.
        /// </summary>
        private static int getGoldenFile(string pcinfo)
        {
            int ret = -1;
            logIt(String.Format("getGoldenFile ++ {0}", pcinfo));
            if (!string.IsNullOrEmpty(pcinfo))
            {
                string filename = String.Format("{0}.json", pcinfo);
                string dcExecutable = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "fdAccessDMCFiles.exe");
                string savedEnvCheckListFolder = Path.Combine(rootPath, "JsonDownload");
                if (!Directory.Exists(savedEnvCheckListFolder))
                {
                    Directory.CreateDirectory(savedEnvCheckListFolder);
                }
                string para = String.Format(@"-command=download -file={0} -path={1} -dmcfilesbucket={2}", filename, savedEnvCheckListFolder, @"savedEnvCheckListFiles.files");
                int exitCode = runexe(dcExecutable, para);
                if (exitCode == 0)
                {
                    ret = 0;
                }
                else if (exitCode == 11)
                {
                    ret = 1;  // this value mean that there is no golden file in dc
                }
                else
                {
                    ret = exitCode;
                }
            }
            logIt(String.Format("getGoldenFile -- {0} ret={1}", pcinfo, ret));
            return ret;
        }
        private static int uploadGoldenFile(string filePath)
        {
            int ret = -1;
            string dcExecutable = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "fdAccessDMCFiles.exe");
            // Splits the path into file name and folder for the tool's -file and -path options and
            // always asks it to overwrite. The tool's exit code is returned unchanged, or -1 when
            // it could not be run.
            string para = String.Format(@"-command=upload -overwrite=true -file={0} -path={1} -dmcfilesbucket={2} ", Path.GetFileName(filePath), Path.GetDirectoryName(filePath), @"savedEnvCheckListFiles.files");
            int exitCode = runexe(dcExecutable, para);
            if (exitCode == 0)
            {
                ret = 0;
            }
            else
            {
                ret = exitCode;
            }
            return ret;

        }
        /// <summary>
        /// Runs the report tool with -getmac and waits for it. GetPcNameMacAddressFromfile ignores
        /// this result and rereads the ini instead.
        /// </summary>
        private static int getmacfromexe()  
        {
            int ret = -1;
            try
            {
                string twReport = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "twReport.exe");
                ret = runexe(twReport, "-getmac");
            }
            catch (Exception)
            {

            }
            return ret;
        }
        /// <summary>
        /// Starts an executable hidden, with no window. With wait true it blocks until exit and
        /// returns the exit code. With wait false, a missing file or any start failure it returns
        /// -1, so callers that pass wait=false get -1 even after a successful start.
        /// </summary>
        private static int runexe(string exePath, string para, bool wait = true)
        {
            int retvalue = -1;
            logIt(String.Format("runexe ++ exePath={0} para={1}", exePath, para));
            try
            {
                if (File.Exists(exePath))
                {
                    Process proc = new System.Diagnostics.Process();
                    proc.StartInfo.FileName = exePath;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.Arguments = para;
                    proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    proc.Start();
                    if (wait)
                    {
                        proc.WaitForExit();
                        retvalue = proc.ExitCode;
                    }
                }
            }
            catch (Exception)
            {

            }
            logIt(String.Format("runexe -- ret={0}", retvalue));
            return retvalue;
        }
        /// <summary>
        /// Reads the web service URL and the company, solution and product ids from config.ini in
        /// APSTHOME. All four must be non-empty; only then is the framework downloaded and unpacked
        /// into DeployTemp. Returns 0 on success and -1 otherwise.
        /// </summary>
        private static int preGoldenEnv()
        {
            int result = -1;
            string path = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "config.ini");
            IniFile iniconfig = new IniFile(path);
            string url = iniconfig.GetString("config", "webserviceserver", "");
            string companyid = iniconfig.GetString("config", "companyid", "");
            string solutionid = iniconfig.GetString("config", "solutionid", "");
            string productid = iniconfig.GetString("config", "productid", "");
            if (!String.IsNullOrEmpty(url) && !String.IsNullOrEmpty(companyid) && !String.IsNullOrEmpty(solutionid) && !String.IsNullOrEmpty(productid))
            {
                if (download(url, companyid, solutionid, productid))
                {
                    result = 0;
                }
            }

            return result;

        }

        /// <summary>
        /// Posts the request built by Create_Client_Json to the URL, then saves and downloads every
        /// file listed in the response and unpacks them. A post exception is logged and treated
        /// like an empty response, returning false. deploy runs only when every download succeeded.
        /// </summary>
        private static bool download(string url, string companyid, string solutionid, string productid)
        {
            bool ret = false;

            string json_obj = Create_Client_Json(companyid, solutionid, productid);

            string post_response = null;
            try
            {
                post_response = HttpHandler.WebRequestStartPostFile(url, json_obj);
            }
            catch (Exception ex)
            {
                logIt("download: post to the update web service fail " + ex.ToString());
            }

            // Download
            if (!String.IsNullOrEmpty(post_response))
            {
                ret = startdownload(post_response);
                if (ret)
                {
                    ret = deploy();
                }
            }

            return ret;
        }
        /// <summary>
        /// Unpacks the downloaded files into DeployTemp, driven by serverSyncStatus.json.
        /// startdownload writes that file, so deploy must run after it.
        /// </summary>
        private static bool deploy()
        {
            bool ret = false;
            string deployTempDir = Path.Combine(rootPath, "DeployTemp");
            string tempPath = Path.Combine(rootPath, "DownloadTemp");
            string jsonFilePath = Path.Combine(rootPath, "DownloadTemp", "serverSyncStatus.json");
            if (!Directory.Exists(deployTempDir))
            {
                Directory.CreateDirectory(deployTempDir);
            }
            ret = deployHandle.unzipFiles(jsonFilePath, tempPath, deployTempDir); 
            return ret;
        }
        /// <summary>
        /// Reads the file as UTF-8 and parses it; the top-level value must be a JSON object or the
        /// cast throws.
        /// </summary>
        public static JObject readJSON(string path)
        {
            string jsonText = File.ReadAllText(path, System.Text.Encoding.UTF8);
            JObject jo = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonText);
            return jo;
        }

        /// <summary>
        /// Scans deployFolder through FileHandle and writes the resulting object, indented, to
        /// savePath, replacing any existing content. Returns 0 only when the result has a non-empty
        /// golden array. Otherwise savePath is left untouched and -1 is returned, including when
        /// the scan throws.
        /// </summary>
        private static int generateDeployJson(string deployFolder, string savePath)
        {
            int ret = -1;
            try
            {
                logIt(string.Format("generateDeployJson++ source ={0}", deployFolder));
                FileHandle.scanFiles(deployFolder);
                // scanFiles leaves its result in the static FileHandle.fileObject, so it must run
                // before this read.
                JObject jo = FileHandle.fileObject;
                if (jo != null)
                {
                    if (jo["golden"] != null && ((JArray)jo["golden"]).Count > 0)
                    {
                        string json = Newtonsoft.Json.JsonConvert.SerializeObject(jo, Newtonsoft.Json.Formatting.Indented);
                        StreamWriter sw = new StreamWriter(savePath);
                        logIt(String.Format("generateDeployJson: {0}", json));
                        sw.WriteLine(json);
                        sw.Flush();
                        sw.Close();
                        ret = 0;
                    }
                }
                logIt(String.Format("generateDeployJson -- ret={0}", ret));
            }
            catch (Exception ex)
            {
                logIt("generateDeployJson exception" + ex.ToString());
            }
            return ret;
        }
        /// <summary>
        /// Merges two golden lists into savePath. Entries from newjson replace same-file entries
        /// from oldjson field by field, and entries only in newjson are appended. Example: old [A
        /// v1, B] and new [A v2, C] give [A v2, B, C]. Old order is kept, and only the golden array
        /// is written, so other top-level properties of oldjson are dropped. Any read, cast or
        /// write failure returns -1.
        /// </summary>
        private static int GetmergeJson(string newjson, string oldjson, string savePath)
        {
            int ret = -1;
            logIt("GetmergeJson ++");
            try
            {

                JObject newObject = readJSON(newjson);
                JObject oldObject = readJSON(oldjson);
                JArray newGolden = (JArray)newObject["golden"];
                JArray oldGolden = (JArray)oldObject["golden"];
                JArray newAdd = new JArray();
                foreach (JObject newFile in newGolden)
                {
                    bool bExist = false;
                    foreach (JObject oldFile in oldGolden)
                    {
                        // Entries match on equal file values. Only file, size, version and md5 are
                        // copied, so any other fields on the old entry remain.
                        if (oldFile["file"].Equals(newFile["file"]))
                        {
                            oldFile["file"] = newFile["file"];
                            oldFile["size"] = newFile["size"];
                            oldFile["version"] = newFile["version"];
                            oldFile["md5"] = newFile["md5"];
                            bExist = true;
                            break;
                        }
                    }
                    // New-only entries are collected and appended after the loop, so later new
                    // entries are compared only against the original old list.
                    if (!bExist)
                    {
                        newAdd.Add(newFile);
                    }
                }
                foreach (JObject newFile in newAdd)
                {
                    oldGolden.Add(newFile);
                }
                //完整的JSON字符串
                JObject AllData = new JObject(
                    new JProperty("golden", oldGolden));
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(AllData, Newtonsoft.Json.Formatting.Indented);
                logIt(String.Format("GetmergeJson : {0}", json));
                StreamWriter sw = new StreamWriter(savePath);
                sw.WriteLine(json);
                sw.Flush();
                sw.Close();
                ret = 0;

            }
            catch (Exception ex)
            {
                logIt("GetmergeJson: exception " + ex.ToString());
            }
            logIt(String.Format("GetmergeJson -- ret={0}", ret));
            return ret;
        }
        /// <summary>
        /// Builds the request body: a client block with the three ids, a sync.status block with an
        /// empty version and empty lists for framework, phonedll, driver and phonetips, and
        /// protocol "2.0". Returns an empty string if construction throws.
        /// </summary>
        private static string Create_Client_Json(string company_Id, string solution_Id, string product_Id)
        {
            string ret = string.Empty;
            try
            {
                JObject clientJson = new JObject(
                    new JProperty("client",
                                     new JObject(
                                         new JProperty("company", company_Id), new JProperty("solutionid", solution_Id), new JProperty("productid", product_Id))),
                    new JProperty("sync",
                        new JObject(
                            new JProperty("status", new JObject(
                                new JProperty("framework", new JObject(new JProperty("version", ""), new JProperty("filelist", new object[] { }))),
                                new JProperty("phonedll", new JObject(new JProperty("filelist", new object[] { }), new JProperty("deletelist", new object[] { }))),
                                new JProperty("driver", new JObject(new JProperty("filelist", new object[] { }), new JProperty("deletelist", new object[] { }))),
                            new JProperty("phonetips", new JObject(new JProperty("filelist", new object[] { }), new JProperty("deletelist", new object[] { })))
                            )))),
                    new JProperty("protocol", "2.0")
                    );
                ret = clientJson.ToString();
            }
            catch (Exception)
            {
            }

            return ret;
        }

        /// <summary>
        /// True when path resolves inside baseFolder after normalization, ignoring case. The
        /// trailing separator added to the base blocks prefix matches. With base C:\t\DownloadTemp,
        /// C:\t\DownloadTempX\a fails, and C:\t\DownloadTemp\..\x resolves to C:\t\x and fails too.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private static bool startdownload(string responseStr)
        {
            bool ret = true;
            try
            {
                logIt("startdownload ++");
                string downloadFolder = Path.Combine(rootPath, "DownloadTemp");
                try
                {
                    if (!Directory.Exists(downloadFolder))
                    {
                        Directory.CreateDirectory(downloadFolder);
                    }
                }
                catch (Exception)
                {
                }
                using (StreamWriter sw = new StreamWriter(Path.Combine(downloadFolder, "serverSyncStatus.json")))
                {
                    sw.WriteLine(responseStr);
                    logIt("save new serverSyncStatus.json");
                }

                // The response is written before parsing, so even a response that fails to parse
                // is kept on disk.
                JObject fileObject = JObject.Parse(responseStr);
                // SelectToken("") yields the root object itself, so the loop visits each top-level
                // property as a section.
                foreach (JToken item in fileObject.SelectToken(""))
                {
                    JProperty type_item = item as JProperty;
                    // First layer check 
                    logIt("download_all, Starting download the section with " + type_item.Name);
                    if (type_item.Value[@"filelist"] != null)
                    {
                        JArray fileList = (JArray)type_item.Value[@"filelist"];
                        if (fileList != null && fileList.Count > 0)
                        {

                            foreach (JToken fileToken in fileList)
                            {
                                FileList fileEntry = Newtonsoft.Json.JsonConvert.DeserializeObject<FileList>(fileToken.ToString());
                                // Starting Download the item.
                                string path = Path.Combine(downloadFolder, type_item.Name);
                                // A section name that resolves outside DownloadTemp abandons the
                                // rest of that section's list through break, while other sections
                                // are still processed.
                                if (!isInsideFolder(downloadFolder, path))
                                {
                                    ret = false;
                                    logIt("download_all, invalid section name: " + type_item.Name);
                                    break;
                                }
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }
                                string fileName = Path.Combine(path, Path.GetFileName(fileEntry.url));
                                // An unsafe file name skips only that entry.
                                if (!isInsideFolder(path, fileName))
                                {
                                    ret = false;
                                    logIt("download_all, invalid file name in url: " + fileEntry.url);
                                    continue;
                                }
                                logIt("download_all, Starting download the file within : , readableid : " + fileEntry.readableid + @", checksum " + fileEntry.checksum + @", url " + fileEntry.url + @", size " + fileEntry.size);
                                // The entry's size and checksum are passed along. A nonzero result
                                // marks the whole run failed, but the loop continues.
                                int downloadret = HttpHandler.downloadFromHTTP(fileEntry.url, fileName, fileEntry.size, fileEntry.checksum);
                                if (downloadret != 0)
                                {
                                    ret = false;
                                    logIt("download fail: " + fileEntry.url);
                                }
                            }
                        }
                    }
                }               

            }
            catch (Exception)
            {
                ret = false;
            }

            logIt("startdownload --");

            return ret;
        }

        /// <summary>
        /// Shape of one filelist entry. Json.NET fills it by property name, so the JSON keys are
        /// readableid, url, checksum and size, with checksum stored in the _md5 field.
        /// </summary>
        public struct FileList
        {
            private string _readableid;
            private string _url;
            private string _md5;
            private long _size;

            public string readableid
            {
                get { return _readableid; }
                set { _readableid = value; }
            }

            public string url
            {
                get { return _url; }
                set { _url = value; }
            }

            public string checksum
            {
                get { return _md5; }
                set { _md5 = value; }
            }

            public long size
            {
                get { return _size; }
                set { _size = value; }
            }

        }
    }
}
