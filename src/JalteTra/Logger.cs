using System;
using System.IO;

namespace JalteTra
{
    /// <summary>
    /// Appends time-stamped lines to the file that its LogSettings name, while logging is enabled.
    /// One lock is shared by every Logger, so loggers on many threads (and several loggers on one
    /// file) never interleave their lines.
    /// </summary>
    public class Logger
    {
        private static readonly object _oWriteLock = new object();

        public LogSettings _settings;
        private string _sName;

        public Logger(string sName, LogSettings oSettings)
        {
            _sName = sName;
            _settings = oSettings;
        }

        public void LogToFile(string sMessage)
        {
            LogToFile(sMessage, LogActionStatus.Info, LogActionType.General);
        }

        public void LogToFile(string sMessage, LogActionStatus eStatus)
        {
            LogToFile(sMessage, eStatus, LogActionType.General);
        }

        public void LogToFile(string sMessage, LogActionStatus eStatus, LogActionType eType)
        {
            vWriteLine(eStatus.ToString() + "\t" + eType.ToString() + "\t" + sMessage);
        }

        public void LogToFile_DEBUG(string sMessage)
        {
            LogToFile(sMessage, LogActionStatus.Debug, LogActionType.Debug);
        }

        public void LogError(string sMessage)
        {
            LogToFile(sMessage, LogActionStatus.Error, LogActionType.Error);
        }

        public void LogException(string sMessage)
        {
            LogToFile(sMessage, LogActionStatus.Exception, LogActionType.Exception);
        }

        public void LogException(string sMessage, Exception ex)
        {
            LogToFile(sMessage + " : " + (ex == null ? string.Empty : ex.ToString()), LogActionStatus.Exception, LogActionType.Exception);
        }

        private void vWriteLine(string sLine)
        {
            LogSettings oSettings = _settings;
            if (oSettings == null || !oSettings.LoggingEnabled || string.IsNullOrEmpty(oSettings.FilePath))
            {
                return;
            }
            string sText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + _sName + "\t" + sLine + Environment.NewLine;
            lock (_oWriteLock)
            {
                try
                {
                    string sFolder = Path.GetDirectoryName(oSettings.FilePath);
                    if (!string.IsNullOrEmpty(sFolder))
                    {
                        Directory.CreateDirectory(sFolder);
                    }
                    File.AppendAllText(oSettings.FilePath, sText);
                }
                catch (Exception)
                {
                    // A log line that cannot be written must not stop the caller.
                }
            }
        }
    }
}
