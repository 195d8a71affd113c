using HttpClient.Utiles;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HttpClient.Tests
{
    public class StringUtileTests
    {
        private static byte[] frame(string head)
        {
            return StringUtile.splicing(new Dictionary<string, string> { { head, "" } }, null, StringUtile.MSG);
        }

        [Fact]
        public void FrameReadsBackItsHeadsAndMsg()
        {
            Assert.Equal("00000030MSG\r\nDownFile:APPROM_1.bin\r\n\r\n", Encoding.ASCII.GetString(
                StringUtile.splicing(new Dictionary<string, string> { { "DownFile", "APPROM_1.bin" } }, null, StringUtile.MSG)));

            var heads = new Dictionary<string, string> { { "WaitUpFile", "" }, { "Port", "59981" }, { "TcpIpAndPort", "127.0.0.1:50000" } };
            string msg = "编译完成：0 Error(s)";
            byte[] buf = StringUtile.splicing(heads, msg, StringUtile.MSG);
            Assert.Equal((buf.Length - 8).ToString("D8"), Encoding.ASCII.GetString(buf, 0, 8));

            byte[] only = Assert.Single(StringUtile.partitionMsg(buf));
            string data = StringUtile.getData(only);
            Assert.Equal(heads, StringUtile.getHeads(data));
            Assert.Equal(msg, StringUtile.getMag(data));
        }

        [Fact]
        public void FramesAreSplitAndJoinedAcrossReads()
        {
            byte[] heartBeat = frame("HeartBeat");
            byte[] downOk = frame("DownOk");
            byte[] both = StringUtile.mergeArray(heartBeat, downOk);
            Assert.True(StringUtile.judgeMsgFull(both));
            Assert.Equal(new[] { heartBeat, downOk }, StringUtile.partitionMsg(both));

            byte[] first = both.Take(heartBeat.Length + 5).ToArray();
            byte[] rest = both.Skip(first.Length).ToArray();
            Assert.False(StringUtile.judgeMsgFull(first));
            Assert.False(StringUtile.judgeMsgFull(rest));
            Assert.True(StringUtile.judgeMsgFull(StringUtile.mergeArray(first, rest)));
        }

        [Fact]
        public void ClearNullStripsTheZeroPadding()
        {
            byte[] heartBeat = frame("HeartBeat");
            byte[] buf = new byte[1024];
            heartBeat.CopyTo(buf, 0);
            Assert.Equal(heartBeat, StringUtile.clearNull(buf));
            Assert.Null(StringUtile.clearNull(new byte[1024]));
        }
    }
}
