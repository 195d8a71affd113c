/*
 * Receives UDP datagrams on one thread and prints the msg field of the messages they carry on
 * another. The receive thread passes each datagram through StringUtile.clearNull, queues the
 * result and sets the shared AutoResetEvent. The handler thread appends queued chunks until
 * StringUtile.judgeMsgFull accepts the buffer, then splits, extracts and parses it as JSON.
 * startUdp must bind the socket before startUdpMag starts the threads; otherwise the receive loop
 * sees a null client and exits at once. closeUdp clears the shared isOpen flag, aborts both
 * threads and closes the socket.
 */
using BaseLib;
using HttpClient.Utiles;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace HttpClient
{
    public class UdpServer
    {
        private UdpClient udpClient = null;
        /// <summary>
        /// Both worker loops read this flag, and closeUdp clears it.
        /// </summary>
        private bool isOpen = true;
        private ConcurrentQueue<byte[]> MsgQueue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// The receiver sets this after each enqueue, and the handler waits on it while the queue
        /// is empty.
        /// </summary>
        public AutoResetEvent are = new AutoResetEvent(false);
        private Thread receiveMsgThread = null;
        private Thread disposeMsgThread = null;

        /// <summary>
        /// 开启UDP服务
        /// </summary>
        /// <param name="Ip">udp本机IP地址</param>
        /// <param name="port">udp监听端口</param>
        public Boolean startUdp(String Ip, Int32 port)
        {
            // A null or empty IP, or port 0, returns false before any socket is created.
            if (String.IsNullOrEmpty(Ip) || port == 0) return false;
            try
            {
                IPEndPoint localIpep = new IPEndPoint(IPAddress.Parse(Ip), port);
                // A bad IP string or a failed bind throws here, which sends control to the catch
                // block.
                udpClient = new UdpClient(localIpep);
                isOpen = true;
            }
            catch (Exception ex)
            {
                // Clears isOpen and releases any partly created socket, so a failed start leaves
                // nothing running.
                closeUdp();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 开启UDP监听线程
        /// </summary>
        public Boolean startUdpMag(String Ip, String port)
        {
            try
            {
                IPEndPoint localIpep = new IPEndPoint(IPAddress.Parse(Ip), Int32.Parse(port));
                // The endpoint is only the ref argument of Receive, which overwrites it with each
                // sender's address; the socket bound in startUdp decides where data arrives.
                receiveMsgThread = new Thread(() => this.receiveUdpMsg(localIpep));
                receiveMsgThread.Start();

                disposeMsgThread = new Thread(() => this.disposeUdpMsg());
                disposeMsgThread.Start();
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 接收UDP消息方法
        /// </summary>
        /// <param name="ipEndPoint"></param>
        public void receiveUdpMsg(IPEndPoint ipEndPoint)
        {
            while (isOpen && null!= udpClient)
            {
                //关闭udpclient时此句会异常 因此需要判断
                Byte[] buf = udpClient.Receive(ref ipEndPoint);
                //去除udp多余无效数据后 封装udp报文,然后添加到队尾等待处理
                var msgByte = StringUtile.clearNull(buf);
                // A null result is dropped without signalling the handler.
                if (null == msgByte) continue;
                MsgQueue.Enqueue(msgByte);
                are.Set();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// 处理消息队列
        /// </summary>
        public void disposeUdpMsg()
        {
            while (isOpen)
            {
                if (this.MsgQueue.Count > 0)
                {
                    byte[] buf = null;
                    while (true)
                    {
                        // buf is dequeued only while it is null, so an incomplete buffer carries
                        // over between passes and keeps growing.
                        if (null == buf && !MsgQueue.TryDequeue(out buf))
                        {
                            continue;
                        }
                        // If chunks A and B arrive separately and A is judged incomplete, B is
                        // appended to give A+B, which is checked again. With an empty queue it
                        // polls every 10 ms until more data arrives.
                        if (!StringUtile.judgeMsgFull(buf))
                        {
                            //判断队列还是否有消息
                            if (MsgQueue.Count > 0)
                            {
                                byte[] buf1 = null;
                                //根据此消息确定消息完整性
                                if (!MsgQueue.TryDequeue(out buf1))
                                {
                                    continue;
                                }
                                else
                                {
                                    buf = StringUtile.mergeArray(buf, buf1);
                                }
                            }
                            Thread.Sleep(10);
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }

                    //根据长度进行拆分消息
                    var msgList = StringUtile.partitionMsg(buf);

                    //组装HTTPMessage类 派发进行处理
                    foreach (var msg in msgList)
                    {
                        var httpData = StringUtile.getData(msg);
                        var httpMag = StringUtile.getMag(httpData);
                        if (!String.IsNullOrEmpty(httpMag))
                        {
                            String sendMsg = "";
                            // The msg member of the parsed result is resolved through dynamic
                            // binding at run time.
                            dynamic data = StringUtile.JsonToObject(httpMag);
                            if (data != null)
                            {
                                sendMsg = data.msg;
                                outPutMsg(sendMsg+"\n");
                            }
                        }
                    }
                }
                else
                {
                    // An AutoResetEvent stays set when no thread is waiting, so a Set that comes
                    // between the Count check and this wait is not lost.
                    are.WaitOne();
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 关闭服务 并停止线程
        /// </summary>
        public void closeUdp()
        {
            isOpen = false;
            if (null != receiveMsgThread && receiveMsgThread.ThreadState != System.Threading.ThreadState.Stopped)
                receiveMsgThread.Abort();
            if (null != disposeMsgThread && disposeMsgThread.ThreadState != System.Threading.ThreadState.Stopped)
                disposeMsgThread.Abort();
            // Setting the client to null ends the receive loop's condition and lets startUdp
            // create a fresh client later.
            if (null != udpClient)
            {
                udpClient.Close();
                udpClient = null;
            }
        }

        /// <summary>
        /// Writes the text to standard output without adding a newline, so callers append their
        /// own.
        /// </summary>
        private void outPutMsg(String msg, Int32 type= (Int32)LOG_LEVEL.ERROR)
        {
            Console.Write(msg);
        }
    }
}
