using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalteTra;
using Xunit;

namespace Dalvonia.Tests
{
    public class LoggerTests
    {
        private static string sTempLogPath()
        {
            return Path.Combine(Path.GetTempPath(), "DalvoniaLog_" + Guid.NewGuid().ToString("N"), "MainLog.txt");
        }

        [Fact]
        public void LogToFile_Enabled_AppendsOneLinePerCallFromManyThreads()
        {
            string sPath = sTempLogPath();
            Logger oLogger = new Logger("LanviTo", new LogSettings(true, LogActionType.LogIntoFile, sPath, true, true, false));

            // 40 concurrent calls must each yield exactly one whole line, so with the LogError
            // line the file holds 41.
            Parallel.For(0, 40, nIndex => oLogger.LogToFile("line " + nIndex, LogActionStatus.Pass, LogActionType.General));
            oLogger.LogError("broken");

            string[] arrLines = File.ReadAllLines(sPath);
            Assert.Equal(41, arrLines.Length);
            Assert.Equal(40, arrLines.Count(sLine => sLine.Contains("Pass") && sLine.Contains("line ")));
            // Each line starts with a "yyyy-MM-dd HH:mm:ss" timestamp and ends with the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d", arrLines[0]);
            Assert.EndsWith("broken", arrLines[40]);
        }

        [Fact]
        public void LogToFile_Disabled_WritesNothing()
        {
            string sPath = sTempLogPath();
            Logger oLogger = new Logger("LanviTo", new LogSettings(false, LogActionType.LogIntoFile, sPath, true, true, false));

            oLogger.LogToFile("hidden");
            oLogger.LogException("hidden", new InvalidOperationException());

            // With the first LogSettings flag false, neither plain lines nor exceptions create the
            // file.
            Assert.False(File.Exists(sPath));
        }
    }
}
