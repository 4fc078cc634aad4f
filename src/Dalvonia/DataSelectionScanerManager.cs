using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;

using LanreNor;
using Ionic.Zip;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Xml;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using static Platforms.SmartSelectionData;


namespace Dalvonia
{
    public class DataSelectionScanerManager
    {
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        public event SharedEvents.ActionProgressDelegate _actionProgress;

        private Scanner dataSelectionScaner;
        private Settings _settingsObj = Settings.GetInstance();
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();

        
        Dictionary<string, long> _SizeFilter = new Dictionary<string,long>();


        Thread othreadDesktop;
        Thread othreadPhotos;
        Thread othreadMusic;
        Thread othreadVideos;
        Thread othreadFinancial;
        Thread othreadOffice;
        Thread othreadBooks;
        Thread othreadBookmarks;
        Thread othreadDocuments;
        Thread othreadMail;
        Thread othreadFilesFolders;
        Thread othreadColdStorage;
        Thread othreadCSSDesktop;
        Thread othreadCSSDocs;
        Thread othreadCSSMail;
        Thread othreadCSSOffice;
        Thread othreadCSSPictures;
        Thread othreadCSSMusic;
        Thread othreadCSSVideos;
        Thread othreadCSSBooks;
        Thread othreadCSSBookmarks;
        Thread othreadCSSFinc;
        
        volatile int _counter = 0;
        DalvoniaDataManager _dalvoniaDataMan = new DalvoniaDataManager();

        public DataSelectionScanerManager(bool isSSColdStorage)
        {
            UpdateFilters();
            dataSelectionScaner = new Scanner();
            dataSelectionScaner.BLExts = _settingsObj.GetForcedBlockLevelExts();
            Scanner.IsSSColdStorage = isSSColdStorage;
            if (CoreStaticMembers.oVersioningManager != null)
            {
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }
            dataSelectionScaner._actionError += new SharedEvents.ActionErrorDelegate(dataSelectionScaner__actionError);
            dataSelectionScaner._actionComplete += new SharedEvents.ActionCompeleteDelegate(dataSelectionScaner__actionComplete);
            dataSelectionScaner._actionProgress += new SharedEvents.ActionProgressDelegate(dataSelectionScaner__actionProgress);
        }

