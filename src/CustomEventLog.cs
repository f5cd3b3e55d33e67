#region usings

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;

#endregion

namespace TaldaZo
{

    /// <summary>
    /// This is a wrapper around the EventLog Class. It allows you to dynamically create your own
    /// event log. Use the CreateLog method from an elevated caller to create your log before
    /// calling WriteEntry and LogException from a non-elevated caller.
    /// </summary>
    public static class CustomEventLog
    {
        /// <summary>
        /// This represents the local machine. The eventlog class maintains a private event log
        /// structure layout designed to make the most of the Windows Event Viewer.
        /// </summary>
        private const string MACHINE = ".";

        /// <summary>
        /// Provides all logs names tracked by this class.
        /// </summary>
        /// <value>A collection of string objects representing each log.</value>
        public static IEnumerable<string> LogNames 
        {
            get
            {
                // Enumerates every event log registered on the local machine, not only the ones
                // held in Logs, so a log created outside this class also appears here.
                return from log in EventLog.GetEventLogs(MACHINE) select log.Log;
            }
        }

        /// <summary>
        /// This store the logs maintained by this class using the CLR EventLog wrapper.
        /// </summary>
        private static Dictionary<string, EventLog> Logs = new Dictionary<string, EventLog>();

        #region Public methods

        /// <summary>
        /// Before you can write to a log, you must call this method with elevated privileges.
        /// After this method is successfully called, you can write entries from any caller.
        /// </summary>
        /// <param name="logName">The name of the log being create. This will appear in the Event Viewer.</param>
        /// <param name="source">Some caller that is creating the log.</param>
        /// <param name="maximumKilobytes">Optionally specify the maximum allocation of log storage space. By
        /// default CLR logs have a maximum size of 511 kb.</param>
        /// <param name="action">Optionally specify the action to take if the log reaches its rolling threshold.
        /// By default, CLR logs use "EventLog.OverflowAction.OverwriteAsNeeded"</param>
        /// <param name="retentionDays">Optionally specify the number of days to keep the logs in the Event Viewer 
        /// before deleting them, if overflow action is set to OverwriteOlder.</param>
        public static void CreateLog(string logName, string source, int maximumKilobytes = 512,
                                     OverflowAction action = OverflowAction.OverwriteAsNeeded,
                                     int retentionDays = -1)
        {
            try
            {
                // The privilege check sits inside the try, so a non-administrator caller receives
                // LogCreationFailedException with AdministratorPrivilegesRequiredException as its
                // inner exception.
                if (!IsAdministrator) throw new AdministratorPrivilegesRequiredException();
                // A source that is already registered is left as it is. The EventLog API binds
                // each source to one log, so an existing source keeps writing to the log it was
                // first registered with.
                if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, logName);
                var log = new EventLog(logName, MACHINE, source);
                // EventLog accepts only 64 to 4194240 KB here. A value outside that range throws
                // and is wrapped below.
                log.MaximumKilobytes = maximumKilobytes;
                // retentionDays matters only with OverwriteOlder, where it must be 1 to 365. The
                // default of -1 combined with OverwriteOlder therefore fails and surfaces as
                // LogCreationFailedException.
                log.ModifyOverflowPolicy(action, retentionDays);
                // Later WriteEntry calls for logName in this process reuse this instance and so
                // write under source. A second CreateLog for the same name replaces it.
                Logs[logName] = log;
            }
            catch (Exception ex)
            {
                // Every failure, including the privilege check, surfaces as this one type, with
                // the cause in InnerException.
                throw new LogCreationFailedException(ex);
            }
        }

        /// <summary>
        /// Call this method to write a .NET Framework exception to a log.
        /// </summary>
        /// <param name="logName">The name of the log to write the exception to.</param>
        /// <param name="ex">The exception instance to write.</param>
        /// <param name="showPopupToUser">If this is set to true a popup will 
        /// be displayed to the user. If this is false, no popup is shown to the user.</param>
        /// <param name="showPopupToDeveloper">If this is set to true a popup will
        /// be displayed only if a debugger is attached to the process.</param>
        public static void LogException(string logName, Exception ex,
                                        Boolean showPopupToUser = false, Boolean showPopupToDeveloper = false)
        {
            // The entry is always an Error holding the indented XML text. It is written before any
            // dialog, so it is kept even when the user picks Quit and the application exits.
            WriteEntry(logName, BuildExceptionMessage(ex), EventLogEntryType.Error);

            // The dialog's Quit button returns Abort.
            if (((Debugger.IsAttached & showPopupToDeveloper) || showPopupToUser) 
                && new ThreadExceptionDialog(ex).ShowDialog() == DialogResult.Abort)
                Application.Exit();
        }

