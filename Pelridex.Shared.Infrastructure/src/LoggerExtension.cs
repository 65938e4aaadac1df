/*
 * Extension methods that turn troubleshooting, method-entry, method-exit and error messages into
 * AddLogCommand objects and send them through an ILogCommandBus. Each method catches and drops any
 * exception, so logging cannot break the caller. The first three send at Debug level, and only
 * when a bus is given and GlobalData.EnableTroubleshoot is set. LogException sends at Error level
 * whenever a bus is given.
 */
using System;
using System.Runtime.CompilerServices;

namespace Pelridex.Shared.Infrastructure;
using Microsoft.Extensions.Logging;
using RepositoryServices;
using Commands;

public static class LoggerExtension
{
    /// <summary>
    /// An entry is sent only when a bus is given and troubleshooting is enabled globally; otherwise
    /// nothing is recorded. With writeToConsole the message is also written to the console.
    /// </summary>
    public static void LogTroubleshoot(this ILogger logger, string message, string className = null,
        string methodName = null, ILogCommandBus? commandBus = null, bool avoidDupes = false, bool writeToConsole = false)
    {
        try
        {
            if (writeToConsole)
            {
                // Console output does not depend on the bus or on the troubleshoot flag.
                Console.WriteLine(message);
            }

            if (commandBus != null && GlobalData.EnableTroubleshoot)
            {
                // The returned task is not awaited, so the catch covers only exceptions thrown
                // before the call returns. In Context, null parts concatenate as empty: className
                // "Orders" with no methodName gives "Orders.", and both null give ".".
                commandBus.AddLogCommandAsync(new AddLogCommand
                {
                    Context = className + "." + methodName,
                    LogLevel = LogLevel.Debug,
                    Message = message,
                    AvoidDupes = avoidDupes
                });
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>
    /// Records "Enter: Class.Method" under the same bus and flag gate as LogTroubleshoot.
    /// </summary>
    public static void Enter(this ILogger logger, string className = null, string methodName = null,
        ILogCommandBus? logCommandBus = null, bool avoidDupes = false)
    {
        try
        {
            if (logCommandBus != null && GlobalData.EnableTroubleshoot)
            {
                logCommandBus.AddLogCommandAsync(new AddLogCommand
                {
                    Context = className + "." + methodName,
                    LogLevel = LogLevel.Debug,
                    Message = "Enter: " + className + "." + methodName,
                    AvoidDupes = avoidDupes
                });
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>
    /// Records "Exit: Class.Method"; paired with Enter, this brackets a method's run in the log.
    /// </summary>
    public static void Exit(this ILogger logger, string className = null, string methodName = null,
        ILogCommandBus? logCommandBus = null, bool avoidDupes = false)
    {
        try
        {
            if (logCommandBus != null && GlobalData.EnableTroubleshoot)
            {
                logCommandBus.AddLogCommandAsync(new AddLogCommand
                {
                    Context = className + "." + methodName,
                    LogLevel = LogLevel.Debug,
                    Message = "Exit: " + className + "." + methodName,
                    AvoidDupes = avoidDupes
                });
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>
    /// Unlike the other methods, this one is not gated by EnableTroubleshoot, and avoidDupes
    /// defaults to true.
    /// </summary>
    public static void LogException(this ILogger logger, string message, Exception? ex = null,
        string? className = null, string? methodName = null, ILogCommandBus? logCommandBus = null, bool avoidDupes = true)
    {
        try
        {
            if (logCommandBus != null)
            {
                var logCommand = new AddLogCommand
                {
                    Context = className + "." + methodName,
                    LogLevel = LogLevel.Error,
                    Message = message,
                    AvoidDupes = avoidDupes
                };
                if (ex != null)
                {
                    // With an exception, the message gains the GlobalData Tid, Eid and Mid values
                    // and the exception's ToString text, e.g. "Save failed - Tid: ..., Eid: ...,
                    // Mid: ... - System.IO.IOException: ...".
                    logCommand.Message = $"{logCommand.Message} - Tid: {GlobalData.Tid}, Eid: {GlobalData.Eid}, Mid: {GlobalData.Mid} - {ex}";
                }
                logCommandBus.AddLogCommandAsync(logCommand);
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }
}
