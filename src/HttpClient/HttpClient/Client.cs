/*
 * Runs one remote compile session over TCP. openClient connects, then starts a receive task that
 * polls the socket into MsgQueue and a dispatch task that reassembles the chunks and acts on
 * server signals. The signals drive the steps in order: WaitUpFile brings the HTTP port, UpOk
 * triggers the upload, CompileOk turns on heartbeats, and DownOk stops the timer and downloads the
 * result. A timer started by the dispatch task checks the link each connectTime milliseconds and,
 * once enabled, exchanges heartbeats. isOpen ends both loops, and closeClient releases everything
 * and sets taskStatus to Finish for callers that poll it.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using HttpClient.FileUpOrDown;
using HttpClient.Utiles;
using System.Timers;
using BaseLib;

namespace HttpClient
{
    public class Client
    {
        private string Ip = "";
        /// <summary>
        /// Ports are kept as strings. tcpPort is parsed in connectServer and also used to build the
        /// remote endpoint text for the timer's connection check.
        /// </summary>
        private string tcpPort = "";
        /// <summary>
        /// Stays empty until a WaitUpFile signal supplies it from its Port header; both the upload
        /// and the download use it.
        /// </summary>
        private string httpPort = "";
        private string udpPort = "";
        private string localfilePath = "";
        private string downloadfilename = "";
        /// <summary>
        /// Serves both as the connect wait limit and as the timer interval, in milliseconds; the
        /// constructor overrides this default.
        /// </summary>
        private int connectTime = 5000;
        /// <summary>
        /// Timeouts handed to FileUp and FileDown when each is first created.
        /// </summary>
        private int fileUpTime = 30000;
        private int fileDownTime = 30000;

        private UdpServer udpServer = null;
        private TcpClient tcpClient = null;
        /// <summary>
        /// Local endpoint captured right after connecting; isClientConnected matches it against the
        /// OS connection entries to find this socket.
        /// </summary>
        private EndPoint endPoint = null;
        private NetworkStream stream = null;
        /// <summary>
        /// Raw chunks are added by receiveClientMsg and taken by disposeMsg. The concurrent queue
        /// lets the two tasks share it without locks.
        /// </summary>
        private ConcurrentQueue<byte[]> MsgQueue
              = new ConcurrentQueue<byte[]>();
        private FileUp fileUp = null;
        private FileDown fileDown = null;
        /// <summary>
        /// Timestamped messages from outPutMsg are collected here as well as printed.
        /// </summary>
        private List<string> outPutMsgList = new List<string>();
        /// <summary>
        /// Heartbeat state, written by the dispatch task and read by the timer. startHeartbeat
        /// turns on when CompileOk arrives, and isReceiveHeartbeat records that the server answered
        /// since the last heartbeat was sent.
        /// </summary>
        private bool startHeartbeat = false;
        private bool isReceiveHeartbeat = true;
        private Task receiveMsgTask = null;
        private Task disposeMsgTask = null;
        /// <summary>
        /// Loop flag for both background tasks; closeClient clears it.
        /// </summary>
        private bool isOpen = true;
        /// <summary>
        /// Public so callers can poll progress: Init before openClient, Doing while running, and
        /// Finish after success, failure or close.
        /// </summary>
        public EnumSignal.HttpTaskStatus taskStatus = EnumSignal.HttpTaskStatus.Init;
        private System.Timers.Timer timer = null;

        /// <summary>
        /// Stores the connection and file settings only; nothing connects until openClient.
        /// </summary>
        public Client(string Ip, string tcpPort, string downloadfilename, string localfilePath,
            int connectTime)
        {
            this.tcpPort = tcpPort;
            this.Ip = Ip;
            this.downloadfilename = downloadfilename;
            this.localfilePath = localfilePath;
            this.connectTime = connectTime;
        }

        /// <summary>
        /// Returns true once both tasks have started. The outcome of the session is reported later
        /// through taskStatus, not by this return value.
        /// </summary>
        public bool openClient()
        {

            outPutMsg("云编译开始！", 1);
            if (!connectServer())
            {
                outPutMsg("连接服务器失败！", 1);
                // Releases any socket created during the failed attempt.
                closeClient(2);
                return false;
            }
            try
            {
                // Set before the tasks start, so a quick failure inside them that sets Finish is
                // not overwritten afterwards.
                taskStatus = EnumSignal.HttpTaskStatus.Doing;
                receiveMsgTask = new Task(this.receiveClientMsg);
                receiveMsgTask.Start();
                disposeMsgTask = new Task(this.disposeMsg);
                disposeMsgTask.Start();
            }
            catch (Exception e)
            {
                outPutMsg("连接服务器失败！", 1);
                closeClient(2);
                taskStatus = EnumSignal.HttpTaskStatus.Finish;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks up to connectTime ms on the connect. Any exception returns false, including a
        /// refused connect raised through Wait or GetStream called on a socket that is not
        /// connected.
        /// </summary>
        public bool connectServer()
        {
            try
            {
                tcpClient = new TcpClient();
                tcpClient.ConnectAsync(Ip,
                    int.Parse(tcpPort)).Wait(connectTime);
                // Recorded at once so the timer's connection check can pick out this socket.
                endPoint = tcpClient.Client.LocalEndPoint;
                stream = tcpClient.GetStream();
                isOpen = true;
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// tcpClient and stream are set to null, so a later call skips them and SendClientMsg sees
        /// the null. Can be reached from the timer thread, the dispatch task or the failure paths.
        /// </summary>
        public void closeClient(int type = 3)
        {
            if (null != timer)
            {
                timer.Stop();
                timer.Dispose();
            }
            if (null != tcpClient)
            {
                tcpClient.Close();
                tcpClient = null;
            }
            if (null != stream)
            {
                stream.Close();
                stream = null;
            }
            if (null != udpServer)
                udpServer.closeUdp();
            if (null != fileDown)
                fileDown.closeFileDown();
            if (null != fileUp)
                fileUp.closeFileUp();
            // Clearing isOpen ends both loops at their next check, and Finish tells pollers the
            // session is over.
            isOpen = false;
            taskStatus = EnumSignal.HttpTaskStatus.Finish;
        }

        /// <summary>
        /// Polls every 100 ms instead of blocking in Read, so the loop can notice isOpen turning
        /// false. Each read takes at most 1024 bytes, which may hold part of a message or several;
        /// disposeMsg reassembles them. Any read error, including one caused by the stream being
        /// closed or nulled by closeClient, ends the task with Finish.
        /// </summary>
        private void receiveClientMsg()
        {
            while (isOpen)
            {
                byte[] bytes = new byte[1024];
                try
                {
                    if (stream.DataAvailable)
                    {
                        stream.Read(bytes, 0, bytes.Length);
                        // When clearNull returns null, the chunk is dropped without being queued.
                        byte[] newBytes = StringUtile.clearNull(bytes);
                        if (null == newBytes)
                        {
                            continue;
                        }
                        MsgQueue.Enqueue(newBytes);
                    }
                }
                catch (Exception e)
                {
                    taskStatus = EnumSignal.HttpTaskStatus.Finish;
                    return;
                }

                Thread.Sleep(100);
            }

        }

        /// <summary>
        /// Writes synchronously on the caller's thread, which can be the timer thread. A
        /// NullReferenceException means closeClient already nulled stream, so it is reported as a
        /// disconnect; any other failure returns false without a message.
        /// </summary>
        public bool SendClientMsg(byte[] msg)
        {
            try
            {
                stream.Write(msg, 0, msg.Length);
            }
            catch (NullReferenceException e)
            {
                outPutMsg("连接断开！", 1);
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the link and heartbeat timer first, then drains MsgQueue every 100 ms until
        /// isOpen is cleared.
        /// </summary>
        public void disposeMsg()
        {
            isClientConnectedTimer(connectTime);
            while (isOpen)
            {
                if (MsgQueue.Count > 0)
                {
                    byte[] bytes = null;
                    // Builds one complete buffer. The first chunk is dequeued, and while
                    // judgeMsgFull rejects the buffer each further chunk is appended with
                    // mergeArray, rechecking every 10 ms when nothing is queued. A message split
                    // over two reads, such as 1024 and then 300 bytes, is complete after the
                    // second chunk is merged.
                    while (true)
                    {
                        if ((null == bytes) && (!MsgQueue.TryDequeue(out bytes)))
                        {
                            continue;
                        }
                        if (!StringUtile.judgeMsgFull(bytes))
                        {
                            if (MsgQueue.Count > 0)
                            {
                                byte[] tb = null;
                                if (!MsgQueue.TryDequeue(out tb))
                                {
                                    continue;
                                }
                                bytes = StringUtile.mergeArray(bytes, tb);
                            }
                        }
                        else
                        {
                            break;
                        }
                        Thread.Sleep(10);
                    }
                    // One buffer can carry several messages; partitionMsg splits them, and each is
                    // handled in turn.
                    List<byte[]> bytesArr = StringUtile.partitionMsg(bytes);
                    foreach (byte[] bArr in bytesArr)
                    {
                        string s = StringUtile.getData(bArr);
                        Dictionary<string, string> heads = StringUtile.getHeads(s);
                        string m = StringUtile.getMag(s);
                        // Each header key names a signal. A message can carry more than one, and
                        // they are acted on in the dictionary's enumeration order.
                        foreach (KeyValuePair<string, string> pair in heads)
                        {
                            // Stops at once if an earlier signal or the timer has already closed
                            // the session.
                            if (!isOpen)
                                return;
                            // The upload relies on httpPort having been set by an earlier
                            // WaitUpFile, and it is also passed this socket's local endpoint text.
                            if (pair.Key.Equals(EnumSignal.TcpSignal.UpOk.ToString()))
                            {
                                outPutMsg("编译中....", 1);
                                outPutMsg("开始上传文件！", 1);
                                DateTime time = System.DateTime.Now;
                                if (null == fileUp)
                                    fileUp = new FileUp(fileUpTime, true);
                                if (fileUp.upLoadFile(Ip, httpPort, downloadfilename, tcpClient.Client.LocalEndPoint.ToString()))
                                {
                                    // On success the status becomes Finish, but the loop keeps
                                    // running and waits for DownOk.
                                    taskStatus = EnumSignal.HttpTaskStatus.Finish;
                                }
                                else
                                {
                                    outPutMsg("文件上传失败！", 1);
                                    closeClient(2);
                                    return;
                                }
                                Log.LOGI("文件上传总时间:" + (System.DateTime.Now - time).TotalMilliseconds);
                            }
                            else if (pair.Key.Equals(EnumSignal.TcpSignal.DownOk.ToString()))
                            {
                                // Heartbeat checking ends here. The timer is closed before the
                                // download starts, so the transfer time is not counted against
                                // heartbeat replies.
                                isReceiveHeartbeat = false;
                                if (null != timer)
                                {
                                    timer.Close();
                                }
                                outPutMsg("开始下载文件！", 1);
                                DateTime time1 = System.DateTime.Now;
                                if (null == fileDown)
                                    fileDown = new FileDown(fileDownTime, true);
                                if (fileDown.downLoadFile(Ip, httpPort, downloadfilename, localfilePath, tcpClient.Client.LocalEndPoint.ToString()))
                                {
                                    taskStatus = EnumSignal.HttpTaskStatus.Finish;
                                    // A successful download closes the session; isOpen is then
                                    // false, so the header loop returns at its next check.
                                    closeClient(3);
                                }
                                else
                                {
                                    taskStatus = EnumSignal.HttpTaskStatus.Finish;
                                    outPutMsg("文件下载失败！", 1);
                                    closeClient(2);
                                    return;
                                }
                                Log.LOGI("文件下载总时间:" + (System.DateTime.Now - time1).TotalMilliseconds);
                            }
                            else if (pair.Key.Equals(EnumSignal.TcpSignal.CompileOk.ToString()))
                            {
                                // isReceiveHeartbeat is set true so the first timer tick sends a
                                // heartbeat instead of treating the lack of a reply as a failure.
                                outPutMsg("文件开始编译！", 1);
                                isReceiveHeartbeat = true;
                                startHeartbeat = true;
                            }
                            else if (pair.Key.Equals(EnumSignal.TcpSignal.WaitUpFile.ToString()))
                            {
                                // The Port header must travel in the same message as WaitUpFile;
                                // this is the only place httpPort is set.
                                httpPort = heads[EnumSignal.TcpSignal.Port.ToString()];
                                outPutMsg("等待中....", 1);
                            }
                            else if (pair.Key.Equals(EnumSignal.TcpSignal.HeartBeat.ToString()))
                            {
                                // Marks that the server answered, which lets the next timer tick
                                // send another heartbeat.
                                isReceiveHeartbeat = true;
                            }
                        }
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// On each tick, the socket must first still appear as Established in the OS table. Once
        /// heartbeats are on, the ticks alternate between sending a heartbeat and checking for the
        /// reply. With 5000 ms, the 5 s tick sends HeartBeat and clears isReceiveHeartbeat. If the
        /// server's HeartBeat arrives before 10 s, the next tick sends again; otherwise the 10 s
        /// tick closes the session.
        /// </summary>
        private void isClientConnectedTimer(int time)
        {
            timer = new System.Timers.Timer(time);
            timer.Elapsed += new ElapsedEventHandler((object o, ElapsedEventArgs e) =>
            {
                Log.LOGI("[isClientConnectedTimer]:Link Inspection");
                // The remote endpoint text is rebuilt as Ip:tcpPort so it can be compared with the
                // OS table's formatting.
                if (!isClientConnected(Ip + ":" + tcpPort))
                {
                    outPutMsg("网络异常！", 1);
                    closeClient(2);
                    timer.Stop();
                    timer.Close();
                }
                if (startHeartbeat)
                {
                    if (isReceiveHeartbeat)
                    {
                        Dictionary<string, string> d = new Dictionary<string, string>();
                        d.Add(EnumSignal.TcpSignal.HeartBeat.ToString(), "");
                        SendClientMsg(StringUtile.splicing(d, null, StringUtile.MSG));
                        isReceiveHeartbeat = false;
                    }
                    else
                    {
                        outPutMsg("网络异常！", 1);
                        closeClient(2);
                        timer.Stop();
                        timer.Close();
                    }
                }
            });
            timer.AutoReset = true; //是否重复执行
            timer.Start();
        }

        /// <summary>
        /// Stop followed by Start restarts the interval count from zero.
        /// </summary>
        private void RebootTimer(System.Timers.Timer timer)
        {
            timer.Stop();
            timer.Start();
        }

        /// <summary>
        /// Scans the machine's active TCP connections for the entry whose remote endpoint text
        /// equals s and whose local endpoint equals endPoint, and returns true only when that entry
        /// is Established. Because the match is by text, s must use the same form as
        /// IPEndPoint.ToString, meaning a numeric address and port; a host name never matches. No
        /// match returns false.
        /// </summary>
        public bool isClientConnected(string s)
        {
            IPGlobalProperties iPGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnectionInformations =
                iPGlobalProperties.GetActiveTcpConnections();

            foreach (TcpConnectionInformation ct in tcpConnectionInformations)
            {
                if (ct.RemoteEndPoint.ToString().Equals(s)
                    && ct.LocalEndPoint.Equals(endPoint))
                {
                    TcpState ts = ct.State;
                    if (ts == TcpState.Established)
                    {
                        return true;
                    }

                    // The first matching entry decides: any state other than Established, such as
                    // CloseWait, returns false without looking further.
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Prints a log file's whole text to the console with no timestamp and without recording it
        /// in outPutMsgList. A null or empty path does nothing, and a read failure prints a failure
        /// notice instead of throwing.
        /// </summary>
        public void flushCompileLog(string logfile)
        {
            if (string.IsNullOrEmpty(logfile))
            {
                return;
            }

            try
            {
                string[] str = System.IO.File.ReadAllLines(logfile);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < str.Length; i++)
                {
                    sb.AppendLine(str[i]);
                }
                outPutMsg(sb.ToString(), 1, false);
            }
            catch (Exception e)
            {
                outPutMsg("编译结果刷新失败！\n", 1, false);
                return;
            }
        }

        /// <summary>
        /// With b true, the text is prefixed with the current local time and a colon, kept in
        /// outPutMsgList and printed with a newline. With b false, it is written as is and not
        /// kept.
        /// </summary>
        private void outPutMsg(string msg, int type = 1, bool b = true)
        {
            if (b)
            {
                msg = DateTime.Now.ToString() +":"+ msg;
                outPutMsgList.Add(msg);
                Console.WriteLine(msg);
            }
            else
                Console.Write(msg);
        }
    }
}
