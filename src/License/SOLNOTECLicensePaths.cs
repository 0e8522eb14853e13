namespace SOLNOTEC.License
{
    /// <summary>
    /// Fixed paths and keywords used for licensing.
    /// </summary>
    public static class SOLNOTECLicensePaths
    {
        /// <summary>
        /// The paths are absolute on the controller. The file-name constants below are relative to
        /// these.
        /// </summary>
        public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";           // Path for SOLNOTEC files
        public const string cExtensions = "/user/Data/ThirdParty/SOLNOTEC/extensions"; // Path for extensions
        public const string cForce = "/user/Data/ThirdParty/SOLNOTEC/force";    // Path for forced SKUs
        public const string cDebug = "/user/Data/ThirdParty/SOLNOTEC/debug";    // Path for debugging
        public const string cDevelopment = "SOLNOTEC.Development.flag";         // Development flag file name
        public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";                   // Site SKU
        public const string cAll = "ALL";                                    // Keyword for ALL SKUs
        /// <summary>
        /// Separator used to join and split every list in licensing data.
        /// </summary>
        public const char   cSep = '~';                                       // separator for all lists
        public const string cBadKey = "INVALID";
    }
}
