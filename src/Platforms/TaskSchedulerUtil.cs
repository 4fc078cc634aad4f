using System;
using System.Linq;
using System.Collections.Generic;

using System.Timers;

using JalteTra;//generic tracing
using System.IO;
using Microsoft.Win32.TaskScheduler;

namespace Platforms
{
    /// <summary>
    /// Wrapper for a crontab file, giving line by line access to its content
    /// </summary>
    class CrontabManipulator
    {
        private List<string> Lines;
        private bool isLoaded;
        private int nextLineIndex;
        private string CrontabsString;


        /// <summary>
        /// Initilize object with string of crontab file
        /// </summary>
        /// <param name="CrontabsStr">Crontab file as string</param>
        public CrontabManipulator(string CrontabsStr)
        {
            isLoaded = false;
            nextLineIndex = 0;
            LoadCrontabsFromString(CrontabsStr);
        }

        /// <summary>
        /// Parse the string file to lines in list
        /// </summary>
        /// <param name="CrontabsStr">Crontab file as string</param>
        private void LoadCrontabsFromString(string CrontabsStr)
        {
            // The test is on CrontabsString, which is never assigned. An empty input therefore
            // still loads as a single empty line, which RemoveEmptyLines then drops.
            if (isLoaded || CrontabsString == string.Empty)
                return;

            // Splitting only on '\n' leaves any '\r' on each line, so a CRLF blank line is not
            // removed as empty.
            string[] LinesArray = CrontabsStr.Split('\n');
            Lines = new List<string>(LinesArray);
            isLoaded = true;
            RemoveEmptyLines();
        }

