/*
 * Tests the program's command-line jobs end to end: each test prepares folders, pc info, golden
 * JSON files and sometimes a local HTTP update service, then starts the program under Mono with
 * `run` and checks its exit code, its standard output and the golden files it leaves in the store
 * bucket or the Envcheck backup. Tests share the fields set up by the constructor, and
 * `startServer` or `initialGoldenWith` must be called before `run` when a job needs the update web
 * service. `Dispose` kills any server process and removes the work folder. The Envcheck folder is
 * cleared only at the next construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lanveNix.Tests
{
    // Each test runs lanveNix.exe as the README starts it, in a temporary APSTHOME made from out/,
    // against a temporary DC store, with the program's fixed folder /usr/share/Fentelix/Envcheck cleared.
    // Mono's InstallContext lowercases argument values, so the folders handed on are lower-case.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Four levels above the test binaries' folder; the code uses this as the folder that holds
        /// out/ and stubs/.
        /// </summary>
        static string repoDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        static string envcheck = "/usr/share/Fentelix/Envcheck";
        static string pcinfo = "pc1_001122334455";
        string work, apstHome, store, bucket, output;
        Process server;

        public JobTests()
        {
            work = Path.Combine(Path.GetTempPath(), "lanvenixtest" + Guid.NewGuid().ToString("N"));
            // The trailing slash matters, because paths here are built by plain concatenation
            // (apstHome + "b.txt") and golden keys are compared against such strings.
            apstHome = Path.Combine(work, "apst") + "/";
            store = Path.Combine(work, "store");
            bucket = Path.Combine(store, "savedEnvCheckListFiles.files");
            Directory.CreateDirectory(apstHome);
            Directory.CreateDirectory(bucket);
            // The pc info ini and the program's log are not copied, so each test starts with no pc
            // identity and with a log holding only this test's runs.
            foreach (string file in Directory.GetFiles(Path.Combine(repoDir, "out")))
            {
                if (!file.EndsWith("tetherwing.ini") && !file.EndsWith("lanveNix.txt"))
                {
                    File.Copy(file, Path.Combine(apstHome, Path.GetFileName(file)));
                }
            }
            // The Envcheck folder is fixed and machine-wide, so backups and temp folders from an
            // earlier test would leak in without this; it is also why parallel test runs are
            // disabled.
            if (Directory.Exists(envcheck))
            {
                Directory.Delete(envcheck, true);
            }
        }

        public void Dispose()
        {
            if (server != null)
            {
                // Only set when `startServer` ran; the Python stub would otherwise outlive the
                // test.
                server.Kill();
            }
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Returns the exit code and leaves standard output in `output`. The environment reads
        /// `store` at call time, so a test can point the program at another store by changing that
        /// field first.
        /// </summary>
        private int run(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + apstHome + "lanveNix.exe\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["APSTHOME"] = apstHome;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["DMCFILES_STORE"] = store;
            using (Process proc = Process.Start(info))
            {
                // Standard output is drained before `WaitForExit` so a full pipe can't block the
                // child while the parent waits.
                output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        private static void exec(string file, string args, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = dir;
            using (Process proc = Process.Start(info))
            {
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                // A failing tool such as 7z fails the test right here instead of later.
                Assert.Equal(0, proc.ExitCode);
            }
        }

        private void writePcInfo()
        {
            File.WriteAllText(apstHome + "tetherwing.ini", "[pcinfo]\npcname=pc1\nmacaddr=001122334455\n");
        }

        /// <summary>
        /// Takes alternating file names and sizes, so ("x", 1) becomes one entry { file: "x", size:
        /// 1, version: "", md5: "" }. An odd count of arguments throws when reading the missing
        /// size.
        /// </summary>
        private static void writeGolden(string path, params object[] fileAndSize)
        {
            JArray golden = new JArray();
            for (int i = 0; i < fileAndSize.Length; i += 2)
            {
                golden.Add(new JObject(new JProperty("file", fileAndSize[i]), new JProperty("size", fileAndSize[i + 1]), new JProperty("version", ""), new JProperty("md5", "")));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JObject(new JProperty("golden", golden)).ToString());
        }

        // file name => size of each entry of a golden json
        private static System.Collections.Generic.Dictionary<string, long> readGolden(string path)
        {
            // Throws if two entries share a file name.
            return ((JArray)JObject.Parse(File.ReadAllText(path))["golden"]).ToDictionary(j => (string)j["file"], j => (long)j["size"]);
        }

        private static string versionOf(string path)
        {
            // Returns the version of the first entry whose name ends in .dll and throws if there
            // is none.
            return (string)((JArray)JObject.Parse(File.ReadAllText(path))["golden"]).First(j => ((string)j["file"]).EndsWith(".dll"))["version"];
        }

        private string makeSource()
        {
            // Scanning this gives b.txt at 3 bytes ("abc") and sub/a.dll, a copy of
            // Newtonsoft.Json.dll, so it carries a real file version.
            string source = Path.Combine(work, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.Copy(Path.Combine(apstHome, "Newtonsoft.Json.dll"), Path.Combine(source, "sub", "a.dll"));
            File.WriteAllText(Path.Combine(source, "b.txt"), "abc");
            return source;
        }

        private static int freePort()
        {
            // Port 0 makes the OS pick a free port. The port is released again before use, so
            // another process could take it in between.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void writeConfig(string url)
        {
            File.WriteAllText(apstHome + "config.ini", "[config]\nwebserviceserver=" + url + "\ncompanyid=1\nsolutionid=1\nproductid=1\n");
        }

        // runs initialGolden against an update web service that answers ANSWER once
        private int initialGoldenWith(JObject answer)
        {
            string url = String.Format("http://127.0.0.1:{0}/", freePort());
            writeConfig(url);
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Only one request is answered. The answer is serialised when the request arrives,
                // so changes the caller makes to the JObject between calls are served on the next
                // call.
                listener.BeginGetContext(result =>
                {
                    HttpListenerContext context = listener.EndGetContext(result);
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(answer.ToString());
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                return run("initialGolden");
            }
        }

        // serves a framework zip (a .dll and lib/readme.txt), a phonedll zip and a phonetips zip holding resource/
        private string startServer()
        {
            string zips = Path.Combine(work, "zips");
            // In each array, [0] is the section and the folder under zips/, [1] is the zip's base
            // name, and the rest are the entries inside the zip.
            string[][] contents = { new[] { "framework", "fw", "core.dll", "lib/readme.txt" }, new[] { "phonedll", "apple", "phone.dat" }, new[] { "phonetips", "tips", "resource/tip1.png" } };
            foreach (string[] zip in contents)
            {
                string dir = Path.Combine(work, "zipsource", zip[0]);
                Directory.CreateDirectory(Path.Combine(zips, zip[0]));
                foreach (string name in zip.Skip(2))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name)));
                    if (name.EndsWith(".dll"))
                    {
                        File.Copy(Path.Combine(apstHome, "Newtonsoft.Json.dll"), Path.Combine(dir, name));
                    }
                    else
                    {
                        // A non-dll entry holds its own name as text, so lib/readme.txt is 14
                        // bytes long.
                        File.WriteAllText(Path.Combine(dir, name), name);
                    }
                }
                // Zipping "." from inside the source folder keeps the entry paths relative, such
                // as lib/readme.txt.
                exec("7z", "a -tzip \"" + Path.Combine(zips, zip[0], zip[1] + ".zip") + "\" .", dir);
            }
            int port = freePort();
            ProcessStartInfo info = new ProcessStartInfo("python3", String.Format("\"{0}\" {1} \"{2}\"", Path.Combine(repoDir, "stubs", "updateserver.py"), port, zips));
            info.UseShellExecute = false;
            server = Process.Start(info);
            string url = String.Format("http://127.0.0.1:{0}/", port);
            writeConfig(url);
            // Polls up to 100 times at 100 ms, about 10 seconds, until the stub accepts TCP
            // connections. If it never does, the URL is still returned and the test's own
            // assertions fail.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return url;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return url;
        }

        private void assertFrameworkGolden(string path)
        {
            var golden = readGolden(path);
            // Keys are stripped of apstHome and sorted ordinally, so "ClientStatus.json" comes
            // before "core.dll" because 'C' sorts before 'c'.
            Assert.Equal(new[] { "ClientStatus.json", "core.dll", "lib/readme.txt", "phonedll/apple/phone.dat", "tip1.png" }, golden.Keys.Select(f => f.Replace(apstHome, "")).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal(14, golden[apstHome + "lib/readme.txt"]);
            Assert.False(String.IsNullOrEmpty(versionOf(path)));
        }

        [Fact]
        public void LocalGolden_PrintsBackupPathOnlyWhereOneExists()
        {
            writePcInfo();
            // With no backup golden the job exits 255 and prints nothing; once one exists it exits
            // 0 and prints its path.
            Assert.Equal(255, run("localGolden"));
            Assert.Equal("", output.Trim());
            string backup = Path.Combine(envcheck, "Backup", pcinfo + ".json");
            writeGolden(backup, "x", 1);
            Assert.Equal(0, run("localGolden"));
            Assert.Equal("filePath=" + backup, output.Trim());
        }

        [Fact]
        public void CreateGolden_FirstInstall_UploadsScanUnderApstHome()
        {
            // No pc info ini is written first, so the job must create one, with the host name and
            // a 12-digit upper-case hex MAC address, and name the upload after them.
            Assert.Equal(0, run("createGolden sourcePath=" + makeSource()));
            string ini = File.ReadAllText(apstHome + "tetherwing.ini");
            string pcname = Regex.Match(ini, "pcname=(.*)").Groups[1].Value.Trim();
            string macaddr = Regex.Match(ini, "macaddr=(.*)").Groups[1].Value.Trim();
            Assert.Equal(Dns.GetHostName(), pcname);
            Assert.Matches("^[0-9A-F]{12}$", macaddr);
            string uploaded = Path.Combine(bucket, pcname + "_" + macaddr + ".json");
            var golden = readGolden(uploaded);
            Assert.Equal(3, golden[apstHome + "b.txt"]);
            Assert.Equal(new FileInfo(apstHome + "Newtonsoft.Json.dll").Length, golden[apstHome + "sub/a.dll"]);
            Assert.True(golden.ContainsKey(apstHome + "ClientStatus.json"));
            // The three entries are b.txt, sub/a.dll and ClientStatus.json.
            Assert.Equal(3, golden.Count);
            Assert.Equal(FileVersionInfo.GetVersionInfo(apstHome + "Newtonsoft.Json.dll").FileVersion, versionOf(uploaded));
        }

        [Fact]
        public void CreateGolden_MergesBackupThenScanIntoStoreGolden()
        {
            writePcInfo();
            // Trace: the store holds b.txt=1 and kept.txt=2, the backup overrides kept.txt to 5
            // and adds backup.txt=6, then the scan overrides b.txt to 3 and adds sub/a.dll and
            // ClientStatus.json, giving 5 entries.
            writeGolden(Path.Combine(bucket, pcinfo + ".json"), apstHome + "b.txt", 1, "kept.txt", 2);
            string backup = Path.Combine(envcheck, "Backup", pcinfo + ".json");
            writeGolden(backup, "kept.txt", 5, "backup.txt", 6);
            Assert.Equal(0, run("createGolden sourcePath=" + makeSource()));
            var golden = readGolden(Path.Combine(bucket, pcinfo + ".json"));
            Assert.Equal(3, golden[apstHome + "b.txt"]);
            Assert.Equal(5, golden["kept.txt"]);
            Assert.Equal(6, golden["backup.txt"]);
            Assert.True(golden.ContainsKey(apstHome + "sub/a.dll"));
            Assert.Equal(5, golden.Count);
            // The backup is consumed once the merged golden is uploaded.
            Assert.False(File.Exists(backup));
        }

        [Fact]
        public void CreateGolden_StoreUnreachable_SavesGoldenToBackup()
        {
            writePcInfo();
            // The folder does not exist, so the upload fails, the job exits 255, and the scanned
            // golden lands in the Envcheck backup while the real bucket stays empty.
            store = Path.Combine(work, "missing");
            Assert.Equal(255, run("createGolden sourcePath=" + makeSource()));
            Assert.Equal(3, readGolden(Path.Combine(envcheck, "Backup", pcinfo + ".json"))[apstHome + "b.txt"]);
            Assert.Empty(Directory.GetFiles(bucket));
        }

        [Fact]
        public void CreateGolden_NoPcGoldenInStore_UploadsVersionGolden()
        {
            writePcInfo();
            // With no golden for this pc, the version golden's content becomes the pc's golden.
            writeGolden(Path.Combine(bucket, "1.0.0.1.json"), "v.txt", 7);
            Assert.Equal(0, run("createGolden sourcePath=" + makeSource()));
            Assert.Equal(7, readGolden(Path.Combine(bucket, pcinfo + ".json"))["v.txt"]);
        }

        [Fact]
        public void CreateGolden_NoPcOrVersionGoldenInStore_UploadsGoldenOfFramework()
        {
            // With neither a pc nor a version golden in the store, the job builds one from what
            // the update service deploys.
            startServer();
            writePcInfo();
            Assert.Equal(0, run("createGolden sourcePath=" + makeSource()));
            assertFrameworkGolden(Path.Combine(bucket, pcinfo + ".json"));
        }

        [Fact]
        public void MergeGolden_MergesBackupIntoServerJsonAndUploads()
        {
            writePcInfo();
            string backup = Path.Combine(envcheck, "Backup", pcinfo + ".json");
            writeGolden(backup, "a.txt", 9, "new.txt", 3);
            string serverjson = Path.Combine(work, "server.json");
            writeGolden(serverjson, "a.txt", 1, "kept.txt", 2);
            // Without serverjsonPath the job fails, keeps the backup and uploads nothing.
            Assert.Equal(255, run("mergeGolden"));
            Assert.True(File.Exists(backup));
            Assert.Empty(Directory.GetFiles(bucket));
            Assert.Equal(0, run("mergeGolden serverjsonPath=" + serverjson));
            var golden = readGolden(Path.Combine(bucket, pcinfo + ".json"));
            // The backup wins on a.txt (9 over 1), keeps kept.txt from the server JSON and adds
            // new.txt.
            Assert.Equal(9, golden["a.txt"]);
            Assert.Equal(2, golden["kept.txt"]);
            Assert.Equal(3, golden["new.txt"]);
            Assert.False(File.Exists(backup));
        }

        [Fact]
        public void ForceMerge_UploadsVersionGoldenAsThisPcs()
        {
            writePcInfo();
            writeGolden(Path.Combine(bucket, "1.0.0.1.json"), "v.txt", 7);
            Assert.Equal(0, run("forceMerge"));
            string uploaded = Path.Combine(bucket, pcinfo + ".json");
            Assert.Equal(7, readGolden(uploaded)["v.txt"]);
            // a DC that refuses the upload: the PC's golden there is a folder that can't be overwritten
            File.Delete(uploaded);
            // A nested folder makes the upload target a non-empty directory, not a file.
            Directory.CreateDirectory(Path.Combine(uploaded, pcinfo + ".json"));
            Assert.NotEqual(0, run("forceMerge"));
        }

        [Fact]
        public void ForceMerge_NoVersionGolden_StartsInitialGoldenJson()
        {
            startServer();
            writePcInfo();
            // A fixed system folder the job writes into; it is not removed afterwards.
            Directory.CreateDirectory("/usr/share/Fentelix/FDDownloadTools");
            // The job returns 1000, and an exit code is truncated to its low byte, so 1000 & 0xFF
            // is 232.
            Assert.Equal(1000 & 0xFF, run("forceMerge"));
            Assert.True(File.Exists("/usr/share/Fentelix/FDDownloadTools/InitialGoldenJson.exe"));
            string uploaded = Path.Combine(bucket, "1.0.0.1.json");
            // The helper runs in the background, so this waits up to 600 × 100 ms, 60 seconds, for
            // both the version golden and the finish line in the program's log.
            for (int i = 0; i < 600 && !(File.Exists(uploaded) && File.ReadAllText(apstHome + "lanveNix.txt").Contains("initialGolden -- ret")); i++)
            {
                Thread.Sleep(100);
            }
            assertFrameworkGolden(uploaded);
        }

        [Fact]
        public void InitialGolden_DeploysServedZipsAndUploadsVersionGolden()
        {
            startServer();
            // a download left by an earlier run that no longer checks is fetched again
            string stale = Path.Combine(envcheck, "DownloadTemp", "phonedll", "apple.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(stale));
            // "old" can't match what the service announces, so the job has to download this zip
            // again.
            File.WriteAllText(stale, "old");
            Assert.Equal(0, run("initialGolden"));
            assertFrameworkGolden(Path.Combine(bucket, "1.0.0.1.json"));
            // Both temp folders are removed after a successful run.
            Assert.False(Directory.Exists(Path.Combine(envcheck, "DeployTemp")));
            Assert.False(Directory.Exists(Path.Combine(envcheck, "DownloadTemp")));
        }

        [Fact]
        public void InitialGolden_BadChecksumOrNoServer_UploadsNothing()
        {
            startServer();
            // Changing the served zip after the server started makes the run fail with nothing
            // uploaded.
            File.AppendAllText(Path.Combine(work, "zips", "phonedll", "apple.zip"), "changed after the server started");
            Assert.Equal(255, run("initialGolden"));
            Assert.Empty(Directory.GetFiles(bucket));
            // A config with no webserviceserver key must fail too.
            File.WriteAllText(apstHome + "config.ini", "[config]\ncompanyid=1\nsolutionid=1\nproductid=1\n");
            Assert.Equal(255, run("initialGolden"));
            Assert.Empty(Directory.GetFiles(bucket));
            // an update web service that can't be reached
            writeConfig(String.Format("http://127.0.0.1:{0}/", freePort()));
            Assert.Equal(255, run("initialGolden"));
            Assert.Empty(Directory.GetFiles(bucket));
        }

        [Fact]
        public void InitialGolden_DeploysByFileKeyAndFailsOnAnswerItCantFollow()
        {
            string served = startServer();
            // Fetches the stub's real answer so it can be changed and served again through
            // `initialGoldenWith`.
            JObject answer = JObject.Parse(new WebClient().UploadString(served + "update/", "{\"client\":{}}"));
            // the phonedll zip listed by "file" without readableid
            JObject phone = (JObject)answer["phonedll"]["filelist"][0];
            phone.Remove("readableid");
            phone["file"] = "apple.zip";
            Assert.Equal(0, initialGoldenWith(answer));
            // Listed by "file", the zip deploys under phonedll/ with no apple/ folder.
            Assert.True(readGolden(Path.Combine(bucket, "1.0.0.1.json")).ContainsKey(apstHome + "phonedll/phone.dat"));
            // Removed so the next `Assert.Empty` checks only the next run.
            File.Delete(Path.Combine(bucket, "1.0.0.1.json"));
            // the listed file is not the one downloaded
            phone["file"] = "other.zip";
            Assert.Equal(255, initialGoldenWith(answer));
            Assert.Empty(Directory.GetFiles(bucket));
            // a section that is not an object
            phone["file"] = "apple.zip";
            // A section that is not an object must make the job fail.
            answer["phonetips"] = "x";
            Assert.Equal(255, initialGoldenWith(answer));
            Assert.Empty(Directory.GetFiles(bucket));
        }
    }
}
