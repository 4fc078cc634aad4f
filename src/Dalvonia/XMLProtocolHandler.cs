/*
 * Turns a control word into an ActionType, which callers read back from enumReturnedActionType
 * after bParseXMLProtocolRequestMessage returns.
 */
using System;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class XMLProtocolHandler
    {

        private ActionType _enumReturnedActionType;

        public ActionType enumReturnedActionType
        {
            get { return _enumReturnedActionType; }
            set { _enumReturnedActionType = value; }
        }

        public XMLProtocolHandler()
            : base()
        {

        }

        public bool bParseXMLProtocolRequestMessage(String sMessage)
        {
            try
            {
                // Matching ignores case: "PAUSE" gives Pause and "Cancel" gives Abort. Any other
                // word leaves the previous value unchanged but still returns true. A null message
                // throws inside the try, which logs it and returns false.
                switch (sMessage.ToLower())
                {
                    case "pause":
                        _enumReturnedActionType = ActionType.Pause;
                        break;
                    case "resume":
                        _enumReturnedActionType = ActionType.Resume;
                        break;
                    case "cancel":
                        _enumReturnedActionType = ActionType.Abort;
                        break;
                }
                return true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("XMLProtocolHandler --- bParseXMLProtocolRequestMessage Exception ::: " + e.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Action);
                return false;
            }
        } //-- method

        
    } //-- class
}
