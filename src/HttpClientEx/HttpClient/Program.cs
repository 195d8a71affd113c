/*
 * Console entry point. Configures logging, takes connection settings from the command line or,
 * with no arguments, from built-in test values, then creates an HttpProxy, calls openClient and
 * runs it only if that returns true.
 */
using System;

namespace HttpClient
{
    class Program
    {
        static void Main(string[] args)
        {
            BaseLib.Log.SetConfig();
            bool isClose = false;
            string ipaddress = "192.168.1.102";
            string port ="59980";
            string downloadfilename = "APPROM_1.bin";
            string localFilePath = @"D:\project\tools-svn\HttpClientEx\HttpClient\HttpClient\bin\Debug\";
            string conntime = "5000";
            HttpProxy httpProxy = null;
            int time = 5000;
            // With arguments, they are echoed, but the proxy starts only when at least five are
            // given: address, port, connect time, file name and local path. With fewer, Main ends
            // after the echo.
            if (args.Length > 0)
            {
                string input = "";
                for (int i = 0; i < args.Length; i++)
                    input += args[i] + "  ";
                System.Console.Write(input);
                ipaddress = args[0];
                if (args.Length > 1)
                    port = args[1];
                if (args.Length > 2)
                    conntime = args[2];
                if (args.Length > 3)
                    downloadfilename = args[3];
                if (args.Length > 4)
                {
                    isClose = true;
                    localFilePath = args[4];
                }
                if (isClose)
                {
                    // A conntime that is not an integer makes TryParse set time to 0.
                    int.TryParse(conntime, out time);
                    httpProxy = new HttpProxy(ipaddress, port, downloadfilename, localFilePath, time);
                    if (httpProxy.openClient())
                    {
                        httpProxy.Run();
                    }
                }
            }
            else //用作测试
            {
                // Only the test path checks for empty settings, and localFilePath is not part of
                // that check.
                if (string.IsNullOrEmpty(ipaddress) ||
                    string.IsNullOrEmpty(port) ||
                    string.IsNullOrEmpty(downloadfilename) ||
                    string.IsNullOrEmpty(conntime)
                    )
                    return;
                int.TryParse(conntime, out time);
                httpProxy = new HttpProxy(ipaddress, port, downloadfilename, localFilePath, time);
                if (httpProxy.openClient())
                {
                    httpProxy.Run();
                }
            }

        }
    }
}
