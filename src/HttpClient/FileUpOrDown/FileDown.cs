/*
 * Downloads a file over HTTP, decrypting the body with TripleDES as it is written to disk, then
 * checks the saved file's MD5 against the fileMd5 response header. downLoadFile builds the options
 * and blocks on Download, and closeFileDown clears a flag that the read loop checks so the
 * transfer can be abandoned. Before each download, a WM_COPYDATA message is sent to a window found
 * by its title. Received byte counts are added to InternetUtile.FileTemp between the start and
 * close calls on the speed timer.
 */
using LorveNix.RemoteCompile.Utiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace HttpClient.FileUpOrDown
{
    public class FileDown
    {
        /// <summary>
        /// Layout passed with WM_COPYDATA. lpData is marshalled as an ANSI string pointer, and
        /// cbData gives its length in bytes.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);



        private const int UPDATE_DOWNLOADFILE = 20506;
        private const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// Milliseconds given to HttpWebRequest.Timeout. readTimeout separately limits each single
        /// read from the response stream.
        /// </summary>
        private int timeOut;
        private int readTimeout = 5000;
        public string ProgramName = "SOC Programming Tool Enhance v1.45 20231207";

        /// <summary>
        /// When false, Download returns false after its next chunk is read. closeFileDown sets it
        /// to false, and nothing in this class sets it back to true.
        /// </summary>
        private bool startOrClose = true;
        public FileDown(int timeOut,  bool startOrClose)
        {
            this.timeOut = timeOut;
            this.startOrClose = startOrClose;
        }

        public void closeFileDown()
        {
            startOrClose = false;
        }

        public bool downLoadFile(string Ip, string httpPort, string downFilePath, string localfilepath, string tcpLocalEndPoint)
        {
            var task = Download(new DownloadOptions
            {
                url = "http://" + Ip + ":" + httpPort,
                headers = new Dictionary<string, string>
                {
                    {"UpOrDown", EnumSignal.HttpSignal.PleaDown.ToString() },
                    {"TcpIpAndPort" , tcpLocalEndPoint }
                },
                downFilePath = downFilePath,
                localFilePath = localfilepath
            });
            // Download contains no await, so it runs synchronously. Wait therefore returns only
            // after the whole transfer and the MD5 check are done.
            task.Wait();
            if (!task.Result)
                return false;
            return true;
        }

        public void SendMsgToProgram(string programname, COPYDATASTRUCT cds)
        {
            try
            {
                // FindWindow matches by window title only. A result of zero means no such window
                // exists, and no message is sent.
                int hWnd = FindWindow(null, programname);
                if (hWnd != 0)
                {
                    SendMessage(hWnd, WM_COPYDATA, 0, ref cds);
                }

            }
            catch (Exception e)
            {
            }
        }

        public async Task<bool> Download(DownloadOptions options)
        {
            // The payload is the single character "0". cbData counts that one byte plus the
            // terminating zero added by the LPStr marshalling, so cbData is 2.
            byte[] dataBytes = System.Text.Encoding.Default.GetBytes("0");
            int datalen = dataBytes.Length;
            COPYDATASTRUCT cds;
            cds.dwData = (IntPtr)(123456);
            cds.lpData = "0";
            cds.cbData = datalen + 1;
            // The notification goes out before any network work, so the target window is told of
            // every attempt, including ones that later fail.
            SendMsgToProgram(ProgramName, cds);

            HttpWebRequest request = null;
            WebResponse response = null;
            try
            {
                // This key and IV must match the pair the data was encrypted with. FileUp encrypts
                // with the same pair.
                byte[] byKey = System.Text.Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
                byte[] byIV = System.Text.Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
                string downFileName = options.localFilePath;
                request = (HttpWebRequest)WebRequest.Create(options.url);
                request.Method = "GET";
                request.KeepAlive = true;
                request.Timeout = timeOut;
                // Each option header is copied onto the request. WebHeaderCollection.Add throws on
                // restricted header names, and that exception ends in the catch, which returns
                // false.
                foreach (var item in options.headers)
                {
                    request.Headers.Add(item.Key, item.Value);
                }
                // GetResponse throws WebException on error statuses and on timeouts, so most
                // failures arrive through the catch rather than through the status check.
                response = request.GetResponse();
                if (((HttpWebResponse)response).StatusCode != HttpStatusCode.OK)
                    return false;

                //尝试从请求头中获取文件名
                string filename = null;
                if (response.Headers.AllKeys.Contains("Content-Disposition"))
                {
                    try
                    {
                        filename = response.Headers["Content-Disposition"];
                    }
                    catch
                    {

                    }
                }
                using (Stream stream = response.GetResponseStream())
                {
                    // ReadTimeout limits each individual read, not the transfer as a whole.
                    stream.ReadTimeout = readTimeout;
                    using (FileStream fs = new FileStream(downFileName, FileMode.Create))
                    {
                        using (TripleDESCryptoServiceProvider dsp = new TripleDESCryptoServiceProvider())
                        {
                            // Decryption happens while reading, so only plaintext reaches the
                            // local file. A wrong key or a truncated body makes Read throw at the
                            // final block, and the catch handles it.
                            using (CryptoStream csp = new CryptoStream(stream, dsp.CreateDecryptor(byKey, byIV), CryptoStreamMode.Read))
                            {
                                InternetUtile.startFileDownSpeedTimer();
                                var starttime = DateTime.Now;

                                //bufferSize
                                byte[] bytes = new byte[81920];
                                int read;

                                //判断用户是否需要关闭下载
                                while ((read = csp.Read(bytes, 0, bytes.Length)) != 0)
                                {
                                    // The cancel flag is checked after a chunk is read but before
                                    // it is written. The file written up to that point is left on
                                    // disk when Download returns here.
                                    if (!startOrClose)
                                    {
                                        return false;
                                    }

                                    InternetUtile.FileTemp += read;
                                    fs.Write(bytes, 0, read);
                                }
                                fs.Close();
                                csp.Close();
                                BaseLib.Log.LOGI("文件下载时间：" + ((DateTime.Now) - starttime).TotalMilliseconds);
                                InternetUtile.closeTimer();
                            }
                        }
                    }


                    // The hash is taken after the using blocks have closed the file, so every byte
                    // has been flushed. If the fileMd5 header is absent, Equals is called on null
                    // and throws; the catch then deletes the file.
                    string downFileMd5 = Md5Utile.GetMD5HashFromFile(downFileName);
                    if (!response.Headers["fileMd5"].Equals(downFileMd5))
                    {
                        if (File.Exists(downFileName))
                            File.Delete(downFileName);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                BaseLib.Log.LOGI("文件下载超时");
                InternetUtile.closeTimer();
                // The partial file is deleted only if a response was received. The local file is
                // created only after GetResponse succeeds.
                if (null != response && File.Exists(options.localFilePath))
                    File.Delete(options.localFilePath);
                return false;
            }
            finally
            {
                if (null != response)
                    response.Close();
                if (null != response)
                    request.Abort();
            }
            return true;
        }
    }

}
