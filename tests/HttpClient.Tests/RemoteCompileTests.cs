using HttpClient.FileUpOrDown;
using HttpClient.Utiles;
using RemoteCompileServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HttpClient.Tests
{
    public class RemoteCompileTests
    {
        private static readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private static readonly string serverFolder = Directory.CreateDirectory(Path.Combine(folder, "server")).FullName;
        private static readonly string tcpPort = startServer();

        private static string startServer()
        {
            int port = freePort();
            new Server(serverFolder).start(port, freePort());
            return port.ToString();
        }

        private static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// 程序本身的流程：openClient 后 Run，Run 在 30 秒内返回时为 true
        /// </summary>
        private static bool runs(string port, string fileName, string localFilePath)
        {
            HttpProxy httpProxy = new HttpProxy("127.0.0.1", port, fileName, localFilePath, 1000);
            Assert.True(httpProxy.openClient());
            Thread run = new Thread(httpProxy.Run);
            run.Start();
            return run.Join(30000);
        }

        /// <summary>
        /// 测试自己的服务器：收到 DownFile 后发出 frames，close 时随即断开，否则等客户端断开
        /// </summary>
        private static string playServer(bool close, params Dictionary<string, string>[] frames)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] bytes = new byte[1024];
                    stream.Read(bytes, 0, bytes.Length);
                    foreach (var heads in frames)
                    {
                        byte[] msg = StringUtile.splicing(heads, null, StringUtile.MSG);
                        stream.Write(msg, 0, msg.Length);
                    }
                    while (!close && stream.Read(bytes, 0, bytes.Length) > 0)
                    {
                    }
                }
                listener.Stop();
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        }

        /// <summary>
        /// 测试自己的 HTTP 服务器：答 200，只发出一部分内容便断开
        /// </summary>
        private static string brokenHttpServer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nfileMd5: 0\r\nContent-Length: 200000\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(new byte[100001], 0, 100001);
                }
                listener.Stop();
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        }

        [Fact]
        public void DownloadLandsTheCompiledFile()
        {
            byte[] data = new byte[300 * 1024];
            new Random().NextBytes(data);
            File.WriteAllBytes(Path.Combine(serverFolder, "APPROM_1.bin"), data);
            string localFilePath = Path.Combine(folder, "APPROM_1.bin");

            Assert.True(runs(tcpPort, "APPROM_1.bin", localFilePath));
            Assert.Equal(data, File.ReadAllBytes(localFilePath));
        }

        [Fact]
        public void UploadSendsTheProjectArchive()
        {
            byte[] data = new byte[100 * 1024];
            new Random().NextBytes(data);
            Directory.SetCurrentDirectory(folder);
            File.WriteAllBytes("project.zip", data);

            Assert.True(runs(tcpPort, "project", Path.Combine(folder, "project.bin")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(serverFolder, "project.zip")));
        }

        [Fact]
        public void UnreachableServerFailsAtOnce()
        {
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            HttpProxy httpProxy = new HttpProxy("127.0.0.1", freePort().ToString(), "APPROM_1.bin", Path.Combine(folder, "none.bin"), 5000);
            Assert.False(httpProxy.openClient());
            httpProxy.Run();
            Assert.Contains("连接服务器失败！", console.ToString());
        }

        [Fact]
        public void EveryFailureEndsRun()
        {
            Directory.SetCurrentDirectory(folder);
            Assert.True(runs(tcpPort, "nozip", Path.Combine(folder, "nozip.bin")));

            var compileOk = new Dictionary<string, string> { { "CompileOk", "" } };
            var waitUpFile = new Dictionary<string, string> { { "WaitUpFile", "" }, { "Port", freePort().ToString() } };
            Assert.True(runs(playServer(true, waitUpFile, compileOk), "APPROM_1.bin", Path.Combine(folder, "gone.bin")));

            string localFilePath = Path.Combine(folder, "failed.bin");
            Assert.True(runs(playServer(false, waitUpFile, new Dictionary<string, string> { { "DownOk", "" } }), "APPROM_1.bin", localFilePath));
            Assert.False(File.Exists(localFilePath));

            var waitBrokenHttp = new Dictionary<string, string> { { "WaitUpFile", "" }, { "Port", brokenHttpServer() } };
            Assert.True(runs(playServer(false, waitBrokenHttp, new Dictionary<string, string> { { "DownOk", "" } }), "APPROM_1.bin", localFilePath));
            Assert.False(File.Exists(localFilePath));
        }

        [Fact]
        public void DefaultResponseHandlersGiveJsonTextOrSavedPath()
        {
            var handler = UploadOptionsDefault.DefaultResponseHandlers;
            Assert.Equal("{\"msg\":\"ok\"}", handler("application/json; charset=utf-8", new MemoryStream(Encoding.UTF8.GetBytes("{\"msg\":\"ok\"}"))));

            string path = handler("application/octet-stream", new MemoryStream(new byte[] { 1, 2, 3 }));
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "download", DateTime.Now.ToString("yyyyMMdd")), Path.GetDirectoryName(path));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        }
    }
}
