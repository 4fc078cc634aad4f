using System;
using System.IO;
using System.Xml;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Tests that touch the Settings singleton, the files beside the assembly or the scanner's
    /// shared state run alone, one after another.
    /// </summary>
    [CollectionDefinition("SettingsFiles", DisableParallelization = true)]
    public class SettingsFilesCollection
    {
    }

    [Collection("SettingsFiles")]
    public class SettingsTests
    {
        /// <summary>
        /// The server URL the features file is expected to carry; checked against Servers,
        /// AppConfig and the loaded Config.xml.
        /// </summary>
        private const string sServerURL = "http://127.0.0.1:8765/";

        [Fact]
        public void GetInstance_LoadsFeaturesBesideAssemblyAndBuildsJobPaths()
        {
            // The job folder lies under ApplicationData, which Mono takes from XDG_CONFIG_HOME.
            string sConfigHome = Path.Combine(Path.GetTempPath(), "DalvoniaHome_" + Guid.NewGuid().ToString("N"));
            // May be null. Setting null back in the finally removes the variable again.
            string sOldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sConfigHome);
            try
            {
                // As the program starts: GetInstance, then the scheduler's LoadFeaturesXML.
                Settings oSettings = Settings.GetInstance();
                // GetInstance always returns the same object.
                Assert.Same(oSettings, Settings.GetInstance());
                Assert.True(oSettings.LoadFeaturesXML());

                string sGUID = (string)oSettings.GetValue("AppConfig:PathsGUID");
                // The job folder is the config home, three fixed folders, then the GUID, ending
                // with a separator.
                string sJobFolder = Path.Combine(sConfigHome, "Zenmevio", "Dalvonia", "Jobs", sGUID) + Path.DirectorySeparatorChar;
                Assert.Equal("{6A1F4E52-8C3D-4B7A-9E21-5D0C7B3F8A14}", sGUID);
                Assert.Equal(sJobFolder, oSettings._DalvoniaPaths.JobFolder);
                Assert.Equal(sJobFolder + "Data.xml", oSettings._DalvoniaPaths.DataXMLPath);
                // The log and online temp folders are created, not only named.
                Assert.True(Directory.Exists(oSettings._DalvoniaPaths.LogsFolder));
                Assert.True(Directory.Exists(oSettings._DalvoniaPaths.OnlineTempPath));
                Assert.Equal(sServerURL, oSettings.Servers[0].ServerURL);
                Assert.Equal(sServerURL, (string)oSettings.GetValue("AppConfig:ServerPageName", Settings.SettingsType.Application));
                Assert.False(oSettings.IsServerMode());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sOldConfigHome);
                // The variable is put back before the reload, so the singleton is rebuilt from the
                // usual location before the temporary home is deleted.
                Settings.GetInstance().LoadFeaturesXML();
                Directory.Delete(sConfigHome, true);
            }
        }

        [Fact]
        public void LoadConfigXML_WithoutArgumentTakesTheServerFromFeatures()
        {
            Settings oSettings = Settings.GetInstance();
            // The job folder is shared with every run, so this test's Config.xml goes elsewhere.
            string sOldConfig = oSettings._DalvoniaPaths.ConfigPath;
            // A fresh path that does not exist yet. The assertion below shows the load writes the
            // file when it is missing.
            string sConfig = Path.Combine(Path.GetTempPath(), "DalvoniaConfig_" + Guid.NewGuid().ToString("N") + ".xml");
            oSettings._DalvoniaPaths.ConfigPath = sConfig;
            try
            {
                Assert.True(oSettings.LoadConfigXML());
                Assert.Equal(sServerURL, oSettings._Configurations.OnlineServiceURL);
                Assert.True(oSettings.EnableAutoExclude());
                Assert.True(File.Exists(sConfig));
            }
            finally
            {
                // Put the path back even when an assertion fails.
                oSettings._DalvoniaPaths.ConfigPath = sOldConfig;
                File.Delete(sConfig);
            }
        }

        [Fact]
        public void LoadFeaturesXML_DuplicateKeyIsAFailedLoad()
        {
            Settings oSettings = Settings.GetInstance();
            // The encrypted features file beside the exe wins over the plain one.
            string sEncPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.FeaturesNameEnc);
            string sBroken = "<Features><Option name=\"AppConfig\">"
                + "<Key name=\"PathsGUID\" value=\"A\"/><Key name=\"PathsGUID\" value=\"B\"/>"
                + "</Option></Features>";
            // Written with the features key so the load decrypts and parses it.
            Assert.True(Settings.SaveSecureFile(sEncPath, oSettings._FK, sBroken));
            try
            {
                // A repeated key fails the whole load.
                Assert.False(oSettings.LoadFeaturesXML());
                // A failed load leaves the values of the earlier load in place.
                Assert.Equal("{6A1F4E52-8C3D-4B7A-9E21-5D0C7B3F8A14}", (string)oSettings.GetValue("AppConfig:PathsGUID"));
            }
            finally
            {
                // Deleted in the finally so a failure cannot leave it beside the exe for later
                // tests.
                File.Delete(sEncPath);
            }
            // Reloading after the delete brings back the features the other tests expect.
            Assert.True(oSettings.LoadFeaturesXML());
        }

        [Fact]
        public void SecureFile_ReadsBackWithItsKeyOnly()
        {
            Settings oSettings = Settings.GetInstance();
            string sPath = Path.Combine(Path.GetTempPath(), "DalvoniaSecure_" + Guid.NewGuid().ToString("N") + ".xml");
            string sData = "<UserInfo><IsAdmin>1</IsAdmin></UserInfo>";

            Assert.True(Settings.SaveSecureFile(sPath, oSettings._MK, sData));
            // The saved file does not hold the plain text.
            Assert.DoesNotContain("IsAdmin", File.ReadAllText(sPath));

            string sOutput = string.Empty;
            Assert.True(Settings.LoadSecureFile(sPath, oSettings._MK, ref sOutput));
            Assert.Equal(sData, sOutput);

            string sOther = "unchanged";
            // With another key the load fails and leaves the ref value untouched.
            Assert.False(Settings.LoadSecureFile(sPath, oSettings._SK, ref sOther));
            Assert.Equal("unchanged", sOther);
            File.Delete(sPath);
        }

        [Fact]
        public void DataXMLGenerator_TurnsPolicyIntoDataItems()
        {
            Settings oSettings = Settings.GetInstance();
            string sDir = Path.Combine(Path.GetTempPath(), "DalvoniaPolicy_" + Guid.NewGuid().ToString("N"));
            string sDocs = Path.Combine(sDir, "docs");
            string sNote = Path.Combine(sDir, "note.txt");
            Directory.CreateDirectory(sDocs);
            File.WriteAllText(sNote, "n");
            string sPolicy = Path.Combine(sDir, "Policy.xml");
            // GlobalExclude becomes the mask of custom folders. desktop 0 adds nothing. Photos and
            // Music add one item each, so Data.xml holds four items.
            File.WriteAllText(sPolicy, "<Policy><Data><GlobalExclude>.tmp;.bak</GlobalExclude><desktop>0</desktop>"
                + "<CustomItems><item>" + sDocs + "</item><item>" + sNote + "</item></CustomItems><Photos>1</Photos><Music>1</Music></Data></Policy>");
            string sDataXml = Path.Combine(sDir, "Data.xml");
            // The categories come from the SmartSelection.xml beside the exe (the job's copy of it) on an activated machine.
            string sMachineInfo = Path.Combine(sDir, "MachineInfo.xml");
            Assert.True(Settings.SaveSecureFile(sMachineInfo, oSettings._MK, "<MachineInfo><IsHasPolicy>1</IsHasPolicy></MachineInfo>"));

            DalvoniaPaths oPaths = oSettings._DalvoniaPaths;
            // Saved so the finally can put all three paths back.
            string[] arrOld = { oPaths.PolicyXMLPath, oPaths.MachineInfoPath, oPaths.Editable_SmartSelectionXMLPath };
            oPaths.PolicyXMLPath = sPolicy;
            oPaths.MachineInfoPath = sMachineInfo;
            oPaths.Editable_SmartSelectionXMLPath = oPaths.SmartSelectionXMLPath;
            try
            {
                DataXMLGenerator oGenerator = new DataXMLGenerator();
                oGenerator.vParsePolicy();
                Assert.True(oGenerator.vGenerateDataXML(sDataXml));
            }
            finally
            {
                oPaths.PolicyXMLPath = arrOld[0];
                oPaths.MachineInfoPath = arrOld[1];
                oPaths.Editable_SmartSelectionXMLPath = arrOld[2];
            }

            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sDataXml);
            XmlNodeList lstItems = xDoc.SelectNodes("Data/Item");
            Assert.Equal(4, lstItems.Count);
            XmlElement eFolder = (XmlElement)lstItems[0];
            Assert.Equal(sDocs, eFolder.GetAttribute("path"));
            Assert.Equal("1", eFolder.GetAttribute("type"));
            Assert.Equal("1", eFolder.GetAttribute("includeSub"));
            // Custom folders carry the global exclusions as masktype 2. Category items below use
            // masktype 0 with their extension lists.
            Assert.Equal("2", eFolder.GetAttribute("masktype"));
            Assert.Equal(".tmp;.bak", eFolder.GetAttribute("mask"));
            XmlElement eFile = (XmlElement)lstItems[1];
            Assert.Equal(sNote, eFile.GetAttribute("path"));
            Assert.Equal("0", eFile.GetAttribute("type"));
            Assert.False(eFile.HasAttribute("exclude"));
            XmlElement ePictures = (XmlElement)lstItems[2], eMusic = (XmlElement)lstItems[3];
            // Pictures is built from Personal plus "/Pictures", while Music uses MyMusic directly.
            Assert.Equal(new[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) },
                new[] { ePictures.GetAttribute("path"), eMusic.GetAttribute("path") });
            Assert.Equal(new[] { "0", "0" }, new[] { ePictures.GetAttribute("masktype"), eMusic.GetAttribute("masktype") });
            Assert.Contains(".jpg", ePictures.GetAttribute("mask").Split(';'));
            Assert.Contains(".mp3", eMusic.GetAttribute("mask").Split(';'));
            Directory.Delete(sDir, true);
        }
    }
}
