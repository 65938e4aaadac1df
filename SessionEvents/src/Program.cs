/*
 * A command-line shim that appends one pipe-separated session event line to a shared events file.
 * The first argument picks logon, unlock or logoff, the --target and --when options supply the
 * target and time, and an install id is added when one can be read. A named mutex keeps writers in
 * separate processes from interleaving. The exit code reports the outcome: 0 when the line is
 * written or the workstation is locked, 1 for no arguments, 2 for an unknown event, 3 for a mutex
 * timeout and 5 for an unexpected error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Pelridex.SessionEvents;

static class Program
{
    /// <summary>
    /// The Local\ prefix places the mutex in the current session's namespace.
    /// </summary>
    const string SingleInstanceKey = @"Local\PELRIDEX_SessionEvt";

    [DllImport("user32.dll")] static extern IntPtr LockWorkStation();

    static int Main(string[] args)
    {
        try
        {
            var argv = args ?? Array.Empty<string>();
            if (argv.Length == 0)
                return 1;

            // A null first argument stays null and fails the check below with code 2.
            var eventName = argv[0]?.Trim().ToLowerInvariant();

            if (eventName != "logon" && eventName != "unlock"
                && eventName != "logoff")
            {
                return 2;
            }

            if (eventName == "logon")   eventName = "session.logon";
            else if (eventName == "unlock")  eventName = "session.unlock";
            else                        eventName = "session.logoff";

            var target = ResolveArgValue(argv, "--target", "-t", "/target");

            // An empty value such as --target= locks the workstation instead of logging, while a
            // missing option gives null, which is written as an empty target field.
            if (target == "")
            {
                LockWorkStation();
                return 0;
            }

            // A missing or unparsable value falls back to the current UTC time.
            var when = ParseUtcTimestamp(ResolveArgValue(argv, "--when", "-w", "when"));
            var eventsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"PELRIDEX\events\session.jsonl");

            string? installId = null;
            // If the install id cannot be read, the line is written without that field.
            try { InstallId.TryGet(out installId); } catch { }

            var timestamp = when.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
            // For example, logon with target console gives Session.logon|console|timestamp, with
            // |installId appended when there is one.
            var line = installId is { Length: > 0 }
                ? $"{CapitalizeFirst(eventName)}|{target}|{timestamp}|{installId}{Environment.NewLine}"
                : $"{CapitalizeFirst(eventName)}|{target}|{timestamp}{Environment.NewLine}";

            var utf8NoBom = new UTF8Encoding(false);

            using var mutex = new Mutex(false, SingleInstanceKey);
            // Waits up to 5 seconds for another instance to finish, then exits with 3 without
            // writing; an abandoned mutex throws AbandonedMutexException, which ends in code 5.
            if (!mutex.WaitOne(TimeSpan.FromMilliseconds(5000)))
                return 3;

            try
            {
                // Up to three tries, 100 ms apart; an IOException on the third try is not caught
                // by the filter, reaches the outer catch and yields code 5.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        // WriteThrough together with Flush(true) pushes the bytes to disk before
                        // returning, and FileShare.ReadWrite lets other processes keep the file
                        // open.
                        using var stream = new FileStream(
                            eventsFilePath,
                            FileMode.Append,
                            FileAccess.Write,
                            FileShare.ReadWrite,
                            8192,
                            FileOptions.WriteThrough);

                        var bytes = utf8NoBom.GetBytes(line);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                        break;
                    }
                    catch (IOException) when (attempt < 2)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                // A failure while releasing is swallowed so that it cannot replace the exit code.
                try { mutex.ReleaseMutex(); } catch { }
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Failures go to a shim log beside the program, together with the raw arguments.
            Log(ex.ToString(), args);
            return 5;
        }
    }

    static void Log(string text, string[]? args)
    {
        try
        {
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                       "PELRIDEX_SessionEvt_shim.log");
            var msg = $"[{DateTime.UtcNow:O}] args=[{string.Join(",", args ?? Array.Empty<string>())}]\n{text}\n{Environment.NewLine}";
            File.AppendAllText(logPath, msg);
        }
        catch {}
    }

    // --- helpers ---

    internal static string CapitalizeFirst(string str)
    {
        // Null or empty input is returned unchanged; otherwise only the first character is
        // upper-cased, so session.logon becomes Session.logon.
        if (string.IsNullOrEmpty(str)) return str;
        var head = char.ToUpperInvariant(str[0]);
        return head + str.Substring(1);
    }

    internal static string? ResolveArgValue(string[] args, params string[] names)
    {
        if (args == null || args.Length == 0)
            return null;

        // Scanning starts at index 1 because index 0 holds the event name; both "name value" and
        // "name=value" forms match, case-insensitively.
        for (int i = 1; i < args.Length; i++)
        {
            var arg = args[i] ?? "";
            foreach (var name in names)
            {
                if (arg.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // A name given as the last argument has no value, so the search goes on: logon
                    // -t returns null.
                    if (i + 1 < args.Length)
                        return args[i + 1];
                    continue;
                }

                if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // For -t=abc with name -t, idx is 3 and the value is abc.
                    var idx = name.Length + 1;
                    return arg.Substring(idx, arg.Length - idx);
                }
            }
        }

        return null;
    }

    internal static DateTime ParseUtcTimestamp(string? when)
    {
        if (string.IsNullOrWhiteSpace(when))
            return DateTime.UtcNow;

        // Input carrying Z or an offset is converted to UTC: 10:00+02:00 gives 08:00 UTC.
        if (DateTimeOffset.TryParse(when,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.RoundtripKind,
                                    out var dtOffset))
        {
            return dtOffset.UtcDateTime;
        }

        return DateTime.UtcNow;
    }
}
