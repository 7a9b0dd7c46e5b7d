/*
 * Routes messages to three log4net loggers (info, error and MQTT traffic) and deletes dated log
 * folders that are too old. The static constructor resolves the loggers, starts a daily timer and
 * runs one cleanup pass at once, so the first use of any member triggers that pass. The timer, the
 * constructor and ForceCleanupOldLogs all share CleanupOldLogs.
 */
using System;
using System.IO;
using System.Timers;
using log4net;
using Newtonsoft.Json.Linq;
using System.Globalization;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]

public class Logger
{
    /// <summary>
    /// Resolved by name, so their levels and appenders come from the matching logger entries in
    /// log4net.config, which the assembly attribute above loads.
    /// </summary>
    private static readonly ILog loginfo;
    private static readonly ILog logerror;
    private static readonly ILog logmqtt;
    private static readonly Timer cleanupTimer;
    private const int MAX_DAYS = 7;  // 删除大于7天的日志
    /// <summary>
    /// Relative path, resolved against the process's current directory; cleanup expects
    /// Log/&lt;type&gt;/yyyyMMdd folders underneath.
    /// </summary>
    private const string LOG_BASE_PATH = "Log";

    static Logger()
    {
        loginfo = LogManager.GetLogger("loginfo");
        logerror = LogManager.GetLogger("logerror");
        logmqtt = LogManager.GetLogger("logmqtt");

        try
        {
            // 初始化清理定时器（24小时检查一次）
            cleanupTimer = new Timer(24 * 60 * 60 * 1000);
            // The interval works out to 86,400,000 ms, and Elapsed repeats on a thread-pool thread
            // because AutoReset defaults to true.
            cleanupTimer.Elapsed += CleanupOldLogs;
            cleanupTimer.Start();

            // 立即执行一次清理
            CleanupOldLogs(null, null);
        }
        catch (Exception ex)
        {
            WriteError("Failed to initialize logger cleanup timer", ex);
        }
    }

    public static void WriteInfo(string info)
    {
        if (loginfo.IsInfoEnabled)
        {
            loginfo.Info(info);
        }
    }

    public static void WriteMqtt(string info)
    {
        if (logmqtt.IsInfoEnabled)
        {
            logmqtt.Info(info);
        }
    }

    public static void WriteError(string error)
    {
        if (logerror.IsErrorEnabled)
        {
            logerror.Error(error);
        }
    }

    public static void WriteError(string info, Exception ex)
    {
        if (logerror.IsErrorEnabled)
        {
            logerror.Error(info, ex);
        }
    }

    private static void CleanupOldLogs(object sender, ElapsedEventArgs e)
    {
        try
        {
            if (!Directory.Exists(LOG_BASE_PATH))
                return;

            // 获取所有日志类型目录
            string[] logTypes = { "LogError", "LogInfo", "LogMqtt" };

            // Example: a pass run at 14:00 has a cutoff of 14:00 seven days earlier. A folder
            // named for that day parses to midnight, which is earlier still, so folders seven or
            // more days old are deleted.
            DateTime cutoffDate = DateTime.Now.AddDays(-MAX_DAYS);

            foreach (string logType in logTypes)
            {
                string typePath = Path.Combine(LOG_BASE_PATH, logType);
                if (!Directory.Exists(typePath))
                    continue;

                // 获取该类型下的所有日期目录
                string[] dateDirs = Directory.GetDirectories(typePath);
                foreach (string dateDir in dateDirs)
                {
                    string dirName = Path.GetFileName(dateDir);
                    // Only exact eight-digit yyyyMMdd names qualify; any other folder is skipped
                    // and kept.
                    if (DateTime.TryParseExact(dirName, "yyyyMMdd",
                        null, DateTimeStyles.None, out DateTime logDate))
                    {
                        if (logDate < cutoffDate)
                        {
                            try
                            {
                                // Recursive delete; the inner try lets one folder fail without
                                // stopping the rest of the pass.
                                Directory.Delete(dateDir, true);
                                WriteInfo($"Deleted old log directory: {dateDir}");
                            }
                            catch (Exception ex)
                            {
                                WriteError($"Failed to delete log directory: {dateDir}", ex);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteError("Error during log cleanup", ex);
        }
    }

    public static void ForceCleanupOldLogs()
    {
        CleanupOldLogs(null, null);
    }

    public static void Shutdown()
    {
        if (cleanupTimer != null)
        {
            cleanupTimer.Stop();
            cleanupTimer.Dispose();
        }
    }
}
