/*
 * Keeps an in-memory list of at most 2048 text log entries that all threads share, each stamped
 * with thread id and local time, and hands them out in one drained batch. Every access to the list
 * happens under a lock on it, and any failure while logging is swallowed so callers never see it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

namespace ApnsService.Utility
{
    public static class Logger
    {
        #region Private variables

        private static List<dynamic> Logs = new List<dynamic>();

        #endregion

        public static void Log(string LogMessage)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(LogMessage))
                {
                    lock (Logs)
                    {
                        // When the list is full, the oldest entry is dropped before adding, so the
                        // 2049th call evicts the first entry.
                        if (Logs.Count >= 2048)
                            Logs.RemoveAt(0);
                        Logs.Add(Thread.CurrentThread.ManagedThreadId.ToString() + " ~ " + DateTime.Now.ToString() + " @ " + LogMessage);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static void Log(Exception ex)
        {
            try
            {
                if (ex != null)
                {
                    // Frame 1 is the caller of this method; the line number reads 0 when no symbol
                    // information is available.
                    StackFrame frame = new StackFrame(1);
                    MethodBase methodBase = frame.GetMethod();
                    int line = frame.GetFileLineNumber();
                    Log(methodBase.DeclaringType.FullName + "::" + methodBase.Name + "::" + line.ToString() + " - " + ex.ToString());
                    Log(ex.StackTrace);
                }
            }
            catch (Exception)
            {
            }
        }
        public static dynamic getLogMesg()
        {
            dynamic retval;
            lock (Logs)
            {
                // Joining and clearing happen under the same lock, so each entry is returned once;
                // an empty list yields an empty string.
                retval = string.Join("\n", Logs);
                Logs.Clear();
            }

            return retval;
        }
    }
}
