/*
 * Finds which locally cached file records are no longer confirmed by the server's file listing.
 * The constructor copies the keys of the shared versioning cache into a candidate list.
 * GetFilesList then sends a paged ListAllFiles request and blocks until the response handler has
 * worked through the last page. Each response removes from the candidate list every listed file
 * whose server date is newer than, or whose date and size match, the cached record. A failed or
 * malformed response re-sends the same page. VerifyDone hands whatever remains to
 * eventVerifyComplete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.DeleteFix
{
	internal class Verify : OnlineHandlerBase
	{
		/// <summary>
		/// Page size sent as Limit in every list request.
		/// </summary>
		private const Int64 _Limit = 1000;

		public delegate void VerifyComplete(LanreNor.DalvoniaErrorCodes code, List<UInt64> items);

		public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
		public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
		public override event OnlineHandlerError OnlineHandlerErrorEvent;

		public event VerifyComplete eventVerifyComplete;

		/// <summary>
		/// Page counter sent as Index. GetFilesList resets it to 0, and it goes up by one only when
		/// a response reports more files, so a retry asks for the same page again.
		/// </summary>
		Int64 _Index = 0;
		/// <summary>
		/// Candidate hashes, which start as every cached record key and shrink as listed files
		/// confirm them.
		/// </summary>
		private List<UInt64> _filesRef;
		/// <summary>
		/// Machine of the current run; while it is null, errors from oBririRo are raised through
		/// OnlineHandlerErrorEvent instead of being retried.
		/// </summary>
		MachineInfo _info = null;
		private bool isColdStorage = false;
		
		Settings thisSettings = null;
		private readonly ManualResetEvent _batchCompleteEvent;

		public Verify()
		{
			// The keys are copied under the dictionary's lock, so removals from _filesRef later on
			// never change the shared cache.
			lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
			{
				_filesRef = new List<ulong>(CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Keys);
			}

			oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
			oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
			// _delSendReq has this single target; BeginInvoke on it re-sends or fetches the next
			// page asynchronously instead of from inside the response handler.
			_delSendReq += vSendOnlineHandlerRequest;

			_batchCompleteEvent = new ManualResetEvent(false);
		}

		public void SetSettings(Settings settings)
		{
			thisSettings = settings;
		}

		public override bool bComparePolicy(XmlNode xNodeData)
		{
			return true;
		}

		private delegate void SendRequestDel(MachineInfo info);

		private event SendRequestDel _delSendReq = null;
		
		public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
		{
			// Settings are read again on every send, including retries and next pages.
			SetSettings(Settings.GetInstance());
			// The list action is built at this point, so it carries the current values of _Index
			// and isColdStorage.
			oBririRo.vPrepareActions(new[]
			                              {
				                              xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
				                              xDocCreateListFilesViewsActionXML(oMachineInfo)
			                              }, true);
		}

		public void GetFilesList(MachineInfo Info, bool Instant)
		{
			_info = Info;
			_Index = 0;

			// Instant true lists the regular store, false sets IsColdStorage to True.
			isColdStorage = Instant ? false : true;

			// The event is reset before sending so that a Set left over from a previous run does
			// not end the wait at once. The loop then checks every 500 ms until the response
			// handler sets it after the last page.
			_batchCompleteEvent.Reset();
			vSendOnlineHandlerRequest(Info);
			while (!_batchCompleteEvent.WaitOne(0))
			{
				Thread.Sleep(500);
			}
		}

		public void VerifyDone()
		{
			// Reports OK together with every hash that no listed file has confirmed.
			eventVerifyComplete(LanreNor.DalvoniaErrorCodes.OK, _filesRef);
		}

		private void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
		{
			// Retries the whole current request when a machine is known.
			if (_info != null)
				_delSendReq.BeginInvoke(_info, null, null);
			else
				OnlineHandlerErrorEvent(errorCode, errorMessage);
		}

		private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
		{
			try
			{
				Debug.Print("\n\n\n\nVerify ===> oBririRo_MetaFunctionCompleteEvent");
				var oDoc = new XmlDocument();
				oDoc.LoadXml(sMetaActionResult);
				XmlNode oErrorNode = oDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
				// A missing ErrorCode node counts as success. Any non-OK code re-sends the same
				// page without advancing _Index.
				if (oErrorNode != null)
				{
					var eStatus = (LanreNor.DalvoniaErrorCodes)(Convert.ToInt32(oErrorNode.InnerText));
					if (eStatus != DalvoniaErrorCodes.OK)
					{
						if (_info != null)
							_delSendReq.BeginInvoke(_info, null, null);
						return;
					}
				}
				XmlNode oDataNode = oDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
				if (oDataNode == null || oDataNode.Attributes == null)
				{
					CommonTypes.CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
					if (_info != null)
						_delSendReq.BeginInvoke(_info, null, null);
					return;
				}

				bool IsThereMore = false;
				IsThereMore = Convert.ToBoolean(oDataNode.Attributes.GetNamedItem("IsThereMore").Value);

				// Pages with missing Files or File nodes are logged and re-sent; a single File
				// entry without attributes or Path is only skipped.
				XmlNodeList oFilesNodeList = oDataNode.SelectNodes("File");
				if (oFilesNodeList == null)
				{
					CommonTypes.CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
					if (_info != null)
						_delSendReq.BeginInvoke(_info, null, null);
					return;
				}

				foreach (XmlNode xNode in oFilesNodeList)
				{
					if (xNode.Attributes == null)
					{
						CommonTypes.CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
						continue;
					}
					string Path = xNode.Attributes.GetNamedItem("Path").Value;
					if (string.IsNullOrEmpty(Path))
					{
						CommonTypes.CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + Path, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.ConsoleApp);
						CommonTypes.CoreStaticMembers.ologger.LogToFile("Skipping file: " + Path, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.ConsoleApp);
						continue;
					}

					// Example: "HD//dir/a.txt" loses the prefix to become "//dir/a.txt", and the
					// Replace below turns that into "/dir/a.txt" before it is mapped to a local
					// path and hashed.
					if (Path.StartsWith("HD"))
					{
						Debug.Print("** Path starts with HD is running -> {0}", Path);
						Path = Path.Remove(0, 2);
					}
					Path = Path.Replace("//", "/");
					Path = VerifyRestoreRequirements.GetLocalPathFromRemotePath(Path);

					UInt64 hashPath = HashGenerator.sComputeHashForString(Path);
					UInt64 Size = Convert.ToUInt64(xNode.Attributes.GetNamedItem("O_Size").Value);
					Int64 ModFileTime = Convert.ToInt64(xNode.Attributes.GetNamedItem("M_date").Value);
					// A zero or negative M_date leaves DateTime.MaxValue, so any cached record
					// with an earlier date counts as alive.
					DateTime ModDate = DateTime.MaxValue;
					if (ModFileTime > 0)
					{
						ModDate = DateTime.FromFileTimeUtc(ModFileTime);
					}
					
					if (_filesRef.Contains(hashPath))
					{
						// If the cache no longer holds this key, or the lookup fails for another
						// reason, the exception is swallowed and the hash stays a candidate.
						try
						{
							VersioningInfo oVInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[hashPath]; // get zdb versioning info of file
							if (oVInfo.m_ModDate < ModDate)
							{
								_filesRef.Remove(hashPath); // Still alive, don't delete
							}
							else if ((oVInfo.m_ModDate == ModDate) && ((UInt64)oVInfo.m_llSize == Size))
							{
								_filesRef.Remove(hashPath); // Still alive, don't delete
							}
						}
						catch (Exception)
						{
						}
					}
				}

				// More pages mean another request with the next Index; the last page releases
				// GetFilesList.
				if (IsThereMore && _info != null)
				{
					_Index++;
					_delSendReq.BeginInvoke(_info, null, null);
				}
				else
					_batchCompleteEvent.Set();
			}
			catch (Exception ex)
			{
				// Any parse or conversion error is logged along with the raw response, and the
				// same page is requested again.
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.FileProcess);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.FileProcess);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
				_delSendReq.BeginInvoke(_info, null, null);
			}
		}

		/// <summary>
		/// Builds the MetaFunction request whose ClientXml holds the account, machine GUID, storage
		/// type and paging values. If the header has no Action element, the header document is
		/// returned without ClientXml. If building the header throws, null is returned.
		/// </summary>
		private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
		{
			XmlDocument xDoc = null;

			try
			{
				xDoc = xmlDocBuildActionHeader("MetaFunction", 1, string.Empty);

				var xeAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
				if (xeAction == null) throw new Exception("No Action tag in master XML");

				var xeConfig = xDoc.CreateElement("ClientXml");

				var sb = new System.Text.StringBuilder();

				sb.Append("<Root><Settings>");
				sb.Append("<Action>ListAllFiles</Action>");
				// Values are wrapped in CDATA so that characters such as < or & in them do not
				// break the inner XML.
				sb.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
				sb.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
				sb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
				sb.Append("<IsColdStorage><![CDATA[" + (this.isColdStorage ? "True" : "False") + "]]></IsColdStorage>");
				sb.Append("<Index><![CDATA[" + _Index + "]]></Index>");
				sb.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");
				sb.Append("</Settings></Root>");

				xeConfig.InnerXml = sb.ToString();

				xeAction.AppendChild(xeConfig);
			}
			catch (Exception ex)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("ListFiles --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.ActionComplete_withErrors, JalteTra.LogActionType.FileProcess);
			}

			return xDoc;
		}
	}
}
