/*
 * Names the signals shared across the client: keys for TCP messages, the values sent in the HTTP
 * UpOrDown direction header, and the states of an HTTP transfer task.
 */
namespace HttpClient
{
    public class EnumSignal
    {
        public enum TcpSignal
        {
            UpFile,
            WaitUpFile,
            UpOk,
            DownFile,
            DownOk,
            CompileOk,
            Close,
            Online,
            Port,
            UdpPort,
            HeartBeat
        };


        public enum HttpSignal
        {
            /// <summary>
            /// FileUp and FileDown send ToString() of these members as the UpOrDown header value,
            /// so renaming a member changes what goes over the wire.
            /// </summary>
            PleaUp,
            PleaDown
        };

        public enum HttpTaskStatus
        {
            Init,
            Doing,
            Finish,
        };
    }
}