        /// <summary>
        /// Call this method to write an entry to the log.
        /// </summary>
        /// <param name="logName">The name of the log to write the exception to.</param>
        /// <param name="message">The exception instance to write.</param>
        /// <param name="entryType">The entry type to log.</param>
        public static void WriteEntry(string logName, string message, EventLogEntryType entryType = EventLogEntryType.Information)
        {
            // Without a prior CreateLog in this process, the log name itself is used as the source
            // name, and entries go to whatever log that source is registered with. If the source
            // is not registered yet, the first write tries to register it, which needs
            // administrator rights.
            if (!Logs.ContainsKey(logName))
                Logs[logName] = new EventLog { Source = logName };
            Logs[logName].WriteEntry(message, entryType);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Determines if the caller of this function is an administrator or not.
        /// </summary>
        /// <returns>True of the caller has administrative privileges, otherwise, false.</returns>
        private static bool IsAdministrator
        {
            get
            {
                try
                {
                    // True when the token's groups include the Administrators group or the local
                    // Administrator account SID. Groups that cannot be translated to a
                    // SecurityIdentifier are skipped.
                    return
                        (from reference in WindowsIdentity.GetCurrent().Groups
                         where reference.IsValidTargetType(typeof(SecurityIdentifier))
                         select new {reference, securityId = reference.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier}
                        into t
                         where (t.securityId.IsWellKnown(WellKnownSidType.AccountAdministratorSid)) ||
                               (t.securityId.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                         select new {t, flag = true}).Any();
                }
                catch (SecurityException)
                {
                    // A denied query counts as not being an administrator, so CreateLog refuses
                    // with AdministratorPrivilegesRequiredException.
                    return false;
                }
            }
        }

        /// <summary>
        /// Create an exception message with all available exception information, including
        /// all inner exception messages, if any, and a full stack trace.
        /// </summary>
        /// <param name="ex">The exception to examine.</param>
        /// <returns>A string object representing the custom exception XML that was constructed.</returns>
        private static string BuildExceptionMessage(Exception ex)
        {
            XElement exceptionRoot = BuildExceptionXElement(ex);

            using (var stringWriter = new StringWriter())
            {
                // Entitize writes line breaks inside text, such as the stack trace, as character
                // references instead of normalising them.
                var settings = new XmlWriterSettings {Indent = true, IndentChars = "  ", NewLineHandling = NewLineHandling.Entitize, NewLineChars = Environment.NewLine};
                // The writer is disposed before the StringWriter is read, so its buffered output
                // is flushed. Because the target is a string, the XML declaration it writes names
                // utf-16.
                using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
                    exceptionRoot.WriteTo(writer);

                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Create an exception message with all available exception information, including
        /// all inner exception messages, if any, and a full stack trace.
        /// </summary>
        /// <param name="ex">The exception to examine.</param>
        /// <returns>An XElement object representing the exception that was constructed.</returns>
        private static XElement BuildExceptionXElement(Exception ex)
        {
            var exceptionRoot = new XElement("Exception");
            exceptionRoot.Add(new XElement("Name", ex.GetType().FullName));
            exceptionRoot.Add(new XElement("Message", ex.Message));
            if (ex.Data.Count > 0)
            {
                var exceptionData = new XElement("Data");
                // Only string keys are written and other keys are skipped. An exception whose Data
                // holds only non-string keys still gets an empty Data element.
                foreach (string key in ex.Data.Keys.OfType<string>())
                {
                    // A key need not be an XML name (it may hold a space), so it is encoded as one.
                    exceptionData.Add(new XElement(XmlConvert.EncodeLocalName(key), ex.Data[key]));
                }
                exceptionRoot.Add(exceptionData);
            }
            // Inner exceptions nest recursively. Only the innermost exception gets a Trace, so the
            // stack traces of the outer exceptions are not written.
            if (ex.InnerException != null)
                exceptionRoot.Add(new XElement("InnerException", BuildExceptionXElement(ex.InnerException)));
            else
            {
                var stackTrace = new XElement("Trace");
                // The leading newline puts the trace on its own line. An exception that was never
                // thrown has a null StackTrace and yields just that newline.
                stackTrace.Value = Environment.NewLine + ex.StackTrace;
                exceptionRoot.Add(stackTrace);
            }
            return exceptionRoot;
        }

        #endregion

        /// <summary>
        /// This exception is raised if a caller with prvileges less than an administrator attempts
        /// to create a log.
        /// </summary>
        public class AdministratorPrivilegesRequiredException : Exception
        {
            /// <summary>
            /// Default constructor.
            /// </summary>
            public AdministratorPrivilegesRequiredException() :
                base("You must be an administrator to create an event log") {}
        }
        /// <summary>
        /// This exception is raised if the log creation throws an exception.
        /// </summary>
        public class LogCreationFailedException : Exception
        {
            /// <summary>
            /// Default constructor.
            /// </summary>
            /// <param name="innerException">The native CLR exception containing
            /// clue as to why the creation fail, e.g. NotImplementedException</param>
            public LogCreationFailedException(Exception innerException) :
                base("The log was not successfully completed.", innerException) {}
        }
    }
}
