/*
 * Logs transfer speed once per second from a shared counter: FileTemp is divided by
 * SPD_INTERVAL_SEC and by 1024, logged, and reset to zero. For example, 307200 counted within one
 * second logs 300, using integer division. Both start methods assign the single FileTm field, so
 * closeTimer stops only the timer started last.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using BaseLib;

namespace LorveNix.RemoteCompile.Utiles
{
    public class InternetUtile
    {
        public static int FileTemp = 0;
        private const int SPD_INTERVAL_SEC = 1;
        private static Timer FileTm  = null;

        public static void startFileUpSpeedTimer()
        {
            FileTm = new Timer(1000);
            FileTm.Elapsed += new System.Timers.ElapsedEventHandler((object o, ElapsedEventArgs e) =>
            {
                Log.LOGI("文件上传速度：" + (FileTemp / SPD_INTERVAL_SEC) / 1024);
                FileTemp = 0;

            });
            FileTm.AutoReset = true; //是否重复执行
            FileTm.Start();
        }

        public static void startFileDownSpeedTimer()
        {
            FileTm = new Timer(1000);
            FileTm.Elapsed += new System.Timers.ElapsedEventHandler((object o, ElapsedEventArgs e) =>
            {
                Log.LOGI("文件下载速度：" + (FileTemp / SPD_INTERVAL_SEC) / 1024);
                FileTemp = 0;
            });
            FileTm.AutoReset = true; //是否重复执行
            FileTm.Start();
        }

        public static void closeTimer()
        {
            if(null != FileTm)
            {
                FileTm.Stop();
                FileTm.Dispose();
            }
        }
    }
}
