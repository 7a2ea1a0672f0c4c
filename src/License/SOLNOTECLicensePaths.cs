namespace SOLNOTEC.License
{
    /// <summary>
    /// Folders, file-name words and patterns of the licence and development flag files. The
    /// folders are relative to the working folder.
    /// </summary>
    public static class SOLNOTECLicensePaths
    {
        public const string cBase = "SOLNOTEC";
        public const string cLicenses = "SOLNOTEC/Licenses";
        public const string cDevelopment = "SOLNOTEC/Development";
        /// <summary>Every file in a folder.</summary>
        public const string cPattern = "*";
        /// <summary>
        /// Key-field words. Each holds a letter outside A-F, so no key that fileKey accepts can
        /// equal one of them.
        /// </summary>
        public const string cPlain = "PLAIN";
        public const string cInvalid = "INVALID";
        public const string cFree = "FREE";
        public const string cSite = "SITE";
        public const string cBundlePrefix = "BUNDLE-";
        public static readonly string[] cBundles = { "HVAC" };
        /// <summary>The flag that stands for every SKU, and for every driver in the debug switch.</summary>
        public const string cWildcard = "ALL";
        /// <summary>The development flag.</summary>
        public const string cDebug = "DEBUG";
        /// <summary>Group 1 is the driver version in the info resource.</summary>
        public const string cDriverVersionPattern = @"Driver Version:\s*([0-9][0-9.]*)";
        /// <summary>Group 1 is the true or false word in the info resource.</summary>
        public const string cLicenseRequiredPattern = @"License Required:\s*(\w+)";
    }

    /// <summary>
    /// What a licence file name holds. isEntry is false for a name that is no entry.
    /// </summary>
    public class SkuKey
    {
        public string sku { get; set; }
        public string key { get; set; }
        public string id { get; set; }
        public string version { get; set; }
        public string bundle { get; set; }
        public bool isEntry { get; set; }
    }
}
