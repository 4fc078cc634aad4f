using System;
using System.IO;
using Platforms;

namespace Dalvonia.CommonTypes
{
    public partial class GlobalSettings
    {
        /// <summary>
        /// The Platforms.TaskScheduler.UpdaterFunction: refreshes the scheduler's parameters (task
        /// names, schedule and throttle times, days) from the current settings before a scheduler
        /// instance is used.
        /// </summary>
        public void vUpdateSchedulerParams()
        {
            // The shared scheduler settings are replaced only at the end, so if any step below
            // throws, the scheduler keeps its previous parameters.
            Settings oSettings = Settings.GetInstance();
            TaskSchedulerParams oParams = new TaskSchedulerParams();
            // If GetValue returns null for a task-name key, ToString throws here and nothing is
            // assigned to the scheduler.
            oParams.startBackupTaskName = oSettings.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.FeaturesSetting).ToString();
            oParams.endBackupTaskName = oSettings.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.FeaturesSetting).ToString();
            oParams.startThrottleTaskName = oSettings.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.FeaturesSetting).ToString();
            oParams.endThrottleTaskName = oSettings.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.FeaturesSetting).ToString();
            oParams.scheduleStartTime = oSettings._Configurations.ScheduleStartTime;
            oParams.scheduleEndTime = oSettings._Configurations.ScheduleEndTime;
            oParams.scheduleDays = oSettings._Configurations.ScheduleDays;
            oParams.throttleStartTime = oSettings._Configurations.ThrottleStartTime;
            oParams.throttleEndTime = oSettings._Configurations.ThrottleEndTime;
            // The launcher is the application's base directory joined with the process name plus
            // ".exe"; for example, a process name of X gives <base>\X.exe.
            oParams.dalvoniaLauncherPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Platform.PROCESSNAME + ".exe");
            oParams.isServerMode = oSettings.IsServerMode();
            oParams.userName = Environment.UserName;
            oParams.IsBranded = oSettings._brandingVars.IsBranded;
            oParams.ProductName = oSettings._brandingVars.ProductName;
            // A fresh object replaces the static settings whole, so no field carries over from an
            // earlier call.
            TaskScheduler.schedularSettings = oParams;
        }
    }
}