        /// <summary>
        /// Get a line from the file by a substring in the line
        /// </summary>
        /// <param name="subStr">the sub string to search for in the lines</param>
        /// <returns>the line that contains the sub string</returns>
        public string GetLineBySub(string subStr)
        {
            if (subStr == string.Empty)
                return string.Empty;

            if (isLoaded)
            {
                foreach (string line in Lines)
                {
                    if (line.Contains(subStr))
                    {
                        // IndexOf returns the first equal line, so with duplicate lines the cursor
                        // follows the first copy.
                        nextLineIndex = Lines.IndexOf(line) + 1;
                        return line;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Get the next line by the index - moves the iterator down one step
        /// </summary>
        /// <returns>the next line</returns>
        public string GetNextLine()
        {
            if (!isLoaded)
                return string.Empty;

            // Throws once the cursor passes the last line. The cursor is set by the search methods
            // and by DeleteLine.
            string nextLine = Lines[nextLineIndex];
            nextLineIndex++;
            return nextLine;
        }

        /// <summary>
        /// Get by the string the line to obtain the next line
        /// </summary>
        /// <param name="line">the line before the next line</param>
        /// <returns>the lien after the given line in parameters</returns>
        public string GetNextLineAfter(string line)
        {
            if (!isLoaded || line == string.Empty)
                return string.Empty;

            int lineIndex = Lines.IndexOf(line);
            // A line that is missing, or the last line, makes this index invalid and throws.
            string nextLine = Lines[lineIndex + 1];
            nextLineIndex = lineIndex + 2;
            return nextLine;
        }


        /// <summary>
        /// Delete a certain line from the lines list
        /// </summary>
        /// <param name="line">the line to delete</param>
        public void DeleteLine(string line)
        {
            if (!isLoaded || line == string.Empty)
                return;

            int index = Lines.IndexOf(line);
            Lines.RemoveAt(index);
            // After the removal, the cursor points at the line that followed the deleted one.
            nextLineIndex = index;
        }

        /// <summary>
        /// Remove empty lines from the file
        /// </summary>
        private void RemoveEmptyLines()
        {
            if (!isLoaded)
                return;

            // Iterates over a copy because removing from the list being enumerated would throw.
            List<string> oldList = new List<string>(Lines);          
            foreach (string line in oldList)
            {
                if (line == string.Empty)
                    Lines.Remove(line);
            }
        }

        /// <summary>
        /// Flush the trasnformed crontab string to the file
        /// </summary>
        /// <param name="filePath">the path to the file to flush</param>
        public void FlushToFile(string filePath)
        {
            if (!isLoaded)
                return;

            // Writes with the platform line ending, so stripped '\n' separators are restored.
            File.WriteAllLines(filePath, Lines.ToArray());
        }
    }

    public class TaskSchedulerParams
    {
        public string startBackupTaskName;
        public string endBackupTaskName;
        public string startThrottleTaskName;
        public string endThrottleTaskName;
        public int scheduleStartTime;
        public int scheduleEndTime;
        public string dalvoniaLauncherPath;
        public int scheduleDays;
        public bool isServerMode;
        public int throttleStartTime;
        public int throttleEndTime;
        public string userName;
        public bool IsBranded;
        public string ProductName;

        public TaskSchedulerParams() { }
    }
    public class TaskScheduler
    {
        //Global variables
        public static JalteTra.Logger tspOlogger = null;
        public static TaskSchedulerParams schedularSettings;

        public event BackupEndTimeFired BackupEndTimeFiredEvent;

        //Delegates
        public delegate void BackupEndTimeFired();
        public delegate void ParamsUpdater();
        public static ParamsUpdater UpdaterFunction;

        private static TaskScheduler _StartBackupInstance;
        private static TaskScheduler _EndBackupInstance;
        private static TaskScheduler _StartThrottleInstance;
        private static TaskScheduler _EndThrottleInstance;
        private static TaskScheduler _RunAtStartup;
        private DateTime dtiBackupEndtime;

        public enum ScheduleType { StartBackupSchedule, EndBackupSchedule, StartThrottleSchedule, EndThrottleSchedule, RunAtStartupSchedule }

        public static TaskScheduler CreateScheduler(ScheduleType type)
        {
            // Picks the concrete scheduler by operating system once per schedule type.
            if (Platform.IsNixRunning())
            {
                return new NixTaskScheduler(type);
            }
            else
            {
                return new WindowsTaskScheduler(type);
            }
        }


        //Access to instances
        public static TaskScheduler StartBackupInstance
        {
            get
            {
                // Refreshes schedularSettings before any instance is created. UpdaterFunction must
                // be set first or this throws.
                UpdaterFunction();
                // Lazy singleton per schedule type. Settings changed later do not rename an
                // existing instance.
                if (_StartBackupInstance == null)
                {
                    _StartBackupInstance = CreateScheduler(ScheduleType.StartBackupSchedule);
                }
                return _StartBackupInstance;
            }
        }

        public static TaskScheduler EndBackupInstance
        {
            get
            {
                UpdaterFunction();                
                if (_EndBackupInstance == null)
                {                    
                    _EndBackupInstance = CreateScheduler(ScheduleType.EndBackupSchedule);
                }
                return _EndBackupInstance;
            }
        }

        public static TaskScheduler StartThrottleInstance
        {
            get
            {
                UpdaterFunction();                
                if (_StartThrottleInstance == null)
                {                    
                    _StartThrottleInstance = CreateScheduler(ScheduleType.StartThrottleSchedule);
                }
                return _StartThrottleInstance;
            }
        }

        public static TaskScheduler EndThrottleInstance
        {
            get
            {
                UpdaterFunction();                
                if (_EndThrottleInstance == null)
                {                    
                    _EndThrottleInstance = CreateScheduler(ScheduleType.EndThrottleSchedule);
                }
                return _EndThrottleInstance;
            }
        }

        public static TaskScheduler RunAtStartupInstance
        {
            get
            {
                UpdaterFunction();                
                if (_RunAtStartup == null)
                {
                    _RunAtStartup = CreateScheduler(ScheduleType.RunAtStartupSchedule);
                }
                return _RunAtStartup;
            }
        }
        


        //Variables         
        public string sTaskName = String.Empty;
       
        
        //Basic Creator
        protected TaskScheduler(ScheduleType scheduleType)
        {
            // Needs schedularSettings to be non-null. The startup task name is fixed apart from
            // the branding replacement below.
            if (scheduleType == ScheduleType.StartBackupSchedule)
                sTaskName = schedularSettings.startBackupTaskName;
            else if (scheduleType == ScheduleType.EndBackupSchedule)
                sTaskName = schedularSettings.endBackupTaskName;
            else if (scheduleType == ScheduleType.StartThrottleSchedule)
                sTaskName = schedularSettings.startThrottleTaskName;
            else if (scheduleType == ScheduleType.EndThrottleSchedule)
                sTaskName = schedularSettings.endThrottleTaskName; 
            else
                sTaskName = "Dalvonia Run At Startup";

            if (schedularSettings.IsBranded == true)
            {
                // Branded builds swap the product name into every task name, the fixed startup
                // name included.
                sTaskName = sTaskName.Replace("Dalvonia", schedularSettings.ProductName);
            }
        }
       
        //Server function to indicate when client should close        
        public void vStartEndTimeChecker()
        {
            //Get current backup end time
            int MinFuture = 3; // We need 3 minute time gap before sending signal to client

            // The deadline is measured from now, 3 minutes ahead.
            dtiBackupEndtime = DateTime.Now.AddMinutes(MinFuture);

            //Start timer that will check every minute if sheduled time has arrived
            oEndTimeChecker = new System.Timers.Timer();
            // 60,000 ms, one check per minute.
            oEndTimeChecker.Interval = 1 * 60 * 1000;
            oEndTimeChecker.Elapsed += new ElapsedEventHandler(oEndTimeChecker_Elapsed);
            oEndTimeChecker.Enabled = true;
        } 

        public System.Timers.Timer oEndTimeChecker;  //We need to write remaining files before ending backup activity.
                              //So on server we are appending a few more minutes to stop time and then
                              //starting this timer to check if quite time has arrived
        void oEndTimeChecker_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Fires once after the deadline, then the timer is stopped. There must
            // be a subscriber or the call throws.
            if (DateTime.Now > dtiBackupEndtime) //Time to inform client that backup has stopped
            {
                ((System.Timers.Timer)sender).Stop();
                BackupEndTimeFiredEvent();             
            }            
        }

        public virtual void vSetScheduler(Boolean isStart)
        {
            
        }

        public virtual void vSetThrottleScheduler(Boolean isStart)
        {
           
        }

        public virtual void vRemoveTask( String sTaskName)
        {
           
        }

        /// <summary>
        /// Base placeholder. Platform subclasses are expected to report real run times.
        /// </summary>
        public virtual DateTime dtiGetSchedulerNextRun()
        {
            return DateTime.Now;
        }

        public virtual DateTime dtiGetSchedulerLastRun()
        {
            return DateTime.Now;
        }

        public virtual void vSetRunAtStartup()
        {
        }

        public virtual Boolean vIsRunAtStartup()
        {
            return false;
        }
    }

   
}
