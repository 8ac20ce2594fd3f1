/*
 * Defines the abstract logging base that util code reaches through the static Instance. A subclass
 * supplies Initialize, write and the full six-argument perr, and the helpers here map onto them.
 */
namespace util
{
public abstract class logger
{
    public static logger Instance { get; private set; }

    /// <summary>
    /// Lower numbers are more severe, with ALLWAYS at 0 ranking above EMERGENCY.
    /// </summary>
    public enum severity {
        ALLWAYS=     0,
        EMERGENCY=   1,  /* system is unusable                       */
        ALERT=       2,  /* action must be taken immediately         */
        CRITICAL=    3,  /* critical conditions                      */
        ERROR=       4,  /* error conditions                         */
        WARNING=     5,  /* warning conditions                       */
        NOTICE=      6,  /* normal but significant condition         */
        INFO=        7,  /* informational                            */
        DEBUG=       8   /* debug-level messages                     */
    };

    /// <summary>
    /// Initialize runs before Instance is assigned, so the most recently constructed logger becomes
    /// Instance and one whose Initialize throws never does. Initialize also runs before the body of
    /// the derived constructor.
    /// </summary>
    public logger(string log_dir)
    {
        Initialize(log_dir);
        Instance = this;
    }

    public void err(string message)
    {
        write(severity.ERROR, message);
    }

    public void warn(string message)
    {
        write(severity.WARNING, message);
    }

    public void notice(string message)
    {
        write(severity.NOTICE, message);
    }

    public void info(string message)
    {
        write(severity.INFO, message);
    }

    public void debug(string message)
    {
        write(severity.DEBUG, message);
    }

    /// <summary>
    /// The short perr overloads pass null for bt and filehead and an empty info when none is given.
    /// They pass false for sync and send_mem_log unless those are supplied.
    /// </summary>
    public void perr(string id, string info, string bt)
    {
        perr(id, info, bt, null, false, false);
    }

    public void perr(string id, string info, bool sync, bool send_mem_log)
    {
        perr(id, info, null, null, sync, send_mem_log);
    }

    public void perr(string id, string info)
    {
        perr(id, info, null, null, false, false);
    }

    public void perr(string id, bool sync, bool send_mem_log)
    {
        perr(id, "", null, null, sync, send_mem_log);
    }

    public void perr(string id, bool sync)
    {
        perr(id, "", null, null, sync, false);
    }

    public void perr(string id)
    {
        perr(id, "", null, null, false, false);
    }

    public abstract void Initialize(string log_dir);
    public abstract void write(severity severity, string message);
    public abstract void perr(string id, string info, string bt, string filehead, bool sync, bool send_mem_log);
}; /* logger */

} // ns util
