using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace HttpClient.Utiles
{
    /// <summary>
    /// 报文工具：8位十进制长度 + UTF-8 数据（类型行、头部行、空行、消息）
    /// </summary>
    public class StringUtile
    {
        public const string MSG = "MSG";
        private const int LENGTH_SIZE = 8;
        private const string CRLF = "\r\n";

        /// <summary>
        /// 拼接报文
        /// </summary>
        public static byte[] splicing(Dictionary<string, string> heads, string msg, string type)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(type).Append(CRLF);
            foreach (KeyValuePair<string, string> pair in heads)
            {
                sb.Append(pair.Key).Append(":").Append(pair.Value).Append(CRLF);
            }
            sb.Append(CRLF).Append(msg);
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            return mergeArray(Encoding.ASCII.GetBytes(data.Length.ToString("D" + LENGTH_SIZE)), data);
        }

        /// <summary>
        /// 去除末尾的空字节，全为空时返回null
        /// </summary>
        public static byte[] clearNull(byte[] buf)
        {
            int len = buf.Length;
            while (len > 0 && buf[len - 1] == 0)
                len--;
            if (len == 0)
                return null;
            byte[] newBuf = new byte[len];
            Array.Copy(buf, newBuf, len);
            return newBuf;
        }

        /// <summary>
        /// 判断是否为完整的一条或多条报文
        /// </summary>
        public static bool judgeMsgFull(byte[] buf)
        {
            if (null == buf || buf.Length == 0)
                return false;
            int index = 0;
            while (index < buf.Length)
            {
                int len = getLength(buf, index);
                if (len < 0)
                    return false;
                index += LENGTH_SIZE + len;
            }
            return index == buf.Length;
        }

        public static byte[] mergeArray(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            Array.Copy(a, c, a.Length);
            Array.Copy(b, 0, c, a.Length, b.Length);
            return c;
        }

        /// <summary>
        /// 根据长度拆分报文（buf须为完整报文）
        /// </summary>
        public static List<byte[]> partitionMsg(byte[] buf)
        {
            List<byte[]> list = new List<byte[]>();
            int index = 0;
            while (index < buf.Length)
            {
                int len = LENGTH_SIZE + getLength(buf, index);
                byte[] frame = new byte[len];
                Array.Copy(buf, index, frame, 0, len);
                list.Add(frame);
                index += len;
            }
            return list;
        }

        public static string getData(byte[] frame)
        {
            return Encoding.UTF8.GetString(frame, LENGTH_SIZE, frame.Length - LENGTH_SIZE);
        }

        public static Dictionary<string, string> getHeads(string data)
        {
            Dictionary<string, string> heads = new Dictionary<string, string>();
            string[] lines = data.Split(new string[] { CRLF }, StringSplitOptions.None);
            for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
            {
                int index = lines[i].IndexOf(':');
                if (index < 0)
                    continue;
                heads[lines[i].Substring(0, index)] = lines[i].Substring(index + 1);
            }
            return heads;
        }

        public static string getMag(string data)
        {
            int index = data.IndexOf(CRLF + CRLF);
            if (index < 0)
                return "";
            return data.Substring(index + 2 * CRLF.Length);
        }

        public static dynamic JsonToObject(string json)
        {
            return JsonConvert.DeserializeObject(json);
        }

        /// <summary>
        /// 读取index处的8位长度，不完整或非数字时返回-1
        /// </summary>
        private static int getLength(byte[] buf, int index)
        {
            if (buf.Length - index < LENGTH_SIZE)
                return -1;
            int len;
            if (!int.TryParse(Encoding.ASCII.GetString(buf, index, LENGTH_SIZE), out len))
                return -1;
            return len;
        }
    }
}