        /// <summary>
        /// signal the Completion of the Scanners
        /// </summary>
        /// <returns></returns>
        public bool IsAllScanersCompleted()
        {  
            // The count goes up once per started scan and down once per finished scan. Stop resets
            // it to zero.
            if(_counter == 0)
            {
                Debug.Print("Counter: "+_counter.ToString());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the static abort event before aborting the threads, so any scan that is polling the
        /// event can stop on its own. The counter is forced to zero, so IsAllScanersCompleted
        /// reports true even if a thread is still unwinding.
        /// </summary>
        public void Stop()
        {
            Debug.Print("--- DataSelectionScanerManager.Stop ->  SET AbortScanner Signal s_EvtAbortScanning (Should stop scanning).");
            Scanner.s_EvtAbortScanning.Set();

            // The try block covers the whole sequence, so an exception from one Abort call skips
            // aborting every thread listed after it.
            try
            {
                Console.WriteLine("DataSelectionScanerManager==> Stop..");

                _counter = 0;

                if (othreadDesktop != null)
                    othreadDesktop.Abort();

                if (othreadPhotos != null)
                    othreadPhotos.Abort();

                if (othreadMusic != null)
                    othreadMusic.Abort();

                if (othreadVideos != null)
                    othreadVideos.Abort();

                if (othreadFinancial != null)
                    othreadFinancial.Abort();

                if (othreadOffice != null)
                    othreadOffice.Abort();

                if (othreadBooks != null)
                    othreadBooks.Abort();

                if (othreadBookmarks != null)
                    othreadBookmarks.Abort();

                if (othreadDocuments != null)
                    othreadDocuments.Abort();

                if (othreadMail != null)
                    othreadMail.Abort();

                if (othreadFilesFolders != null)
                    othreadFilesFolders.Abort();

                if (othreadColdStorage != null)
                    othreadColdStorage.Abort();

                if (othreadCSSBookmarks != null)
                    othreadCSSBookmarks.Abort();

                if (othreadCSSBooks != null)
                    othreadCSSBooks.Abort();

                if (othreadCSSDesktop != null)
                    othreadCSSDesktop.Abort();

                if (othreadCSSDocs != null)
                    othreadCSSDocs.Abort();

                if (othreadCSSFinc != null)
                    othreadCSSFinc.Abort();

                if (othreadCSSMail != null)
                    othreadCSSMail.Abort();

                if (othreadCSSMusic != null)
                    othreadCSSMusic.Abort();

                if (othreadCSSOffice != null)
                    othreadCSSOffice.Abort();

                if (othreadCSSPictures != null)
                    othreadCSSPictures.Abort();

                if (othreadCSSVideos != null)
                    othreadCSSVideos.Abort();
            }
            catch (Exception ex)
            {
                Debug.Print("Exception happened in ScannerManager.Stop : " + ex.Message);
            }
        }

        /// <summary>
        /// Aborts only the matching thread and does not set the abort event. The counter is
        /// lowered for that scan alone, so every other scan still running keeps its count.
        /// </summary>
        public void Stop(DataSelectionType DataType)
        {

            Console.WriteLine("DataSelectionScanerManager==> Stop DataSelectionType {0}..", DataType);
            
            if (othreadDesktop != null && DataType == DataSelectionType.Desktop)
                AbortScan(othreadDesktop);

            if (othreadPhotos != null && DataType == DataSelectionType.Photos)
                AbortScan(othreadPhotos);

            if (othreadMusic != null && DataType == DataSelectionType.Music)
                AbortScan(othreadMusic);

            if (othreadVideos != null && DataType == DataSelectionType.Videos)
                AbortScan(othreadVideos);

            if (othreadFinancial != null && DataType == DataSelectionType.Financial)
                AbortScan(othreadFinancial);

            if (othreadOffice != null && DataType == DataSelectionType.Office)
                AbortScan(othreadOffice);

            if (othreadBooks != null && DataType == DataSelectionType.Books)
                AbortScan(othreadBooks);

            if (othreadBookmarks != null && DataType == DataSelectionType.Bookmarks)
                AbortScan(othreadBookmarks);

            if (othreadDocuments != null && DataType == DataSelectionType.Documents)
                AbortScan(othreadDocuments);

            if (othreadMail != null && DataType == DataSelectionType.Mail)
                AbortScan(othreadMail);

            if (othreadFilesFolders != null && DataType == DataSelectionType.FilesFolders)
                AbortScan(othreadFilesFolders);

            if (othreadColdStorage != null && DataType == DataSelectionType.ColdStorage)
                AbortScan(othreadColdStorage);
        }
        /// <summary>
        /// Aborts a scan thread that is still running and lowers the counter for it, as an aborted
        /// scan never reaches its own decrement; a finished thread has already lowered it.
        /// </summary>
        void AbortScan(Thread othread)
        {
            if (othread.IsAlive)
            {
                othread.Abort();
                Interlocked.Decrement(ref _counter);
            }
        }
        public void ForceSetDB()
        {
            if(CoreStaticMembers.oVersioningManager != null)
            {
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }
        }
        /// <summary>
        /// Starts the ten standard category threads, raising the counter once for each of them.
        /// The abort event is reset first, so any earlier Stop no longer holds back the new scans.
        /// </summary>
        public void Start()
        {
            Scanner.InitFilesList();
            Scanner.s_EvtAbortScanning.Reset();
            Interlocked.Add(ref _counter, 10);
            Dictionary<string, string> param = new Dictionary<string, string>();

            othreadDesktop = new Thread(new ParameterizedThreadStart(DoScanDesktop));
            othreadDesktop.Start(param);
            
            othreadPhotos = new Thread(new ParameterizedThreadStart(DoScanPhotos));
            othreadPhotos.Start(param);

            othreadMusic = new Thread(new ParameterizedThreadStart(DoScanMusic));
            othreadMusic.Start(param);

            othreadVideos = new Thread(new ParameterizedThreadStart(DoScanVideos));
            othreadVideos.Start(param);
         
            othreadFinancial = new Thread(new ParameterizedThreadStart(DoScanFinancial));
            othreadFinancial.Start(param);
        
            othreadOffice = new Thread(new ParameterizedThreadStart(DoScanOffice));
            othreadOffice.Start(param);
        
            othreadBooks = new Thread(new ParameterizedThreadStart(DoScanBooks));
            othreadBooks.Start(param);

            othreadBookmarks = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
            othreadBookmarks.Start(param);

            othreadDocuments = new Thread(new ParameterizedThreadStart(DoScanDocuments));
            othreadDocuments.Start(param);

            othreadMail = new Thread(new ParameterizedThreadStart(DoScanMail));
            othreadMail.Start(param);
        }
        
        /// <summary>
        /// Starts a scan thread for one category and increments the completion counter. The abort
        /// event is reset first, so any earlier Stop no longer holds back the new scan. A type or
        /// cold-storage sub-type with no matching case starts nothing and lowers the counter again.
        /// </summary>
        public void Start(DataSelectionType DataType , List<string> FilesFoldersList=null , DalvoniaDataManager.DalvoniaData CSSSdataType = DalvoniaDataManager.DalvoniaData.None)
        {
            Debug.Print("--- DataSelectionScanerManager.Start(DataType : {0}) -> RESET AbortScanner Signal (To allow scanning continue).", new Object[] { DataType });
            Scanner.s_EvtAbortScanning.Reset();

            // Raised and lowered atomically, as the worker threads lower it concurrently.
            // IsAllScanersCompleted relies on this value reaching exactly zero.
            Interlocked.Increment(ref _counter);
            Dictionary<string, object> param = new Dictionary<string, object>();
            switch (DataType)
            {
                case DataSelectionType.Desktop:
                    othreadDesktop = new Thread(new ParameterizedThreadStart(DoScanDesktop));
                    othreadDesktop.Start(param);
                    break;

                case DataSelectionType.Photos:
                    
                    othreadPhotos = new Thread(new ParameterizedThreadStart(DoScanPhotos));
                    othreadPhotos.Start(param);
                    break;

                case DataSelectionType.Music:
                    othreadMusic = new Thread(new ParameterizedThreadStart(DoScanMusic));
                    othreadMusic.Start(param);
                    break;
                
                case DataSelectionType.Videos:
                    othreadVideos = new Thread(new ParameterizedThreadStart(DoScanVideos));
                    othreadVideos.Start(param);
                    break;

                case DataSelectionType.Financial:
                    othreadFinancial = new Thread(new ParameterizedThreadStart(DoScanFinancial));
                    othreadFinancial.Start(param);
                    break;
                case DataSelectionType.Office:
                    othreadOffice = new Thread(new ParameterizedThreadStart(DoScanOffice));
                    othreadOffice.Start(param);
                    break;
                case DataSelectionType.Books:
                    othreadBooks = new Thread(new ParameterizedThreadStart(DoScanBooks));
                    othreadBooks.Start(param);
                    break;

                case DataSelectionType.Bookmarks:
                    othreadBookmarks = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
                    othreadBookmarks.Start(param);
                    break;

                case DataSelectionType.Documents:
                    othreadDocuments = new Thread(new ParameterizedThreadStart(DoScanDocuments));
                    othreadDocuments.Start(param);
                    break;

                case DataSelectionType.Mail:
                    othreadMail = new Thread(new ParameterizedThreadStart(DoScanMail));
                    othreadMail.Start(param);
                    break;
                case DataSelectionType.FilesFolders:
                    othreadFilesFolders = new Thread(new ParameterizedThreadStart(DoScanFilesFolders));
                    // Passed under the key that DoScanFilesFolders reads. A null list makes that
                    // method decrement the counter and report completion without scanning.
                    param.Add("FilesFoldersList", FilesFoldersList);
                    othreadFilesFolders.Start(param);
                    break;
                case DataSelectionType.ColdStorageSS:
                    // Each cold-storage sub-type has its own thread slot. A running scan of the
                    // same sub-type is aborted before being replaced, so only one thread per
                    // sub-type runs at a time. A sub-type with no case, such as None or combined
                    // flags, starts nothing, so the counter raised above is lowered again.
                    switch (CSSSdataType)
                    {
                        case DalvoniaDataManager.DalvoniaData.CSSBookmarks:
                            if (othreadCSSBookmarks != null)
                            {
                                AbortScan(othreadCSSBookmarks);
                            }
                            // The lambda captures CSSSdataType and FilesFoldersList, and neither
                            // is reassigned afterwards, so the new thread sees the values from
                            // this call.
                            othreadCSSBookmarks = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSBookmarks.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSBooks:
                            if (othreadCSSBooks != null)
                            {
                                AbortScan(othreadCSSBooks);
                            }
                            othreadCSSBooks = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSBooks.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSDesktop:
                            if (othreadCSSDesktop != null)
                            {
                                AbortScan(othreadCSSDesktop);
                            }
                            othreadCSSDesktop = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSDesktop.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSDocuments:
                            if (othreadCSSDocs != null)
                            {
                                AbortScan(othreadCSSDocs);
                            }
                            othreadCSSDocs = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSDocs.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSEmail:
                            if (othreadCSSMail != null)
                            {
                                AbortScan(othreadCSSMail);
                            }
                            othreadCSSMail = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSMail.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSFinancial:
                            if (othreadCSSFinc != null)
                            {
                                AbortScan(othreadCSSFinc);
                            }
                            othreadCSSFinc = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSFinc.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSMusic:
                            if (othreadCSSMusic != null)
                            {
                                AbortScan(othreadCSSMusic);
                            }
                            othreadCSSMusic = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSMusic.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSOffice:
                            if (othreadCSSOffice != null)
                            {
                                AbortScan(othreadCSSOffice);
                            }
                            othreadCSSOffice = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSOffice.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSPictures:
                            if (othreadCSSPictures != null)
                            {
                                AbortScan(othreadCSSPictures);
                            }
                            othreadCSSPictures = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSPictures.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.CSSVideos:
                            if (othreadCSSVideos != null)
                            {
                                AbortScan(othreadCSSVideos);
                            }
                            othreadCSSVideos = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSVideos.Start();
                            break;
                        default:
                            Interlocked.Decrement(ref _counter);
                            break;
                    }

                    break;
                case DataSelectionType.ColdStorage:
                    // ColdStorage and OCR share this one thread slot, so starting either one
                    // replaces the reference to the other. The old thread is not aborted here.
                    othreadColdStorage = null;
                    othreadColdStorage = new Thread(new ParameterizedThreadStart(DoScanColdStorage));
                    param.Add("ColdStorageList", FilesFoldersList);
                    othreadColdStorage.Start(param);                    
                    break;
                case DataSelectionType.OCR:
                    othreadColdStorage = null;
                    othreadColdStorage = new Thread(new ParameterizedThreadStart(DoScanOCR));
                    param.Add("OCRList", FilesFoldersList);
                    othreadColdStorage.Start(param);
                    break;
                default:
                    Interlocked.Decrement(ref _counter);
                    break;

            }
        }

        /// <summary>
        /// Scans every cold-storage category whose flag is set in dataType. Each category has its
        /// own try block, so a failure in one is logged and the rest still run. size and realSize
        /// add up across all the categories scanned.
        /// </summary>
        void DoScanColdSS(DalvoniaDataManager.DalvoniaData dataType , List<string> FilesFoldersList=null)
        {
            try 
            {
                long size = 0;
                long realSize = 0;
                try
                {
                    // Flag test: the category runs when all of its bits are present in dataType,
                    // so one call can cover several categories.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSBookmarks) == DalvoniaDataManager.DalvoniaData.CSSBookmarks)
                    {
                        List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSBookmarks, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Bookmarks);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Bookmarks");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSBooks) == DalvoniaDataManager.DalvoniaData.CSSBooks)
                    {
                        List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSBooks, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Books);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Books");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSDesktop) == DalvoniaDataManager.DalvoniaData.CSSDesktop)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSDesktop, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Desktop);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Desktop");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSDocuments) == DalvoniaDataManager.DalvoniaData.CSSDocuments)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSDocuments, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Documents);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Documents");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }


                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSEmail) == DalvoniaDataManager.DalvoniaData.CSSEmail)
                    {
                        List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSEmail, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Mail);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Email");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSFinancial) == DalvoniaDataManager.DalvoniaData.CSSFinancial)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSFinancial, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Financial);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Financial");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }

                try
                {

                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSMisc) == DalvoniaDataManager.DalvoniaData.CSSMisc)
                    {
                        List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSMisc, null);
                        // Misc and iPhone both report as FilesFolders, so their completion events
                        // cannot be told apart by DataType.
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.FilesFolders);
                    }

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Misc");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {

                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSMusic) == DalvoniaDataManager.DalvoniaData.CSSMusic)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSMusic, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Music);
                    }

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Music");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {

                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSOffice) == DalvoniaDataManager.DalvoniaData.CSSOffice)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSOffice, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Office);
                    }

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Office");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {

                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSPictures) == DalvoniaDataManager.DalvoniaData.CSSPictures)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSPictures, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Photos);
                    }

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Photos");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {

                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSVideos) == DalvoniaDataManager.DalvoniaData.CSSVideos)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSVideos, null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.Videos);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Videos");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.CSSiPhone) == DalvoniaDataManager.DalvoniaData.CSSiPhone)
                    {
                        List<Platforms.SmartSelectionData.ZDataObj> zDataObjs=_dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.CSSiPhone,null);
                        SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage, ref size, ref realSize, DataSelectionType.FilesFolders);
                    }
                }
                catch(Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS iPhone");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    // Scans the given path list either when the ColdStorage flag is set, or when
                    // no flag is set and the list has at least one entry. An empty list with None
                    // does nothing and sends no completion.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.ColdStorage) == DalvoniaDataManager.DalvoniaData.ColdStorage || (dataType==DalvoniaDataManager.DalvoniaData.None && FilesFoldersList!=null && FilesFoldersList.Count>0))
                    {
                        Dictionary<string, object> dicParam=new Dictionary<string, object>();
                        dicParam.Add("ColdStorageList", FilesFoldersList);
                        DoScanColdStorage(dicParam);
                    }

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS files");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }
        void DoScanDesktop(object _param)
        {
            try
            {
                // The empty culture name gives the invariant culture, so formatting on this worker
                // thread does not depend on the user's locale.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;

                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Desktop, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Desktop, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        void DoScanPhotos(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;

                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Pictures, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Photos, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }
        void DoScanMusic(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;

                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Music, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Music, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }
        void DoScanVideos(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;

                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Videos, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }
        void DoScanFinancial(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Financial, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Financial, ref size, ref realSize, DataSelectionType.NONE);


            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        void DoScanOffice(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Office, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Office, ref size, ref realSize, DataSelectionType.NONE);


            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }
        void DoScanBooks(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Books, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Books, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        void DoScanBookmarks(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Bookmarks, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Bookmarks, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        void DoScanDocuments(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Documents, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Documents, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        void DoScanMail(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Email, null);
                SearchDataDirectory(zDataObjs, DataSelectionType.Mail, ref size, ref realSize, DataSelectionType.NONE);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        /// <summary>
        /// Builds one data object from the caller's path list. Every path is scanned with
        /// subfolders included.
        /// </summary>
        void DoScanFilesFolders(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                List<string> filterArray = new List<string>();
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = new List<ZDataObj>();                
                Dictionary<string, object> fileFoldersPaths = (_param as Dictionary<string, object>);
                ZDataObj zDataObj = new ZDataObj();
                List<ZDataObj.ZPath> zPaths = new List<ZDataObj.ZPath>();
                // Indexing the dictionary throws when the key is absent. Start always adds this
                // key for FilesFolders, but a null value for it leads to the else branch.
                if (fileFoldersPaths["FilesFoldersList"] != null)
                {
                    foreach (string path in (List<string>)fileFoldersPaths["FilesFoldersList"])
                    {
                        ZDataObj.ZPath zPath = new ZDataObj.ZPath();
                        Debug.Print("current Path in FilesFoldersList is {0}", path);
                        zPath.stPath = path;
                        FileAttributes attr;

                            // A path whose attributes cannot be read, for example because it is
                            // missing or denied, is skipped without being logged.
                            try { attr = File.GetAttributes(path); }
                            catch { continue; }

                        if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            zPath.type = ZDataObj.ZPath.PathType.Folder;
                        }
                        else
                        {
                            DirectoryInfo dir = new DirectoryInfo(path);
                            zPath.type = ZDataObj.ZPath.PathType.File;
                        }
                        zPath.bIncludeSub = true;
                        zPaths.Add(zPath);
                    }
                    
                    
                    zDataObj.DataPaths = zPaths;  
                    zDataObjs.Add(zDataObj);
                    try
                    {
                        Console.WriteLine("Now search paths under Directory : ");
                        foreach (ZDataObj.ZPath zp in zPaths)
                        {
                            Console.WriteLine("- {0}", zp.stPath);
                        }
                        Console.WriteLine("Search paths finished ...\n=============\n\n\n\n\n");
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("Exception in 1 : {0}", e);
                    }
                    SearchDataDirectory(zDataObjs, DataSelectionType.FilesFolders,
                    ref size, ref realSize, DataSelectionType.NONE);
                    try
                    {
                        Console.WriteLine("DoScanFilesFolders ==> Counter Became :  {0} ", _counter);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("Exception in 2 : {0}",e);
                    }
                }
                else
                {
                    //Finsihed Scanning  
                    Interlocked.Decrement(ref _counter);
                    try
                    {
                        Console.WriteLine("The List Value in  fileFoldersPaths Dictionary with Key 'FilesFoldersList' is ABSENT, so decrese counter to become {0} ", _counter);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("Exception in 3 : {0}",e);
                    }
                    Dictionary<string,string> param=new Dictionary<string,string>();
                    param["DataType"] = DataSelectionType.FilesFolders.ToString();
                    param["IsAborted"] =Scanner.s_EvtAbortScanning.WaitOne(0).ToString();
                    // Throws if nothing is subscribed to _actionComplete. The outer catch then
                    // logs it, and the counter has already been decremented.
                    _actionComplete.Invoke(DalvoniaErrorCodes.ERRCode_Success, param);

                }
             

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
            finally
            {
                
                 Debug.Print("\n\n\nFinished FilesFolders Scanner Thread..\n\n\n");
            }
        }

        void DoScanColdStorage(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                List<string> filterArray = new List<string>();
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = new List<ZDataObj>();
                Dictionary<string, object> fileFoldersPaths = (_param as Dictionary<string, object>);
                ZDataObj zDataObj = new ZDataObj();
                List<ZDataObj.ZPath> zPaths = new List<ZDataObj.ZPath>();
                if (fileFoldersPaths["ColdStorageList"] != null)
                {
                    foreach (string path in (List<string>)fileFoldersPaths["ColdStorageList"])
                    {
                        ZDataObj.ZPath zPath = new ZDataObj.ZPath();

                        zPath.stPath = path;
                        FileAttributes attr;

                        try { attr = File.GetAttributes(path); }
                        catch { continue; }

                        if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            zPath.type = ZDataObj.ZPath.PathType.Folder;
                        }
                        else
                        {
                            DirectoryInfo dir = new DirectoryInfo(path);
                            zPath.type = ZDataObj.ZPath.PathType.File;
                        }
                        zPath.bIncludeSub = true;
                        zPaths.Add(zPath);
                    }
                    
                    
                    zDataObj.DataPaths = zPaths;  

                    zDataObjs.Add(zDataObj);


                    SearchDataDirectory(zDataObjs, DataSelectionType.ColdStorage,
                    ref size, ref realSize, DataSelectionType.NONE);
                }
                else
                {
                    Interlocked.Decrement(ref _counter);

                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param["DataType"] = DataSelectionType.ColdStorage.ToString();
                    param["IsAborted"] = Scanner.s_EvtAbortScanning.WaitOne(0).ToString();
                    _actionComplete.Invoke(DalvoniaErrorCodes.ERRCode_Success, param);
                }
             

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: "+e.Message);
            }
            finally
            {
            }
        }
        void DoScanOCR(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> zDataObjs = new List<ZDataObj>();
                Dictionary<string, object> fileFoldersPaths = (_param as Dictionary<string, object>);
                ZDataObj zDataObj = new ZDataObj();
                List<ZDataObj.ZPath> zPaths = new List<ZDataObj.ZPath>();
                if (fileFoldersPaths["OCRList"] != null)
                {
                    foreach (string path in (List<string>)fileFoldersPaths["OCRList"])
                    {
                        ZDataObj.ZPath zPath = new ZDataObj.ZPath();

                        zPath.stPath = path;
                        FileAttributes attr;

                        try { attr = File.GetAttributes(path); }
                        catch { continue; }

                        if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            zPath.type = ZDataObj.ZPath.PathType.Folder;
                            // Unlike the other list scans, OCR includes subfolders only for
                            // folders; a file path keeps the default value of bIncludeSub.
                            zPath.bIncludeSub = true;
                        }
                        else
                        {
                            DirectoryInfo dir = new DirectoryInfo(path);
                            zPath.type = ZDataObj.ZPath.PathType.File;
                        }

                        
                        zPaths.Add(zPath);
                        
                    }

                    // Restricts the scan to the configured OCR extensions, joined with ';' into
                    // one string mask. For example, a list of pdf and tif becomes "pdf;tif".
                    zDataObj.Mask = new ZDataObj.ZMask() { type = ZDataObj.ZMask.MaskType.StringMask, stMask = string.Join(";", Settings.GetInstance()._OnlineSettings.OCRExtensions.ToArray()) };
                    zDataObj.DataPaths = zPaths;
                    zDataObjs.Add(zDataObj);


                    SearchDataDirectory(zDataObjs, DataSelectionType.OCR, ref size, ref realSize, DataSelectionType.OCR);
                }
                else
                {
                    Interlocked.Decrement(ref _counter);

                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param["DataType"] = DataSelectionType.OCR.ToString();
                    param["IsAborted"] = Scanner.s_EvtAbortScanning.WaitOne(0).ToString();
                    _actionComplete.Invoke(DalvoniaErrorCodes.ERRCode_Success, param);
                }


            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        private void dataSelectionScaner__actionProgress(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // Progress is always forwarded as success, whatever code the scanner sent. This throws
            // if no subscriber is attached to _actionProgress.
            this._actionProgress(DalvoniaErrorCodes.ERRCode_Success, param);
        }

        private void dataSelectionScaner__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // Completion from the inner scanner is forwarded as success regardless of its code.
            this._actionComplete(DalvoniaErrorCodes.ERRCode_Success, param);
        }

        /// <summary>
        /// Scanner errors are not passed on to this manager's subscribers.
        /// </summary>
        private void dataSelectionScaner__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
        }

        /// <summary>
        /// Walks every data object's paths through the shared scanner, accumulating into size and
        /// realSize. Throws on a null list; the catch logs it and, as for a path scan that throws,
        /// still decrements the counter and sends the completion event, with an error code. A null
        /// entry in the list is logged and skipped. coldSSType is passed to directory scans only;
        /// single-file paths always get NONE.
        /// </summary>
        void SearchDataDirectory(List<ZDataObj> zDataobjs, DataSelectionType DataType, ref long size, ref long realSize, DataSelectionType coldSSType = DataSelectionType.NONE)
        {
            bool blnCanceled = false;
            bool blnCounted = false;
            try
            {

                if (zDataobjs == null)
                    throw new Exception("zDataObjs is null");
                foreach (Platforms.SmartSelectionData.ZDataObj zDataobj in zDataobjs)
                {
                    // The abort event is polled with a zero timeout, so this never blocks.
                    // Returning here skips the counter decrement and the completion event, so an
                    // aborted category never reports completion from this method.
                    if (Scanner.s_EvtAbortScanning.WaitOne(0))
                    {
                        blnCanceled = true;
                        Debug.Print("Aborted in SearchDataDirectoy {0} , As AbortScanning signal received", DataType.ToString());
                        return; // as declared OutSide while (User requested to Batch Backup)
                    }
                    if (zDataobj == null)
                    {
                        CoreStaticMembers.ologger.LogError("A data object was null for type: " + DataType.ToString());
                        continue;
                    }

                    // Options are rebuilt for each data object, so one object's mask and subfolder
                    // setting never leak into the next.
                    Scanner.ScanOptions options = new Scanner.ScanOptions();
                    // A StringMask is passed as the first argument of CreateFileFilters; any other
                    // mask type goes in as the second argument with the first set to null.
                    if (zDataobj.Mask.type == ZDataObj.ZMask.MaskType.StringMask)
                        options.CreateFileFilters(zDataobj.Mask.stMask);
                    else
                        options.CreateFileFilters(null, zDataobj.Mask.stMask);

                    options.m_bSkipHidden = !_settingsObj._Configurations.AllowHiddenFiles;
                    options.m_bAllowNonLocalDrives = _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup;
                    Debug.Print("inside SearchDataDirectory SkipHidden is set to {0}, Allow NON local drives {1}", options.m_bSkipHidden, options.m_bAllowNonLocalDrives);
                    // Adds the shared exclude and filter rule list to these options. That list
                    // only grows as UpdateFilters and UpdateAutoExclude append to it.
                    options.AddGlobalRules(this._autoExcludeAndFiltersPaths);

                    if (_settingsObj._OnlineSettings.IntelligentAndOCR())
                    {
                        options.AddOCRRules(_settingsObj._OnlineSettings.OCRExtensions);
                    }

                    int folderCount = 0;
                    int fileCount = 0;
                    foreach (Platforms.SmartSelectionData.ZDataObj.ZPath zPath in zDataobj.DataPaths)
                    {
                        Debug.Print("Consider DataPath : {0}", zPath.stPath);
                        if (Scanner.s_EvtAbortScanning.WaitOne(0))
                        {
                            Debug.Print("Aborted in SearchDataDirectoy {0} As AbortScanning Signal received", DataType.ToString());
                            blnCanceled = true;
                            return; // as decalred Outside while (User requested to Batch Backup)
                        }
                        if (zPath.type == ZDataObj.ZPath.PathType.File)
                        {
                            dataSelectionScaner.CheckFileInclusion(DataType, zPath.stPath, ref size, ref realSize, ref folderCount, ref fileCount, options, DataSelectionType.NONE);
                        }
                        else
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(zPath.stPath);
                            // Set per path, because one options object is shared by every path of
                            // this data object.
                            options.m_bIncludeSub = zPath.bIncludeSub;
                            DateTime t1 = DateTime.Now;
                            UInt64 nRes = dataSelectionScaner.SearchDirectory(DataType,dirInfo, ref size, ref realSize, ref folderCount, ref fileCount, options,0,false,coldSSType);
                            DateTime t2 = DateTime.Now;
                            String t = String.Format("{0} seconds", (t2 - t1));
                            

                        }
                    }
                }
                Debug.Print("SearchDataDirectory:: after scanning all items counter became {0} for Data type {1}", _counter, DataType);
                // Decremented once per completed SearchDataDirectory call, once for each scan the
                // Start methods counted; a ColdStorageSS request starts a scan only for a single
                // sub-type.
                Interlocked.Decrement(ref _counter);
                blnCounted = true;

                Dictionary<string, string> param1 = new Dictionary<string, string>();
                param1["DataType"] = DataType.ToString();
                // Completion reports the abort state at this moment, so a stop that arrives after
                // the loops finish still marks the result as aborted.
                param1["IsAborted"] = Scanner.s_EvtAbortScanning.WaitOne(0).ToString();
                Debug.Print("Trigger Action Completed for SeachDataDirectory {0}, counter became {1} ", DataType.ToString(), _counter);
                _actionComplete.Invoke(DalvoniaErrorCodes.ERRCode_Success, param1);

            }
            catch (Exception e)
            {
                Debug.Print("Exception while scanning data: {0}, ex :\n{1}", DataType.ToString(), e.Message);
                CoreStaticMembers.ologger.LogException("Exception while scanning data: " + DataType.ToString());
                CoreStaticMembers.ologger.LogException("Message: ", e);
                // A failed scan still ends: it is counted down and reported once. An aborted
                // thread is not, as Stop accounts for the scans it aborts.
                if (!blnCounted && !(e is ThreadAbortException))
                {
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> param1 = new Dictionary<string, string>();
                    param1["DataType"] = DataType.ToString();
                    param1["IsAborted"] = Scanner.s_EvtAbortScanning.WaitOne(0).ToString();
                    _actionComplete.Invoke(DalvoniaErrorCodes.InternalException, param1);
                }
            }
            finally
            {
                Debug.Print("Finally SeachDataDirectory {0} made counter = {1}", DataType.ToString(), _counter);
            }


        }

        /// <summary>
        /// Appends rules from the auto-exclude XML files and the configured folders, and only does
        /// so when auto-exclude is enabled. Calling this again adds the same rules a second time.
        /// The main file must exist, or Load throws; the extra file is optional.
        /// </summary>
        public void UpdateAutoExclude()
        {
            if (_settingsObj._Configurations.EnableAutoExclude)
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                foreach (XmlNode xNode in xmldoc.SelectNodes("Data/Item"))
                {
                    Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
                    // A missing path, type or includeSub attribute throws a
                    // NullReferenceException, and the exception escapes this method.
                    string _path = xNode.Attributes["path"].Value;
                    if (String.IsNullOrEmpty(_path))
                        continue;
                    rule.Path = _path;
                    if (xNode.Attributes["type"].Value == "1")
                    {
                        rule.IncludeSubDir = Convert.ToInt32(xNode.Attributes["includeSub"].Value) == 1;
                    }
                    else
                    {
                        rule.IncludeSubDir = false;
                    }
                    // A type of 0 is a file rule; any other number is a folder rule. Subfolders
                    // are read only when the type is exactly "1".
                    rule.RuleType = Convert.ToInt32(xNode.Attributes["type"].Value) == 0 ? Scanner.ExcludeRule.File : Scanner.ExcludeRule.Folder;
                    try
                    {
                        if (xNode.Attributes["mask"] != null)
                        {
                            if (!String.IsNullOrEmpty(xNode.Attributes["mask"].Value))
                            {
                                rule.UpdateMask(xNode.Attributes["mask"].Value);
                            }
                        }
                    }
                    catch
                    {
                    }
                    this._autoExcludeAndFiltersPaths.Add(rule);

                }


                if (File.Exists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    xmldoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                    foreach (XmlNode xNode in xmldoc.SelectNodes("Data/Item"))
                    {
                        Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
                        string _path = xNode.Attributes["path"].Value;
                        if (String.IsNullOrEmpty(_path))
                            continue;
                        rule.Path = _path;
                        if (xNode.Attributes["type"].Value == "1")
                        {
                            rule.IncludeSubDir = Convert.ToInt32(xNode.Attributes["includeSub"].Value) == 1;
                        }
                        else
                        {
                            rule.IncludeSubDir = false;
                        }
                        rule.RuleType = Convert.ToInt32(xNode.Attributes["type"].Value) == 0 ? Scanner.ExcludeRule.File : Scanner.ExcludeRule.Folder;
                        try
                        {
                            if (xNode.Attributes["mask"] != null)
                            {
                                if (!String.IsNullOrEmpty(xNode.Attributes["mask"].Value))
                                {
                                    rule.UpdateMask(xNode.Attributes["mask"].Value);
                                }
                            }
                        }
                        catch
                        {
                        }
                        this._autoExcludeAndFiltersPaths.Add(rule);

                    }
                }   // End if




                if (_settingsObj._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(_settingsObj._Configurations.HybridBackupFolder))
                {
                    Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
                    string _path = _settingsObj._Configurations.HybridBackupFolder;
                    rule.Path = _path;
                    rule.IncludeSubDir = true;
                    rule.RuleType = Scanner.ExcludeRule.Folder;
                    this._autoExcludeAndFiltersPaths.Add(rule);

                }

                if (!String.IsNullOrEmpty(_settingsObj._Configurations.CacheFolder))
                {
                    Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
                    String _path = _settingsObj._Configurations.CacheFolder;
                    
                    Debug.Print("Directory separator in this platform : {0}", Path.DirectorySeparatorChar);
                    // Excludes the parent of the cache folder. For example, C:\A\Cache becomes
                    // C:\A. A path with no separator gives -1 to Remove, which throws.
                    _path = _path.Remove(_path.LastIndexOf(Path.DirectorySeparatorChar));

                    rule.Path = _path;
                    rule.IncludeSubDir = true;
                    rule.RuleType = Scanner.ExcludeRule.Folder;
                    this._autoExcludeAndFiltersPaths.Add(rule);
                }


            }
        }
        /// <summary>
        /// Appends a rule for each Filter element in the filters file, if the file exists. Every
        /// rule is a folder rule that includes subfolders. The constructor calls this, so the
        /// filters are in place before the first scan.
        /// </summary>
        public void UpdateFilters()
        {
            if (File.Exists(_settingsObj._DalvoniaPaths.FiltersPath))
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.Load(_settingsObj._DalvoniaPaths.FiltersPath);
                foreach (XmlNode xNode in xmldoc.SelectNodes("Filters/Filter"))
                {
                    Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
                    String MaskStr = string.Empty;
                    string MaskTypeStr = string.Empty;
                    bool bRegEx = false;
                    string SizeStr = string.Empty;
                    DateTime timerule = DateTime.MinValue;
                    string _path = xNode.Attributes["Path"].Value;
                    
                    //To get Mask , MaskType
                    try
                    {
                        if(xNode.Attributes["Mask"] != null)
                            MaskStr=xNode.Attributes["Mask"].Value;
                        if (xNode.Attributes["MaskType"] != null)
                            MaskTypeStr=xNode.Attributes["MaskType"].Value;
                        if (xNode.Attributes["isRegEx"] != null)
                            bRegEx = xNode.Attributes["isRegEx"].Value != "0";
                        if (xNode.Attributes["Size"] != null && xNode.Attributes["Size"].Value != "0")
                            SizeStr = xNode.Attributes["Size"].Value; 
                        // Date is a Windows file time, given as 100-nanosecond ticks since 1601,
                        // and is converted to local time.
                        if (xNode.Attributes["Date"] != null && xNode.Attributes["Date"].Value != "0")
                            timerule = DateTime.FromFileTime(long.Parse(xNode.Attributes["Date"].Value));

                    }
                    catch
                    {
 
                    }
                    if (String.IsNullOrEmpty(_path))
                        continue;
                    if (_path.ToLower() == "$all$")
                    {
                    }
                    rule.Path = _path;
                    
                    rule.IncludeSubDir = true;
                    rule.RuleType = Scanner.ExcludeRule.Folder;
                    if (!string.IsNullOrEmpty(MaskStr))
                    {
                            rule.UpdateMask(MaskStr,bRegEx);
                    }
                    if (!string.IsNullOrEmpty(MaskTypeStr))
                    {
                        // A MaskType of "0" makes the rule an include rule; any other value makes
                        // it an exclude rule.
                        rule.maskType = (MaskTypeStr == "0" ? Scanner.MaskType.Inc : Scanner.MaskType.Exc);
                    }
                    if (!string.IsNullOrEmpty(SizeStr))
                    {
                        // long.Parse is outside the try block, so a Size attribute that is not
                        // numeric throws out of this method.
                        rule.SizeRule = long.Parse(SizeStr);
                    }
                    if (timerule > DateTime.MinValue)
                    {
                        rule.TimeRule = timerule;
                    }
                    
                    this._autoExcludeAndFiltersPaths.Add(rule);
                }
           
            }
        }
        /// <summary>
        /// Scales by powers of 1024. For example, 5 MB gives 5 * 1048576 = 5242880. An unknown unit
        /// returns size unchanged. The arithmetic is unchecked, so large GB values overflow.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    return size;
                case "KB":
                    return (size * 1024);
                case "MB":
                    return (size * 1024 * 1024);
                case"GB":
                    return (size * 1024 * 1024 * 1024);
                  default:
                    return size;
                
            }
        }
    }
}
