/*
 * Downloads files over HTTP or HTTPS into a local path, verifies each download by exact byte size
 * and MD5, and posts a JSON string to an "update/" endpoint, returning the server's reply.
 * downloadFromHTTP writes into a ".tmp" sibling file, resumes from that file's length when one
 * already exists, and renames it over the target only after checkFile passes. The static fields
 * hold the expected size and bytes read for the current download, so every call shares them. The
 * ServicePointManager settings written here are process-wide and persist after each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;//MD5算法需要引入的命名空间


namespace lanveNix
{
    class HttpHandler
    {
        /// <summary>
        /// Set from the caller's expected size at the start of each download; checkFile compares
        /// the finished temp file against it and it decides whether any bytes still need fetching.
        /// </summary>
        static long   mFileSize;    //total size of request file
        static long   mSizeRead;    //size that already read

        static RemoteCertificateValidationCallback mServerCallback;
        static RemoteCertificateValidationCallback mBackupCallback;

        /// <summary>
        /// Posts jsonstring as a UTF-8 body to the "update/" path resolved against url and returns
        /// the whole response body, or null when the body is empty; network and HTTP errors surface
        /// as exceptions from GetRequestStream or GetResponse.
        /// </summary>
        public static string WebRequestStartPostFile(string url, string jsonstring)
        {
            //verify SSL
            if (url.ToLower().StartsWith("https"))
            {
                // Lets the operating system choose the TLS version for https addresses; the
                // setting applies to every later request in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            }


            Uri serverurl = new Uri(new Uri(url), "update/");
            Program.logIt("WebRequestStartPostFile, starting to post the file with url " + serverurl + " jsonstring " + jsonstring);
            // Sends the body at once instead of first waiting for a 100-Continue reply from the
            // server.
            ServicePointManager.Expect100Continue = false;
		        var request = WebRequest.Create(serverurl);
            Program.logIt(@"check in server is: " +  serverurl);
            // Ten seconds, in milliseconds.
            request.Timeout = 10000;
            request.Method = "POST";
            byte[] postData = Encoding.UTF8.GetBytes(jsonstring);
            request.ContentLength = postData.Length;
            Stream stream = request.GetRequestStream();
            stream.Write(postData, 0, postData.Length);
            stream.Close();
            
            Program.logIt(String.Format("In WebRequestStartPostFile, starting send the data: {0}\n", Encoding.Default.GetString(postData)));
            Program.logIt("In WebRequestStartPostFile, starting get response from web.\n");

            string  respBody = string.Empty;
            HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
            // Disposing the reader closes the response stream; the HttpWebResponse itself is not
            // disposed here.
            using (var responseStream = new StreamReader(resp.GetResponseStream()))
            {
                respBody = responseStream.ReadToEnd();
                responseStream.Close();
            }
            
            Program.logIt("In WebRequestStartPostFile, response is : " + Environment.NewLine + respBody);

            // Callers must therefore handle null rather than an empty string.
            if (String.IsNullOrEmpty(respBody))
            {
                Program.logIt("In WebRequestStartPost, Task_ID is null or empty,return Not_TaslID_Found");
                return null;
            }
           
            return respBody;
        }


        /**
         * download from http
         */
        public static int downloadFromHTTP(string Direct_Download_Address, string local_FileName, long size, string checksum)
        {
            // Returns 0 when the file is already valid or was downloaded and renamed, 2 for an
            // empty checksum, 3 when size or MD5 does not match, 4 when the rename fails, the HTTP
            // status code for a WebException that carries a response, and -1 for any other
            // failure.
            Program.logIt(">> downloadFromHTTP begin:" + Direct_Download_Address);
            // Without an expected checksum the download cannot be verified, so nothing is fetched.
            if (checksum.Equals(""))
                    return 2;

            FileStream  lFileStream = null;

            try
            {
                //create download directory
                string dir = Path.GetDirectoryName(local_FileName);
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                //check the file to see if already exist, if yes also need check MD5
                mFileSize = size;

                if (File.Exists(local_FileName))
                {
                    // A file that already matches size and MD5 is kept; one that does not falls
                    // through and is downloaded again.
                    if (checkFile(local_FileName, mFileSize, checksum ))
                    {
                        Program.logIt("<< downloadFromHTTP end : No need to download because already downloaded\n");
                        return 0;
                    }

                    Program.logIt("<< downloadFromHTTP end :Local file is incorrect with authentication, redownload\n");
                }
                    

                Program.logIt(String.Format("Downloading {0} from HTTP, size={1}", Direct_Download_Address, mFileSize));
       
                if (Direct_Download_Address.ToLower().StartsWith("https"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                }
              
                HttpWebRequest request = WebRequest.Create(Direct_Download_Address) as HttpWebRequest;
                request.Timeout = 600000;       //10 minutes timeout
                request.Method = "GET";

                // All bytes go to this temp file so a partial or corrupt download never replaces
                // the target.
                string tmpFile = local_FileName + ".tmp";

                //if file already downloaded part, try continue
                if (File.Exists(tmpFile))
                {
                    mSizeRead = new FileInfo(tmpFile).Length;
                    Program.logIt(String.Format("already downlad {0} size {1}", tmpFile, mSizeRead));
                    // Asks the server only for bytes from the current temp length to the end, for
                    // example "bytes=5000-" when 5000 bytes are already on disk; the stream opened
                    // in Append mode then continues the file.
                    request.AddRange(mSizeRead);

                    lFileStream = new FileStream(tmpFile, FileMode.Append);
                }
                else //create new file
                {
                    mSizeRead = 0;
                    Program.logIt("will create " + tmpFile );
                    lFileStream = new FileStream(tmpFile, FileMode.Create);
                }

                Stream responseStream = null;
                // If the temp file already holds at least the expected number of bytes, no request
                // is sent and the file goes straight to verification; an oversized temp file then
                // fails the size check.
                if(mSizeRead < mFileSize)
                {
                    responseStream = request.GetResponse().GetResponseStream();

                    int BufferSize = 2048;
                    byte[] bs = new byte[BufferSize];

                    int size_read = responseStream.Read(bs, 0, BufferSize);
                    mSizeRead += size_read;
                    while (size_read > 0)
                    {
                        lFileStream.Write(bs, 0, size_read);
                        size_read = responseStream.Read(bs, 0, BufferSize);
                        mSizeRead += size_read;
                    }
                    responseStream.Close();
                }
                lFileStream.Flush();
                lFileStream.Close();

                // Verification runs on the whole temp file, so resumed and fresh downloads are
                // checked the same way; a failed check deletes the temp file so the next call
                // starts from zero.
                if (!checkFile(tmpFile, mFileSize, checksum))
                {
                    Program.logIt("<< downloadFromHTTP end : File checksum failed!\n");
                    File.Delete(tmpFile);
                    return 3;
                }

                //rename tmp file to finial file
                bool bmoveok = true;
                try
                {
                    // File.Delete does not throw when the target is absent, so this also covers a
                    // first download; the existing target is removed because File.Move will not
                    // overwrite.
                    File.Delete(local_FileName);
                    File.Move(tmpFile, local_FileName);
                }
                catch (Exception)
                {
                    bmoveok = false;
                }
                if (!bmoveok)
                {
                    Program.logIt("<< downloadFromHTTP end :rename download temp file fail\n");
                    return 4;
                }

                Program.logIt("<< downloadFromHTTP Complete\n");
            }
            catch (WebException webex)
            {
                // The temp file is deleted on every error, so a partial download survives to be
                // resumed only when the process stops without reaching these handlers.
                if (lFileStream != null)
                    lFileStream.Close();
                try
                {
                    File.Delete(local_FileName + ".tmp");
                }
                catch (Exception)
                {
                }

                Program.logIt(webex.ToString());
                HttpWebResponse errorResponse = webex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    // HTTP error statuses such as 404 or 500 are returned directly, alongside the
                    // small codes above.
                    return (int)errorResponse.StatusCode;
                }
                return -1;
            }
            catch (Exception ex)
            {
                if (lFileStream != null)
                    lFileStream.Close();
                try
                {
                    File.Delete(local_FileName + ".tmp");
                }
                catch (Exception)
                {
                }
                Program.logIt(ex.ToString());
                return -1;
            }
            return 0;
        }

        //判断文件是否正确
        private static bool checkFile(string filename, long fileSize, String checksum)
        {
            // Reads the length first and hashes only when it equals fileSize, so a size mismatch
            // skips the MD5 work.
            long size = new FileInfo(filename).Length;
            if (size == fileSize)
            {
                using (FileStream file = System.IO.File.OpenRead(filename))
                {
                    byte[] data = System.Security.Cryptography.MD5.Create().ComputeHash(file);
                    // BitConverter gives uppercase hex pairs joined by dashes, e.g. bytes
                    // 0x0A,0xFF give "0A-FF" and then "0AFF"; the comparison below is
                    // case-sensitive, so the checksum passed in must be uppercase hex without
                    // separators.
                    String checkSumStr = System.BitConverter.ToString(data).Replace("-", String.Empty);

                    if (checkSumStr.Equals(checksum))
                        return true;

                    Program.logIt("!!checkMD5 fail local=" + checkSumStr + ", server=" + checksum);
                }
            }
            else
            {
                Program.logIt(String.Format("!!calculate size is different.  localsize ={0}, serversize={1}", size, fileSize));
            }
            return false;
        }
    }
}
