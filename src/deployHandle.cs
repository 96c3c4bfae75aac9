/*
 * Extracts the downloaded packages listed in a sync-status JSON file into a deploy temp directory.
 * The JSON root is an object whose properties are features, each with a "filelist" array, and
 * every entry is looked up under downloadDir/feature/name and must have exactly the listed byte
 * size before it is unzipped. Ordinary entries extract into deployTempDir/feature/readableid;
 * "phonetips" entries then have their resource files copied up to deployTempDir and their feature
 * folder removed, and "framework" entries identified only by url extract straight into
 * deployTempDir. A failing entry marks the result false but later entries are still processed,
 * unless an exception ends the whole loop.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace lanveNix
{
    public class deployHandle
    {
        public static bool unzipFiles(string syncStatusJson, string downloadDir, string deployTempDir)
        {
            // Tracks the last unzip or copy status but is never returned; only the boolean reaches
            // the caller.
            int ret = -1;
            Program.logIt("unzipFiles ++");
            bool isDeployFilesSuccess = true;
            // Both the status file and the download folder must exist, otherwise nothing is
            // extracted and false is returned.
            if (File.Exists(syncStatusJson) && Directory.Exists(downloadDir))
            {
                try
                {
                    string content = File.ReadAllText(syncStatusJson);
                    // The root must be a JSON object; any other root makes this cast throw, which
                    // the catch below turns into false.
                    JObject syncStatus = (JObject)JsonConvert.DeserializeObject(content);

                    foreach (JProperty feature in syncStatus.Children())
                    {
                        String featureName = feature.Name;
                        // The "settings" property is not a downloadable feature and is skipped.
                        if (featureName.Equals("settings")) //skip download setting
                            continue;

                        JObject featureObj = feature.Value as JObject;
                        if (featureObj != null)
                        {
                            // A feature object without a "filelist" array makes the foreach throw
                            // and aborts all remaining features through the outer catch.
                            JArray fileList = featureObj["filelist"] as JArray;
                            foreach (JObject file in fileList)
                            {
                                string fileName = string.Empty;
                                if (file["file"] != null)
                                    fileName = (string)file["file"];
                                else if (file["readableid"] != null)
                                {
                                    string url = (string)file["url"];
                                    if (!string.IsNullOrEmpty(url))
                                    {
                                        fileName = Path.GetFileName(url);
                                    }
                                }
                                    
                                
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    // A missing "size" counts as 0, so such an entry only matches
                                    // an empty file on disk.
                                    long size = (file["size"] != null) ? (long)file["size"] : 0;
                                    String file_loc = Path.Combine(downloadDir, featureName, fileName);

                                    if (File.Exists(file_loc))
                                    {
                                        long size_downloaded = new FileInfo(file_loc).Length;
                                        // Only an exact byte-count match is accepted here; no
                                        // checksum is checked at this stage.
                                        if (size == size_downloaded)
                                        {
                                            //create deploy temp directory like deploytemp/components/{readable}/
                                            string readableId = (string)file["readableid"] ?? string.Empty;
                                            // Entries without "readableid" extract into the
                                            // feature folder itself, since an empty segment adds
                                            // nothing to the combined path.
                                            string deployTempComponentDir = Path.Combine(deployTempDir, featureName, readableId);
                                            if (!Directory.Exists(deployTempComponentDir))
                                            {
                                                Directory.CreateDirectory(deployTempComponentDir);

                                            }
                                            // A return of 0 is treated as success throughout this
                                            // method.
                                            ret = FileHandle.unzip(file_loc, deployTempComponentDir);
                                            //when unzip phonetips component, phonetips need be put in deploytemp/components/
                                            if (String.Compare(featureName, "phonetips", true) == 0)
                                            {
                                                // Only after a successful unzip are the files in its
                                                // "resource" subfolder copied to the root of
                                                // deployTempDir; GetFiles does not look into deeper
                                                // folders.
                                                if (ret == 0)
                                                {
                                                    string files_loc = Path.Combine(deployTempComponentDir, "resource");
                                                    string[] files_loc_array = Directory.GetFiles(files_loc);
                                                    foreach (string file_loc_item in files_loc_array)
                                                    {
                                                        // A failed copy stops copying for this entry but the
                                                        // feature folder is still deleted below.
                                                        bool isCopySucceed = FileHandle.copyFile(file_loc_item, Path.Combine(deployTempDir, Path.GetFileName(file_loc_item)));
                                                        if (!isCopySucceed)
                                                        {
                                                            Program.logIt("copyFile phonetips fail " + readableId);
                                                            ret = 2;
                                                            isDeployFilesSuccess = false;
                                                            break; 
                                                        }
                                                    }
                                                    // Removes deployTempDir/phonetips after each
                                                    // phonetips entry, so only the copied resource files
                                                    // remain in the deploy temp directory.
                                                    FileHandle.deleteDirectory(Path.Combine(deployTempDir, featureName));
                                                }
                                                else
                                                {
                                                    isDeployFilesSuccess = false;
                                                    Program.logIt(String.Format("unzip {0} fail {1}", featureName, readableId));

                                                }
                                            }
                                            else//other components, defaultdata
                                            {
                                                if (ret != 0)
                                                {
                                                    isDeployFilesSuccess = false;
                                                    Program.logIt(String.Format("unzip {0} fail {1}", featureName, readableId));

                                                }
                                            }
                                        }
                                        else
                                        {
                                            Program.logIt(String.Format("{0} size is not correct server = {1} local={2}", file_loc, size, size_downloaded));
                                            ret = 2; 
                                            isDeployFilesSuccess = false;

                                        }
                                    }
                                    else
                                    {
                                        // A listed file that was never downloaded marks the
                                        // deployment as failed.
                                        ret = 2; 
                                        isDeployFilesSuccess = false;
                                    }
                                }
                                else
                                {
                                    // Entries with neither "file" nor a usable "readableid" name
                                    // are only handled for the "framework" feature, matched
                                    // case-insensitively; for other features they are silently
                                    // ignored.
                                    if (String.Compare(featureName, "framework", true) == 0)
                                    {
                                        String frameworkUrl = (string)file["url"];
                                        if (!string.IsNullOrEmpty(frameworkUrl))
                                        {
                                            fileName = Path.GetFileName(frameworkUrl);
                                            long size = (file["size"] != null) ? (long)file["size"] : 0;
                                            String file_loc = Path.Combine(downloadDir, featureName, fileName);
                                            // Unlike the branch above there is no existence check,
                                            // so a missing framework archive throws here and ends
                                            // processing of all remaining entries.
                                            long size_downloaded = new FileInfo(file_loc).Length;

                                            if (size == size_downloaded)
                                            {
                                                // The framework archive extracts directly into
                                                // deployTempDir, not into a feature subfolder.
                                                ret = FileHandle.unzip(file_loc, deployTempDir);
                                                if (ret != 0)
                                                {
                                                    isDeployFilesSuccess = false;
                                                    Program.logIt("unzip framework fail ");

                                                }
                                            }
                                            else
                                            {
                                                Program.logIt(String.Format("{0} size is not correct server = {1} local={2}", featureName, size, size_downloaded));
                                                isDeployFilesSuccess = false;

                                            }
                                        }
                                    }
                                }

                            }


                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including a bad JSON shape or a missing file, stops the loop
                    // and reports failure.
                    Program.logIt("unzipFiles exception happen " + ex.ToString());
                    isDeployFilesSuccess = false;
                    ret = 2;
                }
            }
            else
            {
                isDeployFilesSuccess = false;
                Program.logIt(String.Format("{0} or {1} is not exists!!!!", syncStatusJson, downloadDir));
                ret = 2;
            }
            Program.logIt("unzipFiles --");
            // True only when every processed entry was found at the right size and extracted, and,
            // for phonetips, copied without error.
            return isDeployFilesSuccess;
        }
       
    }
}
