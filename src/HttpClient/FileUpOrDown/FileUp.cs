/*
 * Uploads filePath + ".zip" to an HTTP server as a POST whose body is the TripleDES-encrypted
 * file. upLoadFile builds the options and blocks on Upload, and closeFileUp clears a flag that the
 * send loop checks so it can stop early. The MD5 of the unencrypted zip goes in a fileMd5 header,
 * the same header name FileDown checks. Sent byte counts feed InternetUtile.FileTemp while the
 * speed timer runs.
 */
using System;
using System.Collections.Generic;
using BaseLib;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using LorveNix.RemoteCompile.Utiles;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HttpClient.Utiles;
using static HttpClient.EnumSignal;

namespace HttpClient.FileUpOrDown
{
    public class FileUp
    {

        private int timeOut;
        private int writeTimeout = 5000;
        private bool startOrClose = true;    //默认上传
        public FileUp(int timeOut, bool startOrClose)
        {
            this.timeOut = timeOut;
            this.startOrClose = startOrClose;
        }

        public void closeFileUp()
        {
            startOrClose = false;
        }

        public bool upLoadFile(string Ip, string httpPort, string filePath, string tcpLocalEndPoint)
        {
           
            // Upload reads only url, filePath and tcpLocalEndPoint, so paras and the other
            // UploadOptions members have no effect on this path.
            var task = Upload(new UploadOptions
            {
                url = "http://"+Ip+":"+httpPort,
                paras = new Dictionary<string, string>
                {
                },
                filePath = filePath,
                tcpLocalEndPoint = tcpLocalEndPoint
            });
            // Upload contains no await and runs synchronously, so Wait returns once the POST has
            // completed or failed.
            task.Wait();
            if (!task.Result) 
            {
                return false;
            }
                
            return true;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        public async Task<bool> Upload(UploadOptions options)
        {
            HttpWebRequest request = null;
            WebResponse response = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(options.url);
                request.Method = "POST";
                // The header value is the last backslash-separated segment plus ".zip". For
                // example, C:\out\build is sent as FileName build.zip, and the data is read from
                // C:\out\build.zip. A path without backslashes is sent whole.
                string[] p = options.filePath.Split('\\');
                request.Headers.Add("FileName", p[p.Length - 1] + ".zip");
                request.Headers.Add("UpOrDown", HttpSignal.PleaUp.ToString());
                request.Headers.Add("TcpIpAndPort", options.tcpLocalEndPoint);
                request.ContentType = "multipart/form-data";
                request.Timeout = timeOut;

                byte[] byKey = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
                byte[] byIV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");

                // The hash is computed over the unencrypted zip, in the same way FileDown hashes
                // the decrypted file it saved.
                string upFileMd5 = Md5Utile.GetMD5HashFromFile(options.filePath+ ".zip");
                request.Headers.Add("fileMd5", upFileMd5);

                // FileMode.Open throws if the .zip is missing, and the catch turns that into
                // false.
                using (FileStream fs = new FileStream(options.filePath + ".zip", FileMode.Open))
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.WriteTimeout = writeTimeout;
                        // The whole file is encrypted into memory first, so FlushFinalBlock can
                        // add the final padded block before sending. Memory use therefore grows
                        // with the size of the file.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (TripleDESCryptoServiceProvider dsp = new TripleDESCryptoServiceProvider())
                            {
                                using (CryptoStream csp = new CryptoStream(ms, dsp.CreateEncryptor(byKey, byIV), CryptoStreamMode.Write))
                                {
                                    InternetUtile.startFileUpSpeedTimer();
                                    var starttime = DateTime.Now;
                                    fs.CopyTo(csp);
                                    csp.FlushFinalBlock();
                                    // The MemoryStream is rewound so the send loop reads the
                                    // ciphertext from its start. Without this, the first Read
                                    // returns 0 and the body is empty.
                                    ms.Position = 0;

                                    byte[] bytes = new byte[81920];
                                    int read;
                                    while ((read = ms.Read(bytes, 0, bytes.Length)) != 0)
                                    {
                                        // The chunk is counted before the cancel check, so a
                                        // cancelled upload still adds one unsent chunk to
                                        // FileTemp.
                                        InternetUtile.FileTemp += read;
                                        if (!startOrClose)
                                        {
                                            return false;
                                        }
                                        stream.Write(bytes, 0, read);
                                    }
                                    InternetUtile.closeTimer();
                                    BaseLib.Log.LOGI("文件上传时间：" + ((DateTime.Now) - starttime).TotalMilliseconds);
                                }
                            }
                        }
                    }
                }

                // The response is requested only after the using block has closed the request
                // stream, which completes the POST body.
                response = request.GetResponse();
                if ((response as HttpWebResponse).StatusCode == HttpStatusCode.OK)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                BaseLib.Log.LOGI("文件上传超时");
                InternetUtile.closeTimer();
                return false;
            }
            finally
            {
                if (null != response)
                    response.Close();
                if (null != request)
                    request.Abort();
            }
        }



    }
}
