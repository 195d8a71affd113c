using BaseLib;
using log4net;
using log4net.Appender;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HttpClient.Utiles;
using System.Collections.Generic;
using Xunit;

namespace HttpClient.Tests
{
    public class OutputTests
    {
        private static StringWriter captureConsole()
        {
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            return console;
        }

        [Fact]
        public void UdpServerShowsEachMsgUntilClosed()
        {
            int port;
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            UdpServer udpServer = new UdpServer();
            Assert.True(udpServer.startUdp("127.0.0.1", port));
            Assert.True(udpServer.startUdpMag("127.0.0.1", port.ToString()));
            StringWriter console = captureConsole();

            using (UdpClient sender = new UdpClient())
            {
                foreach (string msg in new[] { null, "{\"msg\":\"main.c(12): warning C280\"}" })
                {
                    byte[] buf = StringUtile.splicing(new Dictionary<string, string> { { "Compile", "" } }, msg, StringUtile.MSG);
                    sender.Send(buf, buf.Length, new IPEndPoint(IPAddress.Loopback, port));
                }
            }
            for (int i = 0; i < 100 && console.ToString().Length == 0; i++)
                Thread.Sleep(50);
            Assert.Equal("main.c(12): warning C280\n", console.ToString());

            udpServer.closeUdp();
            new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Close();
        }

        [Fact]
        public void FlushCompileLogShowsTheLogLines()
        {
            string logfile = Path.GetTempFileName();
            File.WriteAllLines(logfile, new[] { "main.c(12): warning C280", "0 Error(s)" });
            StringWriter console = captureConsole();

            Client client = new Client("127.0.0.1", "0", "APPROM_1.bin", logfile, 1000);
            client.flushCompileLog(logfile);
            client.flushCompileLog(logfile + ".none");
            Assert.Equal("main.c(12): warning C280" + Environment.NewLine + "0 Error(s)" + Environment.NewLine
                + "编译结果刷新失败！\n", console.ToString());
        }

        [Fact]
        public void LogReachesTheConfiguredAppenderUntilTurnedOff()
        {
            Log.SetConfig();
            MemoryAppender appender = LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().Single();
            Log.LOGI("文件下载时间：12");
            Assert.Contains(appender.GetEvents(), e => e.RenderedMessage.Contains("文件下载时间：12"));

            Log.setLogeLevel(LOG_LEVEL.OFF);
            Log.LOGI("文件上传时间：34");
            Log.setLogeLevel(LOG_LEVEL.INFO);
            Assert.DoesNotContain(appender.GetEvents(), e => e.RenderedMessage.Contains("文件上传时间：34"));
        }
    }
}
