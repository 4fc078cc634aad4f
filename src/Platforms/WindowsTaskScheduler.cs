/*
 * Registers, removes and queries named tasks in the Windows Task Scheduler root folder through a
 * TaskService opened per call. The task name (sTaskName), settings and logger come from the
 * TaskScheduler base class. The set methods register with CreateOrUpdate, so a later call with the
 * same sTaskName replaces the earlier definition and no prior removal is needed. Errors are logged
 * or swallowed rather than thrown, and the query methods fall back to the current time, so callers
 * never see a failure directly.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Windows.Forms;

namespace Platforms
{
    using DateTime = System.DateTime;
    using TimeSpan = System.TimeSpan;
    
    public class WindowsTaskScheduler : TaskScheduler
    {
        public WindowsTaskScheduler(ScheduleType scheduleType) : base(scheduleType)
        {
        }

        public override void vSetScheduler(bool isStart)
        {
            try
            {
                int iScheduleStartTime;
                // The times are minutes after midnight and are later added to DateTime.Today, so a
                // value of 90 gives a trigger at 01:30 today.
                if (isStart)
                    iScheduleStartTime = schedularSettings.scheduleStartTime;
                else
                    iScheduleStartTime = schedularSettings.scheduleEndTime;

                string sDalvoniaLauncherPath = schedularSettings.dalvoniaLauncherPath;
                int iScheduleDays = schedularSettings.scheduleDays;
                tspOlogger.LogToFile("vSetScheduler Days: " + iScheduleDays.ToString(), JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);

                DaysOfWeek oDaysOfweek = new DaysOfWeek(iScheduleDays);
                // This starts as an empty flag set, and the selected days are OR-ed into it, so
                // the order of the checks below does not matter.
                DaysOfTheWeek oSchedulerDays = 0;
                // The stop task always fires every day; only the backup start task is limited to
                // the days the user picked.
                if (oDaysOfweek.IsAllDays || !isStart)
                {
                    oSchedulerDays |= DaysOfTheWeek.AllDays;
                }
                else
                {
                    if (oDaysOfweek.IsFriday) oSchedulerDays |= DaysOfTheWeek.Friday;
                    if (oDaysOfweek.IsMonday) oSchedulerDays |= DaysOfTheWeek.Monday;
                    if (oDaysOfweek.IsSaturday) oSchedulerDays |= DaysOfTheWeek.Saturday;
                    if (oDaysOfweek.IsSunday) oSchedulerDays |= DaysOfTheWeek.Sunday;
                    if (oDaysOfweek.IsThursday) oSchedulerDays |= DaysOfTheWeek.Thursday;
                    if (oDaysOfweek.IsTuesday) oSchedulerDays |= DaysOfTheWeek.Tuesday;
                    if (oDaysOfweek.IsWednesday) oSchedulerDays |= DaysOfTheWeek.Wednesday; 
                    tspOlogger.LogToFile("vSetScheduler Days: " + oSchedulerDays.ToString(), JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                }

                using (TaskService ts = new TaskService())
                {
                    //Create a new task definition and assign properties
                    TaskDefinition oTaskDefinition = ts.NewTask();
                    tspOlogger.LogToFile("vSetScheduler TaskCompatibility:" + oTaskDefinition.Settings.Compatibility.ToString(), JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
                    // set the description for the task
                    string sTaskDescr = schedularSettings.IsBranded ? schedularSettings.ProductName : "Dalvonia";
                    sTaskDescr += " Backup";
                    oTaskDefinition.RegistrationInfo.Description = sTaskDescr;
                    // An interactive token runs the task only while the user is logged on, which
                    // is why server mode registers the task a second time below.
                    oTaskDefinition.Principal.LogonType = TaskLogonType.InteractiveToken;

                    // The days passed to the constructor are overwritten on the next line; the 1
                    // is the week interval, so the trigger repeats every week.
                    WeeklyTrigger oWeeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1);
                    oWeeklyTrigger.DaysOfWeek = oSchedulerDays;
                    oWeeklyTrigger.StartBoundary = DateTime.Today.AddMinutes(iScheduleStartTime);
                    oWeeklyTrigger.Enabled = true;

                    //Add the trigger to our task definition:
                    oTaskDefinition.Triggers.Add(oWeeklyTrigger);

                    if (isStart)
                        oTaskDefinition.Actions.Add(new ExecAction(sDalvoniaLauncherPath, "-Backup", null));
                    else
                        oTaskDefinition.Actions.Add(new ExecAction(sDalvoniaLauncherPath, "-Stop", null));
                    
                    // register the task in the root folder
                    ts.RootFolder.RegisterTaskDefinition(sTaskName, oTaskDefinition, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken, null);

                    // In server mode the same definition is registered again under the System
                    // account as a service account, replacing the interactive registration above.
                    // RunLevel Highest is set only on Windows NT 6 or later, because older
                    // versions lack that setting.
                    if(schedularSettings.isServerMode)
                    {
                        if (!(Environment.OSVersion.Version.Major < 6))
                            oTaskDefinition.Principal.RunLevel = TaskRunLevel.Highest;
                        ts.RootFolder.RegisterTaskDefinition(sTaskName, oTaskDefinition, TaskCreation.CreateOrUpdate,
                            "System", null, TaskLogonType.ServiceAccount, null);
                    }
                }
            }
            catch (Exception oExp)
            {
                // Failures are logged with a Pass status, so a failed registration shows up only
                // in the log text and the caller is not told.
                tspOlogger.LogToFile("vSetScheduler Exception: " + oExp.Message, JalteTra.LogActionStatus.Pass, JalteTra.LogActionType.ConsoleAndFileLog);
            }
        }

        public override void vSetThrottleScheduler(bool isStart)
        {
            try
            {
                int iScheduleStartTime;
                if (isStart)
                    iScheduleStartTime = schedularSettings.throttleStartTime;// throttling Start Time
                else
                    iScheduleStartTime = schedularSettings.throttleEndTime;// throttling end time

                string sDalvoniaLauncherPath = schedularSettings.dalvoniaLauncherPath;
                int iScheduleDays = schedularSettings.scheduleDays;

                DaysOfWeek oDaysOfweek = new DaysOfWeek(iScheduleDays);
                // The throttle task ignores scheduleDays and is always set for every day of the
                // week.
                DaysOfTheWeek oSchedulerDays = DaysOfTheWeek.AllDays;

                using (TaskService ts = new TaskService())
                {
                    //Create a new task definition and assign properties
                    TaskDefinition oTaskDefinition = ts.NewTask();

                    string sTaskDescr = schedularSettings.IsBranded ? schedularSettings.ProductName : "Dalvonia";
                    sTaskDescr += " Throttle";
                    oTaskDefinition.RegistrationInfo.Description = sTaskDescr;
                    oTaskDefinition.Principal.LogonType = TaskLogonType.InteractiveToken;

                    // Passing AllDays here gives a daily firing at the throttle time, for example
                    // 1320 minutes giving 22:00 each day.
                    WeeklyTrigger oWeeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.AllDays, 1);
                    oWeeklyTrigger.StartBoundary = DateTime.Today.AddMinutes(iScheduleStartTime);
                    oWeeklyTrigger.Enabled = true;

                    //Add the trigger to our task definition:
                    oTaskDefinition.Triggers.Add(oWeeklyTrigger);

                    if (isStart)
                        oTaskDefinition.Actions.Add(new ExecAction(sDalvoniaLauncherPath, "-StartThrottle", null));
                    else
                        oTaskDefinition.Actions.Add(new ExecAction(sDalvoniaLauncherPath, "-EndThrottle", null));

                    // register the task in the root folder
                    ts.RootFolder.RegisterTaskDefinition(sTaskName, oTaskDefinition, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken, null);
                    // This is the same double registration as in vSetScheduler: the task is first
                    // registered for the interactive user, then replaced by a System account task
                    // when server mode is on.
                    if (schedularSettings.isServerMode)
                    {
                        if (!(Environment.OSVersion.Version.Major < 6))
                            oTaskDefinition.Principal.RunLevel = TaskRunLevel.Highest;
                        ts.RootFolder.RegisterTaskDefinition(sTaskName, oTaskDefinition, TaskCreation.CreateOrUpdate,
                            "System", null, TaskLogonType.ServiceAccount, null);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public override void vRemoveTask(string sTaskName)
        {
            // The end-time checker is stopped before the task is deleted, so no end-time check
            // keeps acting for a task that no longer exists.
            if (oEndTimeChecker != null)
                oEndTimeChecker.Stop();

            try
            {
                using (TaskService ts = new TaskService())
                {
                    // Any error from the deletion is swallowed by the empty catch, including the
                    // case of a task that was never registered, so removing is quiet even when
                    // nothing was deleted.
                    ts.RootFolder.DeleteTask(sTaskName);
                }
            }
            catch (Exception)
            {

            }
        }

        public override DateTime dtiGetSchedulerNextRun()
        {
            using (TaskService ts = new TaskService())
            {
                try
                {
                    // Any exception while reading the task, such as when the named task cannot be
                    // found, is caught and turned into DateTime.Now.
                    return ts.GetTask(sTaskName).NextRunTime;
                }
                catch (Exception)
                {
                    return DateTime.Now;
                }
            }
        }

        public override DateTime dtiGetSchedulerLastRun()
        {
            using (TaskService ts = new TaskService())
            {
                try
                {
                    // A LastRunTime of DateTime.MinValue means the task has never run, so the
                    // current time is returned instead. The task is looked up a second time to
                    // read the real value.
                    if (ts.GetTask(sTaskName).LastRunTime == DateTime.MinValue)
                        return DateTime.Now;
                    else
                        return ts.GetTask(sTaskName).LastRunTime;
                }
                catch
                {
                    // The bare catch makes every failure, not only Exception-derived ones, return
                    // the current time.
                    return DateTime.Now;
                }
            }
        }

        public override void vSetRunAtStartup()
        {
        }
    }
}
