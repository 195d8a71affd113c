/*
 * Defines log severity levels, from OFF (0) up to DEBUG.
 */
using log4net;
using log4net.Appender;


namespace BaseLib
{
    public enum LOG_LEVEL
    {
        OFF=0,
        ERROR,
        WARN,
        INFO,
        DEBUG
    }
}
