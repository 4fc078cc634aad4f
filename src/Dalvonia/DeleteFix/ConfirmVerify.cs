using System;
using System.Xml;

namespace Dalvonia.DeleteFix
{
	/// <summary>
	/// Sends a single FinishListingFiles request and reports the server's error code through
	/// CMFComplete.
	/// </summary>
	internal class ConfirmVerify : OnlineHandlerBase
	{
		public delegate void ReauthConfirmCompleteDelegate(LanreNor.DalvoniaErrorCodes code);

		public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
		public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
		public override event OnlineHandlerError OnlineHandlerErrorEvent;

		public event ReauthConfirmCompleteDelegate CMFComplete;

		/// <summary>
		/// The handlers are removed only on error. After a successful response they stay attached,
		/// so calling this again on the same instance adds a second copy of each handler.
		/// </summary>
		public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
		{
			oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
			oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
			oBririRo.vPrepareActions(new[]
			                              {
				                              xDocCreateSettingsXMLforOMCall(null, false, false),
				                              xDocCreateFinishListingFilesActionXML(oMachineInfo)
			                              }, true);
		}

		private void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
		{
			CommonTypes.CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: " + errorCode + " " + errorMessage);
			OnlineHandlerErrorEvent(errorCode, errorMessage);
			oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
			oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
		}

		private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
		{
			var oDoc = new XmlDocument();
			oDoc.LoadXml(sMetaActionResult);

			var eStatus = LanreNor.DalvoniaErrorCodes.OK;

			XmlNode oErrorNode = oDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

			// A missing ErrorCode node is reported as CMF_FAILED_TO_REAUTHORIZE, never as OK.
			if (oErrorNode != null)
			{
				eStatus = (LanreNor.DalvoniaErrorCodes)(Convert.ToInt32(oErrorNode.InnerText));
				CMFComplete(eStatus);
			}
			else
			{
				CommonTypes.CoreStaticMembers.ologger.LogError("No error code specified in response from online manager");
				CMFComplete(LanreNor.DalvoniaErrorCodes.CMF_FAILED_TO_REAUTHORIZE);
			}
		}

		public override bool bComparePolicy(XmlNode xNodeData)
		{
			return false;
		}

		/// <summary>
		/// The account values go inside CDATA sections. A value containing "]]&gt;" would end the
		/// section early and break the XML. If building the document fails, the exception is only
		/// logged and a partly built or null document is returned.
		/// </summary>
		private XmlDocument xDocCreateFinishListingFilesActionXML(CommonTypes.MachineInfo oMachineInfo)
		{
			XmlDocument xDoc = null;

			try
			{
				xDoc = xmlDocBuildActionHeader("MetaFunction", 1, string.Empty);

				var xeAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
				if (xeAction == null) throw new Exception("Failed getting action node");

				var xeConfig = xDoc.CreateElement("ClientXml");

				var sb = new System.Text.StringBuilder();

				sb.Append("<Root><Settings>");
				sb.Append("<Action>FinishListingFiles</Action>");
				sb.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
				sb.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
				sb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
				sb.Append("</Settings></Root>");

				xeConfig.InnerXml = sb.ToString();

				xeAction.AppendChild(xeConfig);
			}
			catch (Exception ex)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("FinishListingFiles --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message,
				                                                JalteTra.LogActionStatus.ActionComplete_withErrors,
				                                                JalteTra.LogActionType.FileProcess);
			}

			return xDoc;
		}

		public string sGetUserInfoXMLPath { get; set; }
	}
}
