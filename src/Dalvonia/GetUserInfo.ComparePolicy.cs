using System.Xml;

namespace Dalvonia
{
    public partial class GetUserInfo
    {
        /// <summary>
        /// User info is not compared with a policy; like its siblings, this handler never reports a
        /// match.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return false;
        }
    }
}
