/*
 * Builds, parses and manages license file names and reads driver details embedded in an assembly.
 * A name is a set of '~'-separated fields: a key part, then the SKU, then an optional id, version
 * and bundle. entryName and freeName build these names and parse splits them back into a SkuKey.
 * The file helpers wrap SOLNOTECFile calls, report failures through onException and return a
 * default instead of throwing. Folder names, special keys and regex patterns come from
 * SOLNOTECLicensePaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;
namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        /// <summary>
        /// Creates the three folders in order; an exception stops the rest and is reported.
        /// </summary>
        public static void ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
            try
            {
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cBase);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cLicenses);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDevelopment);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", exception);
            }
        }
        /// <summary>
        /// Deletes each name matching cPattern; delete reports its own errors, so one failed
        /// deletion does not stop the rest.
        /// </summary>
        public static void clearFolder(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder: " + folder);
            try
            {
                foreach (string lhName in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cPattern))
                    delete(folder, lhName);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", exception);
            }
        }
        /// <summary>
        /// The key goes through fileKey first, so an empty key becomes cPlain and a malformed one
        /// cInvalid. Example: entryName("ABC", "12-ab", "id1", "1.2") gives "12-AB~ABC~id1~1.2".
        /// </summary>
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entryName, Sku: " + sku + ", " + id + ", " + version + ", " + bundle);
            string skuPart = fileKey(key);
            return entryNamePrefix(skuPart, sku, id, version, bundle);
        }
        /// <summary>
        /// Trailing fields are added only up to the last one that is set, but gaps before it stay
        /// as empty fields, so each field keeps its position for parse. With only a bundle the
        /// result is prefix~sku~~~bundle; a bundle not in cBundles is dropped.
        /// </summary>
        private static string entryNamePrefix (string prefix, string sku, string id, string version, string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entryNamePrefix, Sku: " + sku + ", " + id + ", " + version + ", " + bundle);
            string name = string.Format("{0}{1}{2}", prefix, '~', sku);
            string fileId = SOLNOTECLicenseFiles.fileId(id);
            string fileVersion = SOLNOTECLicenseFiles.fileVersion(version);
            string fileBundle = isBundle(bundle) ? bundle : string.Empty;
            if (fileBundle != string.Empty)
                return string.Format("{0}{1}{2}{3}{4}{5}{6}", name, '~', fileId, '~', fileVersion, '~', fileBundle);
            if (fileVersion != string.Empty)
                return string.Format("{0}{1}{2}{3}{4}", name, '~', fileId, '~', fileVersion);
            if (fileId != string.Empty)
                return string.Format("{0}{1}{2}", name, '~', fileId);
            return name;
        }
        /// <summary>
        /// Keeps digits and dots only, up to 16 characters, so 'v1.2.3-beta' becomes '1.2.3'.
        /// Dropping every other character also keeps '~' out of the name.
        /// </summary>
        public static string fileVersion(string version)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
            string lhAccepted = string.Empty;
            string lhTrim = (version ?? string.Empty).Trim();
            for (int lhIndex = 0; lhIndex < lhTrim.Length; lhIndex++)
            {
                char lhChar = lhTrim[lhIndex];
                if (lhAccepted.Length == 16)
                    break;
                if (lhChar == '.' || (lhChar >= '0' && lhChar <= '9'))
                    lhAccepted += lhChar;
            }
            return lhAccepted;
        }
        /// <summary>
        /// Keeps ASCII letters and digits only, up to 32 characters; 'ab-12 cd' becomes 'ab12cd'.
        /// </summary>
        public static string fileId(string id)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
            string lhAccepted = string.Empty;
            string lhTrim = (id ?? string.Empty).Trim();
            for (int lhIndex = 0; lhIndex < lhTrim.Length; lhIndex++)
            {
                char lhChar = lhTrim[lhIndex];
                if (lhAccepted.Length == 32)
                    break;
                if ((lhChar >= '0' && lhChar <= '9') ||
                    (lhChar >= 'A' && lhChar <= 'Z') ||
                    (lhChar >= 'a' && lhChar <= 'z'))
                    lhAccepted += lhChar;
            }
            return lhAccepted;
        }
        /// <summary>
        /// Returns the key upper-cased when it holds only hex digits and '-', so '1a-ff' becomes
        /// '1A-FF'. Empty input maps to cPlain; more than 64 characters, or any other character,
        /// maps to cInvalid, so a bad key still yields a name.
        /// </summary>
        public static string fileKey(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
            string lhUpper = (key ?? string.Empty).Trim().ToUpper();
            if (lhUpper == string.Empty)
                return SOLNOTECLicensePaths.cPlain;
            if (lhUpper.Length > 64)
                return SOLNOTECLicensePaths.cInvalid;
            foreach (char lhChar in lhUpper)
            {
                if (lhChar == '-')
                    continue;
                if (lhChar >= '0' && lhChar <= '9')
                    continue;
                if (lhChar >= 'A' && lhChar <= 'F')
                    continue;
                return SOLNOTECLicensePaths.cInvalid;
            }
            return lhUpper;
        }
        /// <summary>
        /// Uses the cFree marker where a key would go, so isFree can recognise the parsed name.
        /// </summary>
        public static string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.freeName, Sku: " + sku + ", " + id + ", " + version);
            return entryNamePrefix(SOLNOTECLicensePaths.cFree, sku, id, version, string.Empty);
        }
        public static bool isFree(SkuKey sk)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isFree: " + sk.sku);
            // Compared against the raw parsed key; parse blanks the key only when it equals
            // cPlain, so cFree survives.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFree, StringComparison.Ordinal);
        }
        public static string siteName(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
            // A site entry is an ordinary entry whose SKU is cSite.
            return entryName(SOLNOTECLicensePaths.cSite, key);
        }
        public static bool isBundle(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle: " + bundle);
            return !string.IsNullOrEmpty(bundle) &&
                Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }
        /// <summary>
        /// Empty for unknown bundles. bundleOfSku reverses this, returning b from bundleSku(b) for
        /// each listed bundle.
        /// </summary>
        public static string bundleSku(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku: " + bundle);
            if (!isBundle(bundle))
                return string.Empty;
            return SOLNOTECLicensePaths.cBundlePrefix + bundle;
        }
        public static string bundleOfSku(string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku: " + sku);
            foreach (string lhBundle in SOLNOTECLicensePaths.cBundles)
            {
                if (string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + lhBundle, StringComparison.Ordinal))
                    return lhBundle;
            }
            return string.Empty;
        }
        public static string bundleName(string bundle, string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName: " + bundle);
            return entryName(bundleSku(bundle), key);
        }
        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag: " + folder + ", " + name);
            writeFlagFile(folder, name);
        }
        private static void writeFlagFile(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeEmptyFile: " + folder + ", " + name);
            try
            {
                // An existing file is left as it is, so its content is never overwritten;
                // otherwise an empty file is written.
                if (SOLNOTECFile.Exists(folder, name))
                    return;
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.writeEmptyFile", exception);
            }
        }
        public static void delete(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.delete: " + folder + ", " + name);
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.delete", exception);
            }
        }
        /// <summary>
        /// Two to five fields count as an entry; any other count keeps the whole name as sku with
        /// every other field empty. Example: '12-AB~ABC~id1~1.2' gives key 12-AB, sku ABC, id id1
        /// and version 1.2. A cPlain first field is turned back into an empty key.
        /// </summary>
        public static SkuKey parse(string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.parse: " + name);
            string[] lhParts = (name ?? string.Empty).Split('~');
            bool lhIsEntry = lhParts.Length >= 2 && lhParts.Length <= 5;
            SkuKey entry = new SkuKey
            {
                sku = lhIsEntry ? lhParts[1] : (name ?? string.Empty),
                key = lhIsEntry && lhParts[0] != SOLNOTECLicensePaths.cPlain ? lhParts[0] : string.Empty,
                id = lhIsEntry && lhParts.Length >= 3 ? lhParts[2] : string.Empty,
                version = lhIsEntry && lhParts.Length >= 4 ? lhParts[3] : string.Empty,
                bundle = lhIsEntry && lhParts.Length == 5 ? lhParts[4] : string.Empty,
                isEntry = lhIsEntry
            };
            return entry;
        }
        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.list: " + folder);
            List<SkuKey> lixLicense = new List<SkuKey>();
            try
            {
                // A failure part way through still returns the entries parsed so far.
                foreach (string lhName in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cPattern))
                    lixLicense.Add(parse(lhName));
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.list", exception);
            }
            return lixLicense;
        }
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
            // Groups[1] of cDriverVersionPattern holds the version; the result is empty when the
            // resource is missing or does not match.
            Match lhMatch = Regex.Match(resourceText(assembly), SOLNOTECLicensePaths.cDriverVersionPattern);
            if (!lhMatch.Success)
                return string.Empty;
            return lhMatch.Groups[1].Value;
        }
        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");
            // Three states: null when the pattern is absent, true when the captured value is
            // 'true' in any case, and false for any other value.
            Match lhMatch = Regex.Match(resourceText(assembly), SOLNOTECLicensePaths.cLicenseRequiredPattern, RegexOptions.IgnoreCase);
            if (!lhMatch.Success)
                return null;
            return string.Equals(lhMatch.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
        }
        private static string resourceText(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.infoResourceText");
            try
            {
                // Matches any resource whose name ends with '<assembly name>.Info.txt', ignoring
                // case, and reads the first one found as text.
                string lhHead = assembly.GetName().Name + ".Info.txt";
                foreach (string lhInfo in assembly.GetManifestResourceNames())
                {
                    if (!lhInfo.EndsWith(lhHead, StringComparison.OrdinalIgnoreCase))
                        continue;
                    using (Stream lhStream = assembly.GetManifestResourceStream(lhInfo))
                    using (StreamReader lhReader = new StreamReader(lhStream))
                        return lhReader.ReadToEnd();
                }
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.infoResourceText", exception);
            }
            return string.Empty;
        }
        public static bool isDevelopment()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
            try
            {
                // Development mode means the cDebug file exists in the development folder; errors
                // count as not development.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cDevelopment, SOLNOTECLicensePaths.cDebug);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", exception);
                return false;
            }
        }
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists: " + folder + ", " + sku);
            try
            {
                // A wildcard file in the folder grants every SKU; errors return false.
                if (SOLNOTECFile.Exists(folder, sku))
                    return true;
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cWildcard))
                    return true;
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.exists", exception);
            }
            return false;
        }
    }
}
