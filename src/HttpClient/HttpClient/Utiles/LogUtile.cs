/*
 * Static wrapper over log4net. The static constructor fetches six named loggers, SetConfig loads
 * settings from the application configuration, and setLogeLevel changes the root threshold at run
 * time. LOGE overloads write errors, and the plain string form is prefixed with the caller's class
 * and method taken from the stack. LOGI, LOGF, LOGW and LOGD all share LOG, which sends each
 * message to a single logger chosen by which level is enabled first. Two stack helpers report the
 * calling method chain and the caller's class and method.
 */
using log4net;
using System;

namespace BaseLib
{
    public class Log
    {
        public static ILog logFatal;
        public static ILog logWarn;
        public static ILog logError;
        public static ILog logInfo;
        public static ILog logDebug;
        public static ILog logAll;



        static Log()
        {
            logFatal = LogManager.GetLogger("FatalLog");
            logWarn = LogManager.GetLogger("WarnLog");
            logError = LogManager.GetLogger("ErrorLog");
            logInfo = LogManager.GetLogger("InfoLog");
            logDebug = LogManager.GetLogger("DebugLog");
            logAll = LogManager.GetLogger("AllLog");
        }

        /// <summary>
        /// 讀取config檔中系統日志的相關配置
        /// </summary>
        public static void SetConfig()
        {
            // Call once at startup, before logging; XmlConfigurator reads the log4net section of
            // the application's config file.
            log4net.Config.XmlConfigurator.Configure();
        }

        public static void LOGE(string infor, System.Exception ex)
        {
            if (logError.IsErrorEnabled)
            {
                logError.Error(infor, ex);
            }
        }

        public static void LOGE(string infor)
        {
            string s1 = "";
            string s2 = "";
            string s3 = "";
            if (logError.IsErrorEnabled)
            {
                // getFileName reads stack frame 2, which from here is the method that called LOGE.
                getFileName(out s1, out s2);
                s3 = "[" + s1 + "][" + s2 + "]" + infor;
                logError.Error(s3);
            }
        }

        public static void LOGE(Type t, string msg)
        {
            // These overloads use a logger named after the type and skip the enabled check.
            ILog l = LogManager.GetLogger(t);
            l.Error(msg);
        }

        public static void LOGE(Type t, System.Exception ex)
        {
            ILog l = LogManager.GetLogger(t);
            l.Error("Error", ex);
        }

        public static void LOGE(System.Exception ex)
        {
            if (logError.IsErrorEnabled)
            {
                logError.Error(ex);
            }
        }

        public static void LOGE(System.UnhandledExceptionEventArgs ex)
        {
            if (logError.IsErrorEnabled)
            {
                logError.Error(ex);
            }
        }

        public static void LOGI(string infor)
        {
            LOG(infor);
        }

        public static void LOGF(string infor)
        {
            LOG(infor);
        }

        public static void LOGW(string infor)
        {
            LOG(infor);
        }

        /// <summary>
        /// Any value not listed is treated like OFF. RaiseConfigurationChanged tells the
        /// repository's listeners that the level has changed.
        /// </summary>
        public static void setLogeLevel(LOG_LEVEL lev)
        {
            switch (lev)
            {
                case LOG_LEVEL.DEBUG:
                    ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Debug;
                    break;
                case LOG_LEVEL.INFO:
                    ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Info;
                    break;
                case LOG_LEVEL.WARN:
                    ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Warn;
                    break;
                case LOG_LEVEL.ERROR:
                    ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Error;
                    break;
                case LOG_LEVEL.OFF:
                    ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Off;
                    break;
                default:
                    ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Off;
                    break;
            }
            ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);

        }


        public static void LOGD(string infor)
        {
            LOG(infor);
        }

        public static void LOGM(string infor)
        {
            LOG(infor, false);
        }

        /// <summary>
        /// s1 and s2 are never filled here, so with b true the prefix is always "[][]"; LOGM passes
        /// false to log the text without it.
        /// </summary>
        private static void LOG(string infor, bool b = true)
        {
            string s1 = "";
            string s2 = "";
            string s3 = "";

            if (b)
            {
                s3 = "[" + s1 + "][" + s2 + "]" + infor;
            }
            else
                s3 = infor;

            // Only the first enabled logger in the order Debug, Warn, Fatal, Info gets the
            // message. If these loggers follow the root level, a threshold of Info disables Debug
            // but enables Warn, so the text is written at Warn. At Error the Fatal logger is used,
            // and at Off nothing is written.
            if (logDebug.IsDebugEnabled)
                logDebug.Debug(s3);
            else if (logWarn.IsWarnEnabled)
                logWarn.Warn(s3);
            else if (logFatal.IsFatalEnabled)
                logFatal.Fatal(s3);
            else if (logInfo.IsInfoEnabled)
                logInfo.Info(s3);
        }



        /// <summary>
        /// Starts at frame 1 to leave itself out and walks outward, prepending each name so the
        /// result reads from outermost to innermost: frames Send then Main give
        /// "Main()-&gt;Send()". The walk stops at the first frame whose IL offset is -1, meaning
        /// the offset is unknown. A name is skipped when it occurs anywhere in the exclusion text,
        /// not only as a whole entry. TrimEnd removes the final "-&gt;".
        /// </summary>
        public static string GetStackTraceModelName()
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            System.Diagnostics.StackFrame[] frames = st.GetFrames();
            string strESBName = "ResponseWrite,ResponseWriteError,";
            string text = string.Empty;
            string btext = string.Empty;
            for (int i = 1; i < frames.Length; i++)
            {
                if (frames[i].GetILOffset() == -1)
                {
                    break;
                }
                btext = frames[i].GetMethod().Name;
                if (!strESBName.Contains(btext))
                {
                    text = btext + "()->" + text;
                }
            }
            st = null;
            frames = null;
            btext = null;
            strESBName = null;
            return text.TrimEnd(new char[]
            {
                '-',
                '>'
            });
        }

        /// <summary>
        /// Frame 0 is this method and frame 1 is its caller, so frame 2 is the caller's caller. Any
        /// failure, such as a stack too short, is swallowed and leaves both outputs empty.
        /// </summary>
        public static void getFileName(out string s1, out string s2)
        {

            string methodName = "";
            string cla = "";
            try
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
                System.Diagnostics.StackFrame sf = st.GetFrame(2);

                System.Reflection.MethodBase methodBase = sf.GetMethod();
                methodName = methodBase.Name;
                cla = methodBase.ReflectedType.Name;
            }
            catch (Exception e)
            {

            }
            s1 = cla;
            s2 = methodName;
        }
    }
}
