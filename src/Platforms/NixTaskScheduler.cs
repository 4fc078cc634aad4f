using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Principal;

using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;

namespace Platforms
{
    /// <summary>
    /// Unix-like implementation that stores each task as a comment line "#name" followed by a cron
    /// line ending in " #name" in the current user's crontab.
    /// </summary>
    public class NixTaskScheduler : TaskScheduler
    {
        public NixTaskScheduler(ScheduleType scheduleType) : base(scheduleType)
        {
        }

        /// <summary>
        /// Replaces the user's whole crontab with sContent by passing a temp file to crontab. The
        /// temp file is deleted even if writing or the shell call throws.
        /// </summary>
        private static bool bLoadCrontab(string sContent, out string sShellOut)
        {
            string sTempFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(sTempFile, sContent);
                return ShellCmd.ExecShellCmd("crontab", sTempFile, out sShellOut);
            }
            finally
            {
                File.Delete(sTempFile);
            }
        }

        /// <summary>
        /// Holds the pieces of one crontab entry; CronExp is the five time fields and Command is
        /// appended after it.
        /// </summary>
        public struct CRONPARAMS
        {
            public string DaysOfWeek;
            public string Hour;
            public string Minute;
            public string TaskName;
            public string Command;
            public string CronExp;
        }

        public override void vSetScheduler(bool isStart)
        {
            try
            {
                int iScheduleStartTime;
                if (isStart)
                    iScheduleStartTime = schedularSettings.scheduleStartTime;
                else
                    iScheduleStartTime = schedularSettings.scheduleEndTime;

                string sDalvoniaLauncherPath = schedularSettings.dalvoniaLauncherPath;
                int iScheduleDays = schedularSettings.scheduleDays;
                tspOlogger.LogToFile("vSetScheduler Days: " + iScheduleDays.ToString(), JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                CRONPARAMS oCronParams = new CRONPARAMS();

                DaysOfWeek oDaysOfweek = new DaysOfWeek(iScheduleDays);
                oCronParams.DaysOfWeek = string.Empty;
                // A stop entry runs every day so it can end a backup that began on a selected day,
                // the same as the Windows version.
                if (oDaysOfweek.IsAllDays || !isStart)
                {
                    oCronParams.DaysOfWeek = "*";
                }
                else
                {
                    // Days are added Sunday first so the list stays in ascending cron order with 0
                    // meaning Sunday, e.g. Monday and Friday give "1,5".
                    if (oDaysOfweek.IsSunday)
                    {
                        if (oCronParams.DaysOfWeek.Length != 0) oCronParams.DaysOfWeek += ",";
                        oCronParams.DaysOfWeek += "0";
                    }
                    if (oDaysOfweek.IsMonday)
                    {
                        if (oCronParams.DaysOfWeek.Length != 0) oCronParams.DaysOfWeek += ",";
                        oCronParams.DaysOfWeek += "1";
                    }
                    if (oDaysOfweek.IsTuesday)
                    {
                        if (oCronParams.DaysOfWeek.Length != 0) oCronParams.DaysOfWeek += ",";
                        oCronParams.DaysOfWeek += "2";
                    }
                    if (oDaysOfweek.IsWednesday)
                    {
                        if (oCronParams.DaysOfWeek.Length != 0) oCronParams.DaysOfWeek += ",";
                        oCronParams.DaysOfWeek += "3";
                    }
                    if (oDaysOfweek.IsThursday)
                    {
                        if (oCronParams.DaysOfWeek.Length != 0) oCronParams.DaysOfWeek += ",";
                        oCronParams.DaysOfWeek += "4";
                    }
                    if (oDaysOfweek.IsFriday)
                    {
                        if (oCronParams.DaysOfWeek.Length != 0) oCronParams.DaysOfWeek += ",";
                        oCronParams.DaysOfWeek += "5";
                    }
                    if (oDaysOfweek.IsSaturday)
                    {
                        if (oCronParams.DaysOfWeek.Length != 0) oCronParams.DaysOfWeek += ",";
                        oCronParams.DaysOfWeek += "6";
                    }
                    tspOlogger.LogToFile("vSetScheduler Days: " + oCronParams.DaysOfWeek, JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                }

                //Create a new task definition and assign properties
                oCronParams.TaskName = sTaskName;

                // Minutes after midnight are split into cron fields through a DateTime; 1445 wraps
                // to the next day and gives "5 0".
                DateTime oStartTime = DateTime.Today.AddMinutes(iScheduleStartTime);
                oCronParams.Minute = oStartTime.Minute.ToString();
                oCronParams.Hour = oStartTime.Hour.ToString();
                // BaseDirectory ends in a separator, so appending the name and then removing its
                // extension gives the launcher path beside the app without ".exe", e.g.
                // "/opt/app/Dalvonia".
                string sDalvoniaPath = System.AppDomain.CurrentDomain.BaseDirectory;
                sDalvoniaPath += schedularSettings.IsBranded ? schedularSettings.ProductName : "Dalvonia.exe";
                sDalvoniaPath = Path.Combine(Path.GetDirectoryName(sDalvoniaPath),
                          Path.GetFileNameWithoutExtension(sDalvoniaPath));

                // The path is quoted so spaces survive. The next-run and last-run readers find the
                // cron fields by cutting at this first quote, so the command must keep starting
                // with a quote.
                if (isStart) oCronParams.Command = "\"" + sDalvoniaPath + "\" -Backup";
                else oCronParams.Command = "\"" + sDalvoniaPath + "\" -Stop";
                /*
                * m h  dom mon dow   command
                * Each crontab entry consists of 6 fields, the first 5 of which specify a time to execute 
                * the task and the last part of the string is the command you want to run. The 5 numbers specify 
                * the following:
                * minute (0-59)
                * hour (0-23)
                * day of the month
                * month (1-12) *** CANNOT BE INCLUDED IN CRON JOB AS IT WOULD ONLY WORK ON A MONTHLY BASIC
                * day of the week (0-6, where 0=Sunday)
                * 
                * For example: 5 0 * * * $HOME/backup.sh 
                * will execute the script backup.sh (in the users home directory) at 5 minutes past midnight. 
                * IMPORTANT: Always use the full path of your scripts in a cron job and make sure the scripts 
                * have been made executable (chmod 750 myfile). Here is a short list of examples:
                * 
                * * * * * * /usr/bin/perl /home/user/script.pl 
                * This will cause a perl script to run every minute via cron.
                * */
                oCronParams.CronExp = oCronParams.Minute + " " + oCronParams.Hour + 
                    " * * " + oCronParams.DaysOfWeek;

                // The entry is a "#name" comment line followed by the cron line tagged " #name".
                // vRemoveTask and the readers depend on both lines, in this order, to find and
                // check an entry.
                string sCrontabLine = Environment.NewLine + "#" + oCronParams.TaskName + Environment.NewLine +
                    oCronParams.CronExp + " " + oCronParams.Command +
                    " #" + oCronParams.TaskName + Environment.NewLine + Environment.NewLine;

                tspOlogger.LogToFile("vSetScheduler: crontabLine: " + sCrontabLine,
                    JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                //current crontab list checker and remover which will delete existing task crontab lines
                vRemoveTask(oCronParams.TaskName);

                //STEP 1) READ CURRENT USER CRONTAB
                string sShellOut = String.Empty;
                // Removing the old entry first means only one line pair per task name remains. The
                // crontab is then read again because the removal may have rewritten it.
                if (!ShellCmd.ExecShellCmd("crontab", "-l", out sShellOut))
                {
                    // A user with no crontab gets a failure whose text starts with this prefix. In
                    // that case an empty crontab is installed and the new entry is added to
                    // nothing, not treated as an error.
                    if (String.Compare(sShellOut, 0, "crontab: no crontab for", 0, "crontab: no crontab for".Length, true) == 0)
                    {
                        tspOlogger.LogToFile("vSetScheduler -> ExecShellCmd: " + sShellOut, JalteTra.LogActionStatus.Pass,
                          JalteTra.LogActionType.ConsoleAndFileLog);

                        if (!bLoadCrontab("", out sShellOut))
                        {
                            tspOlogger.LogToFile("vSetScheduler -> ExecShellCmd error: " + sShellOut, JalteTra.LogActionStatus.Pass,
                               JalteTra.LogActionType.ConsoleAndFileLog);
                            return;
                        }

                        sShellOut = String.Empty;
                    }
                    else
                    {
                        tspOlogger.LogToFile("vSetScheduler -> ExecShellCmd error: " + sShellOut,
                          JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return;
                    }
                }

                //STEP 3) ADD THE NEW TASK LINE TO THE CRONTAB IN THE TEMPORARY FILE
                //STEP 4) LOAD THE UPDATED TEMPORARY FILE INTO THE USER'S CRONTAB USING CRONTAB
                if (!bLoadCrontab(sShellOut + sCrontabLine, out sShellOut))
                {
                    tspOlogger.LogToFile("vSetScheduler -> ExecShellCmd error: " + sShellOut, JalteTra.LogActionStatus.Pass,
                        JalteTra.LogActionType.ConsoleAndFileLog);
                    return;
                }
            }
            catch (Exception oExp)
            {
                tspOlogger.LogToFile("vSetScheduler Exception: " + oExp.Message, JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
            }
        }

        /// <summary>
        /// Throttle entries always use "*" for days, so they run daily whatever scheduleDays holds.
        /// </summary>
        public override void vSetThrottleScheduler(bool isStart)
        {
            try
            {
                int iScheduleStartTime;
                if (isStart)
                    iScheduleStartTime = schedularSettings.throttleStartTime; // throttling start time
                else
                    iScheduleStartTime = schedularSettings.throttleEndTime; // throttling end time
                string sDalvoniaLauncherPath = schedularSettings.dalvoniaLauncherPath;
                int iScheduleDays = schedularSettings.scheduleDays;
                CRONPARAMS oCronParams = new CRONPARAMS();

                oCronParams.DaysOfWeek = "*";

                //Create a new task definition and assign properties
                oCronParams.TaskName = sTaskName;

                // Same conversion as the backup entry: minutes after midnight become cron minute
                // and hour fields.
                DateTime oStartTime = DateTime.Today.AddMinutes(iScheduleStartTime);
                oCronParams.Minute = oStartTime.Minute.ToString();
                oCronParams.Hour = oStartTime.Hour.ToString();
                string sDalvoniaPath = System.AppDomain.CurrentDomain.BaseDirectory;
                sDalvoniaPath += schedularSettings.IsBranded ? schedularSettings.ProductName : "Dalvonia.exe";
                sDalvoniaPath = Path.Combine(Path.GetDirectoryName(sDalvoniaPath),
                          Path.GetFileNameWithoutExtension(sDalvoniaPath));

                if (isStart) oCronParams.Command = "\"" + sDalvoniaPath + "\" -StartThrottle";
                else oCronParams.Command = "\"" + sDalvoniaPath + "\" -EndThrottle";
                oCronParams.CronExp = oCronParams.Minute + " " + oCronParams.Hour +
                    " * * " + oCronParams.DaysOfWeek;

                string sCrontabLine = Environment.NewLine + "#" + oCronParams.TaskName +
                    Environment.NewLine + oCronParams.CronExp + " " + oCronParams.Command +
                    " #" + oCronParams.TaskName + Environment.NewLine + Environment.NewLine;

                tspOlogger.LogToFile("vSetThrottleScheduler: crontabLine: " + sCrontabLine, JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                //current crontab list checker and remover which will delete existing task crontab lines
                vRemoveTask(oCronParams.TaskName);

                //STEP 1) READ CURRENT USER CRONTAB
                string sShellOut = String.Empty;
                if (!ShellCmd.ExecShellCmd("crontab", "-l", out sShellOut))
                {
                    if (String.Compare(sShellOut, 0, "crontab: no crontab for", 0, "crontab: no crontab for".Length, true) == 0)
                    {
                        tspOlogger.LogToFile("vSetThrottleScheduler -> ExecShellCmd: " + sShellOut, JalteTra.LogActionStatus.Pass,
                          JalteTra.LogActionType.ConsoleAndFileLog);

                        if (!bLoadCrontab("", out sShellOut))
                        {
                            tspOlogger.LogToFile("vSetThrottleScheduler -> ExecShellCmd error: " + sShellOut, JalteTra.LogActionStatus.Pass,
                               JalteTra.LogActionType.ConsoleAndFileLog);
                            return;
                        }

                        sShellOut = String.Empty;
                    }
                    else
                    {
                        tspOlogger.LogToFile("vSetThrottleScheduler -> ExecShellCmd error: " + sShellOut,
                          JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return;
                    }
                }
                //STEP 3) ADD THE NEW TASK LINE TO THE CRONTAB IN THE TEMPORARY FILE
                //STEP 4) LOAD THE UPDATED TEMPORARY FILE INTO THE USER'S CRONTAB USING CRONTAB
                if (!bLoadCrontab(sShellOut + sCrontabLine, out sShellOut))
                {
                    tspOlogger.LogToFile("vSetThrottleScheduler -> ExecShellCmd: " + sShellOut, JalteTra.LogActionStatus.Pass,
                        JalteTra.LogActionType.ConsoleAndFileLog);
                    return;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Deletes both lines of this task's entry and reloads the crontab. The crontab is left
        /// unchanged when the entry or its tagged second line is not found, or when crontab -l
        /// fails, including when the user has no crontab.
        /// </summary>
        public override void vRemoveTask(string sTaskName)
        {
            if (oEndTimeChecker != null)
                oEndTimeChecker.Stop();

            try
            {
                //STEP 1) READ CURRENT USER CRONTAB
                string sShellOut = String.Empty;
                if (!ShellCmd.ExecShellCmd("crontab", "-l", out sShellOut))
                {
                    tspOlogger.LogToFile("vRemoveTask -> ExecShellCmd error: " + sShellOut,
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return;
                }
                // create crontab string manipulator with the crontab
                CrontabManipulator oCrontabManip =
                    new CrontabManipulator(sShellOut);

                // get access to the start line object
                string sGotLine = oCrontabManip.GetLineBySub("#" + sTaskName);
                //the the line has found -> delete it and the second line of task if it exists
                if (sGotLine != string.Empty)
                {
                    //delete first line with comments
                    oCrontabManip.DeleteLine(sGotLine);

                    //get the next line
                    sGotLine = oCrontabManip.GetNextLine();
                    //if the second line of the task is found -> delete it
                    if (sGotLine.Contains("#" + sTaskName))
                    {
                        oCrontabManip.DeleteLine(sGotLine);
                    }
                    else
                    {
                        tspOlogger.LogToFile("vRemoveTask: Could not find the second line of task in file",
                        JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return;
                    }
                }
                else
                {
                    tspOlogger.LogToFile("vRemoveTask: No or missing task",
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return;
                }

                //STEP 2) SAVE THE CURRENT USER CRONTAB TO A TEMPORARY FILE
                string sTempFile = Path.GetTempFileName();
                try
                {
                    oCrontabManip.FlushToFile(sTempFile);

                    //STEP 3) LOAD THE UPDATED TEMPORARY FILE INTO THE USER'S CRONTAB USING CRONTAB
                    if (!ShellCmd.ExecShellCmd("crontab", sTempFile, out sShellOut))
                    {
                        tspOlogger.LogToFile("vRemoveTask -> ExecShellCmd error: " + sShellOut,
                          JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return;
                    }
                }
                finally
                {
                    File.Delete(sTempFile);
                }
            }
            catch (Exception oExp)
            {
                tspOlogger.LogToFile("vRemoveTask: Exception: " + oExp.Message, JalteTra.LogActionStatus.Pass,
                      JalteTra.LogActionType.ConsoleAndFileLog);
            }
        }

        /// <summary>
        /// Reads the cron fields of this task's entry and asks NCrontab for the next match after
        /// now. Any failure or missing entry returns DateTime.Now.
        /// </summary>
        public override DateTime dtiGetSchedulerNextRun()
        {
            try
            {
                //STEP 1) READ CURRENT USER CRONTAB
                string sShellOut = String.Empty;
                if (!ShellCmd.ExecShellCmd("crontab", "-l", out sShellOut))
                {
                    tspOlogger.LogToFile("dtiGetSchedulerNextRun -> ExecShellCmd error: " + sShellOut,
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return DateTime.Now;
                }
                // create crontab string manipulator with the crontab
                CrontabManipulator oCrontabManip =
                    new CrontabManipulator(sShellOut);

                // get access to the start line object
                string sLine = oCrontabManip.GetLineBySub("#" + sTaskName);
                if (sLine != string.Empty)
                {
                    //get the cron command
                    sLine = oCrontabManip.GetNextLine();
                    //if the second line of the task is found -> extract cron command
                    if (sLine.Contains("#" + sTaskName))
                    {
                        //extract cron command
                        int iFindIndex = sLine.IndexOf("\"") - 1;
                        string sCronParam = sLine.Substring(0, iFindIndex);
                        //Parse Cronexp
                        NCrontab.CrontabSchedule sHandler = NCrontab.CrontabSchedule.Parse(sCronParam);
                        return sHandler.GetNextOccurrence(DateTime.Now);
                    }
                    else
                    {
                        tspOlogger.LogToFile("dtiGetSchedulerNextRun: Could not find the second line of task in file",
                        JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return DateTime.Now;
                    }
                }
                else
                {
                    tspOlogger.LogToFile("dtiGetSchedulerNextRun: No or missing task",
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return DateTime.Now;
                }
            }
            catch (Exception oExp)
            {
                tspOlogger.LogToFile("dtiGetSchedulerNextRun: Exception: " + oExp.Message, JalteTra.LogActionStatus.Pass,
                      JalteTra.LogActionType.ConsoleAndFileLog);
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Cron keeps no run history, so the last run is estimated from the schedule: the latest
        /// match within the next seven days, moved back one week.
        /// </summary>
        public override DateTime dtiGetSchedulerLastRun()
        {
            try
            {
                //STEP 1) READ CURRENT USER CRONTAB
                string sShellOut = String.Empty;
                if (!ShellCmd.ExecShellCmd("crontab", "-l", out sShellOut))
                {
                    tspOlogger.LogToFile("dtiGetSchedulerLastRun -> ExecShellCmd error: " + sShellOut,
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return DateTime.Now;
                }
                // create crontab string manipulator with the crontab
                CrontabManipulator oCrontabManip =
                    new CrontabManipulator(sShellOut);

                // get access to the start line object
                string sLine = oCrontabManip.GetLineBySub("#" + sTaskName);
                if (sLine != string.Empty)
                {
                    //get the cron command
                    sLine = oCrontabManip.GetNextLine();
                    //if the second line of the task is found -> extract cron command
                    if (sLine.Contains("#" + sTaskName))
                    {
                        //extract cron command
                        int iFindIndex = sLine.IndexOf("\"") - 1;
                        string sCronParam = sLine.Substring(0, iFindIndex);
                        //Parse Cronexp
                        NCrontab.CrontabSchedule sHandler = NCrontab.CrontabSchedule.Parse(sCronParam);
                        DateTime sNow = DateTime.Now;
                        DateTime sNext7Days = sNow.AddDays(7);
                        // If no match falls in the seven-day window, dtiLast stays
                        // DateTime.MinValue, and subtracting seven days from it throws. The catch
                        // then returns Now.
                        DateTime dtiLast = new DateTime();
                        // Walks every match before now+7 days and keeps the last one. For a daily
                        // 01:30 entry this gives 01:30 six or seven days ahead, which minus seven
                        // days is the most recent 01:30.
                        for(DateTime dt = sHandler.GetNextOccurrence(sNow, sNext7Days); dt < sNext7Days; dt = sHandler.GetNextOccurrence(dt, sNext7Days))
                        {
                            dtiLast = dt;
                        }
                        TimeSpan Interval = new TimeSpan(7, 0, 0, 0);
                        return dtiLast.Subtract(Interval);
                    }
                    else
                    {
                        tspOlogger.LogToFile("dtiGetSchedulerLastRun: Could not find the second line of task in file",
                        JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return DateTime.Now;
                    }
                }
                else
                {
                    tspOlogger.LogToFile("dtiGetSchedulerLastRun: No or missing task",
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return DateTime.Now;
                }
            }
            catch (Exception oExp)
            {
                tspOlogger.LogToFile("dtiGetSchedulerLastRun: Exception: " + oExp.Message, JalteTra.LogActionStatus.Pass,
                      JalteTra.LogActionType.ConsoleAndFileLog);
                return DateTime.Now;
            }
        }

        public override void vSetRunAtStartup()
        {
            try
            {
                
                CRONPARAMS oCronParams = new CRONPARAMS();                
                //Create a new task definition and assign properties
                oCronParams.TaskName = sTaskName;
                
                // This entry keeps the ".exe" name and ignores branding, unlike the path built for
                // backup entries.
                string sDalvoniaPath = AppDomain.CurrentDomain.BaseDirectory + "Dalvonia.exe";
                oCronParams.Command = "\"" + sDalvoniaPath + "\"";
                oCronParams.CronExp = "@reboot";
                string sCrontabLine = Environment.NewLine + "#" + oCronParams.TaskName +
                    Environment.NewLine + oCronParams.CronExp + " " + oCronParams.Command + 
                    " #" + oCronParams.TaskName + Environment.NewLine + Environment.NewLine;

                tspOlogger.LogToFile("vSetRunAtStartup: crontabLine: " + sCrontabLine,
                    JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                //current crontab list checker and remover which will delete existing task crontab lines
                vRemoveTask(oCronParams.TaskName);

                //STEP 1) READ CURRENT USER CRONTAB
                string sShellOut = String.Empty;
                if (!ShellCmd.ExecShellCmd("crontab", "-l", out sShellOut))
                {
                    if (String.Compare(sShellOut, 0, "crontab: no crontab for", 0, "crontab: no crontab for".Length, true) == 0)
                    {
                        tspOlogger.LogToFile("vSetRunAtStartup -> ExecShellCmd: " + sShellOut, JalteTra.LogActionStatus.Pass,
                            JalteTra.LogActionType.ConsoleAndFileLog);

                        if (!bLoadCrontab("", out sShellOut))
                        {
                            tspOlogger.LogToFile("vSetRunAtStartup -> ExecShellCmd error: " + sShellOut, JalteTra.LogActionStatus.Pass,
                                JalteTra.LogActionType.ConsoleAndFileLog);
                            return;
                        }

                        sShellOut = String.Empty;
                    }
                    else
                    {
                        tspOlogger.LogToFile("vSetRunAtStartup -> ExecShellCmd error: " + sShellOut,
                            JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return;
                    }
                }

                //STEP 3) ADD THE NEW TASK LINE TO THE CRONTAB IN THE TEMPORARY FILE
                //STEP 4) LOAD THE UPDATED TEMPORARY FILE INTO THE USER'S CRONTAB USING CRONTAB
                if (!bLoadCrontab(sShellOut + sCrontabLine, out sShellOut))
                {
                    tspOlogger.LogToFile("vSetRunAtStartup -> ExecShellCmd: " + sShellOut, JalteTra.LogActionStatus.Pass,
                        JalteTra.LogActionType.ConsoleAndFileLog);
                    return;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// True only when both the comment line and its tagged second line exist for this task
        /// name. The cron expression itself is not checked, so any entry with this name counts.
        /// </summary>
        public override bool vIsRunAtStartup()
        {
            try
            {
                //STEP 1) READ CURRENT USER CRONTAB
                string sShellOut = String.Empty;
                if (!ShellCmd.ExecShellCmd("crontab", "-l", out sShellOut))
                {
                    tspOlogger.LogToFile("vIsRunAtStartup -> ExecShellCmd error: " + sShellOut,
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return false;
                }
                // create crontab string manipulator with the crontab
                CrontabManipulator oCrontabManip =
                    new CrontabManipulator(sShellOut);

                // get access to the start line object
                string sLine = oCrontabManip.GetLineBySub("#" + sTaskName);
                if (sLine != string.Empty)
                {
                    sLine = oCrontabManip.GetNextLine();
                    if (sLine.Contains("#" + sTaskName))
                    {
                        return true;
                    }
                    else
                    {
                        tspOlogger.LogToFile("vIsRunAtStartup: Could not find the second line of task in file",
                        JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                        return false;
                    }
                }
                else
                {
                    tspOlogger.LogToFile("vIsRunAtStartup: No or missing task",
                      JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    return false;
                }
            }
            catch (Exception oExp)
            {
                tspOlogger.LogToFile("vIsRunAtStartup: Exception: " + oExp.Message, JalteTra.LogActionStatus.Pass,
                      JalteTra.LogActionType.ConsoleAndFileLog) ;
                return false;
            }
        }
    }
}
