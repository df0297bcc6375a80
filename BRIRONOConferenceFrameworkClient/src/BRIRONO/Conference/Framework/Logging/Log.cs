/*
 * Writes messages to the Windows event log under the source name stored by _Open, which should run
 * first; each public level method passes that source to the private _Log, which maps the level to
 * an entry severity.
 */
using System;
using System.Diagnostics;

namespace BRIRONO.Conference.Framework.Logging
{
  public static class Log
  {
    public static string _defLogSrc;
    public static void _Open(string defaultLogSrc)
    {
      _defLogSrc = defaultLogSrc;
    }
    private static void _Log(LogType t, string src, string msg, int evtid = 0)
    {
      try
      {
        EventLogEntryType entryType;
        // Err is checked before Warn, so a value carrying both flags is logged as Error; Diag
        // alone falls through to Information.
        if (t.HasFlag(LogType.Err))
          entryType = EventLogEntryType.Error;
        else if (t.HasFlag(LogType.Warn))
          entryType = EventLogEntryType.Warning;
        else
          entryType = EventLogEntryType.Information;
        EventLog.WriteEntry(src, msg, entryType, evtid);
        // Diag messages still reach the event log above and are also sent to an attached debugger.
        if (t.HasFlag(LogType.Diag))
          Debugger.Log(0, src, msg);
      }
      catch (Exception)
      {
        // We don't want errant logging failures to cause the whole system to fail. So we just eat any exceptions that occur here.
      }
    }
    private static void _Log(LogType t, string msg, int evtid = 0)
    {
        _Log(t, _defLogSrc, msg, evtid);
    }
    public static void Info(string msg, int evtid = 0)
    {
      _Log(LogType.Info, _defLogSrc, msg, evtid);
    }
    public static void Warn(string msg, int evtid = 0)
    {
      _Log(LogType.Warn, _defLogSrc, msg, evtid);
    }
    public static void Err(string msg, int evtid = 0)
    {
      _Log(LogType.Err, _defLogSrc, msg, evtid);
    }
    public static void Diag(string msg, int evtid = 0)
    {
      _Log(LogType.Diag, _defLogSrc, msg, evtid);
    }
  }
}
