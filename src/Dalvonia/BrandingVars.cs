namespace Dalvonia
{
    /// <summary>
    /// Branding read from the brand file (gbrd.genc) by Settings.LoadBrandingVars.
    /// </summary>
    public class BrandingVars
    {
        public enum BrandType
        {
            FullyBranded = 0
        }

        public BrandType brandType = BrandType.FullyBranded;
        public bool IsBranded;
        /// <summary>
        /// ShowSignupButton starts true while IsBranded starts false, so a default instance shows
        /// the signup button.
        /// </summary>
        public bool ShowSignupButton = true;
        public string BrandLinkId = string.Empty;
        public string CompanyName = string.Empty;
        public string ProductName = string.Empty;
        public string ProductExeName = string.Empty;
        public string ResellerID = string.Empty;
        public string ResellerServiceURL = string.Empty;
        public string RestoreExeName = string.Empty;
    }
}
