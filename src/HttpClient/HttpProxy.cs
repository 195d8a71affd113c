/*
 * Wraps a Client connection. openClient creates and opens the Client and, on success, sends it a
 * DownFile message naming the file to fetch. Run then blocks, polling the client's task status
 * every 20 ms until it is no longer Doing.
 */
using HttpClient.FileUpOrDown;
using System;
using System.Collections.Generic;
using HttpClient.Utiles;

namespace HttpClient
{
    public class HttpProxy
    {
        private string Ip = "";
        private string tcpPort = "";
        private string localfilePath = "";
        private string downloadfile = "";
        private int connectTime = 5000;
        private Client client = null;
        public HttpProxy(string Ip, string tcpPort, string downloadfile, string localfilePath, int connectTime)
        {
            this.tcpPort = tcpPort;
            this.Ip = Ip;
            this.localfilePath = localfilePath;
            this.downloadfile = downloadfile;
            this.connectTime = connectTime;
        }

        public bool openClient()
        {
            bool result = false;
            // Each call creates a new Client and replaces any previous one.
            client = new Client(Ip, tcpPort, downloadfile, localfilePath, connectTime);
            if (client.openClient())
            {
                result = true;
                Dictionary<String, String> dic = new Dictionary<string, string>();
                dic.Add(EnumSignal.TcpSignal.DownFile.ToString(), downloadfile);
                // The message is a one-entry dictionary keyed by the DownFile name, formatted by
                // StringUtile.splicing.
                client.SendClientMsg(StringUtile.splicing(dic, null, StringUtile.MSG));
            }
            return result;
        }

        public void Run()
        {
            // If openClient was never called, or the status is not Doing when Run starts, the loop
            // exits at once.
            while(client!=null && client.taskStatus == EnumSignal.HttpTaskStatus.Doing)
            {
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
