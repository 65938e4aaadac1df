/*
 * Holds one log entry's context, message and level, plus a duplicate-avoidance flag and timestamp.
 * Every property is a plain settable field, except InstanceId, which reads GlobalData on each
 * access.
 */
using System;
using GlobalLogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Pelridex.Shared.Infrastructure.Commands;

public class AddLogCommand
{
    private string _context;
    private string _message;
    private GlobalLogLevel _logLevel;
    /// <summary>
    /// True only when IntConstants.ahf(1) returns nonzero; the AvoidDupes setter can override it.
    /// </summary>
    private bool _avoidDupes = IntConstants.ahf(1) != 0;

    public string Context
    {
        get => _context;
        set => _context = value;
    }

    public string Message
    {
        get => _message;
        set => _message = value;
    }

    public GlobalLogLevel LogLevel
    {
        get => _logLevel;
        set => _logLevel = value;
    }

    public Guid InstanceId => GlobalData.InstanceId;

    public bool AvoidDupes
    {
        get { return _avoidDupes; }
        set { _avoidDupes = value; }
    }

    /// <summary>
    /// Set in UTC when the instance is constructed, unless At is later assigned.
    /// </summary>
    DateTime _at = DateTime.UtcNow;
    public DateTime At
    {
        get { return _at; }
        set { _at = value; }
    }
}
