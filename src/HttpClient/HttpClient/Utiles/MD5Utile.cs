/*
 * Computes a file's MD5 and returns it as lowercase hex with two characters per byte, so the
 * result is always 32 characters long; for example, byte 10 becomes "0a". The file is opened
 * read-only with read sharing, and an open failure propagates to the caller.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace LorveNix.RemoteCompile.Utiles
{
    public class Md5Utile
    {
        public static string GetMD5HashFromFile(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            MD5 md5 = new MD5CryptoServiceProvider();
            //      转换为byte数组
            byte[] output = md5.ComputeHash(fs);
            //      转换为16进制字符串
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < output.Length; i++)
            {
                sb.Append(output[i].ToString("x2"));
            }
 
            fs.Close();
            return sb.ToString();
        }
    }
}
