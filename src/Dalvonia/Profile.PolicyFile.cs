using System.Xml;

namespace Dalvonia
{
    internal partial class XmlProfileDataSource
    {
        /// <summary>
        /// The form DataXMLHandler calls: the Policy.xml path first, then the smart-selection
        /// definitions file.
        /// </summary>
        public XmlProfileDataSource(string policyPath, string smartSelectionsDefFile)
            : this(smartSelectionsDefFile, LoadPolicyXML(policyPath))
        {
        }

        private static XmlDocument LoadPolicyXML(string sPolicyPath)
        {
            XmlDocument xDocPolicy = new XmlDocument();
            xDocPolicy.Load(sPolicyPath);
            return xDocPolicy;
        }
    }
}
