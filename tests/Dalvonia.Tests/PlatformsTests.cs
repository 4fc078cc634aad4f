using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Platforms;
using Xunit;

namespace Dalvonia.Tests
{
    public class PlatformsTests
    {
        /// <summary>
        /// Every call makes a new directory whose name includes a GUID, so parallel tests and
        /// repeated runs never share files. These directories are not deleted.
        /// </summary>
        private static string sTempDir()
        {
            string sDir = Path.Combine(Path.GetTempPath(), "DalvoniaPlatforms_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        [Fact]
        public void GenerateAutoExcludeXML_WritesRulesForThisMachine()
        {
            string sDir = sTempDir();
            // This is static state on AutoExclude. Pointing it into the temp directory keeps the
            // generated file away from a real job folder.
            AutoExclude.neededPaths.AutoExcludeXMLPath = Path.Combine(sDir, "AutoExclude.xml");
            // The template beside the exe, loaded as activation loads it, with the tokens a template may hold.
            XmlDocument oTemplate = new XmlDocument();
            oTemplate.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoExclude.xml"));
            // The trailing slash decides the type. In the output, paths ending in "/" get type 1,
            // and the file path without one gets type 0. The Desc element comes back as an
            // attribute.
            oTemplate.DocumentElement.InnerXml += "<Item><Path>$$P_APPDATA$$</Path><Desc>App data</Desc></Item>"
                + "<Item><Path>$$CACHE_DIR$$/</Path></Item>"
                + "<Item><Path>" + sDir + "/skip/</Path></Item>"
                + "<Item><Path>" + sDir + "/a.tmp</Path></Item>";

            Assert.True(AutoExclude.GenerateAutoExcludeXML(oTemplate, AutoExclude.neededPaths.AutoExcludeXMLPath));

            XElement[] arrItems = XDocument.Load(AutoExclude.neededPaths.AutoExcludeXMLPath).Root.Elements("Item").ToArray();
            string sHome = Environment.GetEnvironmentVariable("HOME");
            // The template's own entries come first, then the appended items in order. The tokens
            // expand to the application-data folder plus "/" and to HOME + "/.cache/".
            Assert.Equal(new[] { "/proc/", "/sys/", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/", sHome + "/.cache/", sDir + "/skip/", sDir + "/a.tmp" },
                arrItems.Select(oItem => (string)oItem.Attribute("path")));
            Assert.Equal(new[] { "1", "1", "1", "1", "1", "0" }, arrItems.Select(oItem => (string)oItem.Attribute("type")));
            Assert.All(arrItems, oItem => Assert.Equal("1", (string)oItem.Attribute("exclude")));
            Assert.Equal("App data", (string)arrItems[2].Attribute("Desc"));
        }

        [Fact]
        public void IsFileHidden_DotNamesAreHiddenOnUnix()
        {
            // A leading dot in the last name makes the path hidden, with or without a trailing
            // slash.
            Assert.True(FileSystem.IsFileHidden("/home/u/.bashrc", true));
            Assert.True(FileSystem.IsFileHidden("/home/u/.config/", false));
            Assert.False(FileSystem.IsFileHidden("/home/u/notes.txt", true));
        }

        [Fact]
        public void JunctionPoint_FollowsSymlinksOnly()
        {
            string sDir = sTempDir();
            Directory.CreateDirectory(Path.Combine(sDir, "real"));
            string sLink = Path.Combine(sDir, "link");
            // The link target is relative. The test waits for ln to exit so that the link exists
            // before it is resolved.
            System.Diagnostics.Process oLn = System.Diagnostics.Process.Start("ln", "-s real \"" + sLink + "\"");
            oLn.WaitForExit();
            string sTarget = string.Empty;

            Assert.True(JunctionPoint.IsJunctionTarget(sLink, ref sTarget));
            // The relative target "real" must come back resolved against the link's directory.
            Assert.Equal(Path.Combine(sDir, "real"), sTarget);
            // A plain directory is not a link, so it gives an empty target.
            Assert.Equal(string.Empty, JunctionPoint.GetTarget(Path.Combine(sDir, "real"), true));
        }
    }
}
