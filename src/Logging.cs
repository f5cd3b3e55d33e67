/*
 * Appends one line per call to a log file in the local application data folder, naming the
 * caller's source file and line. The path is set lazily on first use, and setting it deletes any
 * existing file, so each run starts a fresh log.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace TaldaZo
{
    public class Logging
    {

        private static string LogFilename;

        public static void InitializeLogging()
        {
            string specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            LogFilename = Path.Combine(specialFolder, @"ExceptionTrace.log");

            File.Delete(LogFilename);
        }
        public static void LogException()
        {
            if (LogFilename == null)
                InitializeLogging();

            // Frame 1 is the calling method; its file and line come from debug symbols, so without
            // them the file name is blank and the line is 0.
            StackFrame callStack = new StackFrame(1, true);

            string logFileName = callStack.GetFileName();
            string lineNum = callStack.GetFileLineNumber().ToString();

            string exceptionDump = string.Concat("Exception occurred at: ", logFileName, " line# ", lineNum, "\r\n");

            StreamWriter exceptionFile = File.AppendText(LogFilename);
            if (exceptionFile != null)
            {
                exceptionFile.Write(exceptionDump);
                exceptionFile.Flush();
                exceptionFile.Close();
            }
        }

        public static void LogException(string s)
        {
            if (LogFilename == null)
                InitializeLogging();

            StackFrame callStack = new StackFrame(1, true);

            string logFileName = callStack.GetFileName();
            string lineNum = callStack.GetFileLineNumber().ToString();

            // s follows the line number with no separator.
            string exceptionDump = string.Concat("Exception occurred at: ", logFileName, " line# ", lineNum, s, "\r\n");

            StreamWriter exceptionFile = File.AppendText(LogFilename);
            if (exceptionFile != null)
            {
                exceptionFile.Write(exceptionDump);
                exceptionFile.Flush();
                exceptionFile.Close();
            }
        }
    }
}
