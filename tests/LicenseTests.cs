/*
 * Checks the license file naming rules, flag files in a folder, the driver's version and license
 * markers, the debug switch and the processor version. The naming tests are pure string round
 * trips. The flag tests write real files, one in a fresh temporary folder and the others in the
 * shared folders that ensureDirs creates. The debug switch is waited on because it picks up its
 * flag file by itself. waitFor here is also the polling helper the hub tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        private static readonly Assembly cDriver = typeof(SOLNOTECAprilAire).Assembly;

        public static bool waitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms until the condition holds or the deadline passes, then evaluates
            // it once more, so a condition that turns true at the deadline still counts.
            DateTime lhUntil = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < lhUntil)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void Entry_names_round_trip_through_parse()
        {
            // The key is trimmed and upper-cased, spaces and the ~ separator are stripped from the
            // id, and only 1.2 is kept from v1.2-beta; the fields join in the order key, sku, id,
            // version, bundle.
            string lhName = SOLNOTECLicenseFiles.entryName("AA1", " ab-12 ", "id 7~x", "v1.2-beta", "HVAC");
            Assert.Equal("AB-12~AA1~id7x~1.2~HVAC", lhName);
            SkuKey lhEntry = SOLNOTECLicenseFiles.parse(lhName);
            Assert.Equal(new[] { "AA1", "AB-12", "id7x", "1.2", "HVAC" }, new[] { lhEntry.sku, lhEntry.key, lhEntry.id, lhEntry.version, lhEntry.bundle });
            Assert.True(lhEntry.isEntry);

            // An empty key is written as PLAIN, an empty id leaves an empty field, and NOBUNDLE
            // adds no field; parsing PLAIN gives back an empty key.
            Assert.Equal("PLAIN~AA1~~1.2", SOLNOTECLicenseFiles.entryName("AA1", "", "", "1.2", "NOBUNDLE"));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.parse("PLAIN~AA1~~1.2").key);
            // A key of XYZ comes back from parse as INVALID.
            Assert.Equal("INVALID", SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("AA1", "XYZ")).key);

            SkuKey lhFree = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("AA1", "id2"));
            Assert.True(SOLNOTECLicenseFiles.isFree(lhFree));
            Assert.False(SOLNOTECLicenseFiles.isFree(lhEntry));

            // A name not in entry form is not an entry, and the whole name becomes the sku.
            SkuKey lhOther = SOLNOTECLicenseFiles.parse("readme.txt");
            Assert.False(lhOther.isEntry);
            Assert.Equal("readme.txt", lhOther.sku);
        }

        [Fact]
        public void Site_and_bundle_names()
        {
            Assert.Equal("PLAIN~SITE", SOLNOTECLicenseFiles.siteName(""));
            Assert.Equal("BUNDLE-HVAC", SOLNOTECLicenseFiles.bundleSku("HVAC"));
            Assert.Equal("HVAC", SOLNOTECLicenseFiles.bundleOfSku("BUNDLE-HVAC"));
            // bundleName upper-cases the key, 0f to 0F, and joins it to the bundle sku with ~.
            Assert.Equal("0F~BUNDLE-HVAC", SOLNOTECLicenseFiles.bundleName("HVAC", "0f"));
            Assert.False(SOLNOTECLicenseFiles.isBundle("LIGHTS"));
            // Only known bundle names map: LIGHTS is no bundle, so its sku is empty, and a sku
            // without the BUNDLE- prefix names no bundle.
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleSku("LIGHTS"));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleOfSku("HVAC"));
        }

        [Fact]
        public void Flag_files_are_written_listed_and_cleared()
        {
            // A fresh folder under the temp path keeps this test apart from the others, and the
            // finally block removes it even when an assert fails.
            string lhFolder = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lhFolder);
            try
            {
                string lhName = SOLNOTECLicenseFiles.entryName("AA1", "0F");
                SOLNOTECLicenseFiles.writeFlag(lhFolder, lhName);
                SOLNOTECLicenseFiles.writeFlag(lhFolder, "AA2");
                Assert.True(SOLNOTECLicenseFiles.flagExists(lhFolder, "AA2"));
                Assert.False(SOLNOTECLicenseFiles.flagExists(lhFolder, "AA3"));
                // list parses each file name, so the entry written for AA1 lists under its sku,
                // AA1, beside the plain AA2 flag.
                Assert.Equal(new[] { "AA1", "AA2" }, SOLNOTECLicenseFiles.list(lhFolder).Select(lhEntry => lhEntry.sku).OrderBy(lhSku => lhSku));

                SOLNOTECLicenseFiles.delete(lhFolder, "AA2");
                Assert.False(SOLNOTECLicenseFiles.flagExists(lhFolder, "AA2"));
                SOLNOTECLicenseFiles.writeFlag(lhFolder, SOLNOTECLicensePaths.cWildcard);
                // Once the wildcard flag exists, flagExists holds for any sku, even one never
                // written.
                Assert.True(SOLNOTECLicenseFiles.flagExists(lhFolder, "AA3"));

                SOLNOTECLicenseFiles.clearFolder(lhFolder);
                // clearFolder removes the wildcard as well, so AA3 is no longer found.
                Assert.Empty(SOLNOTECLicenseFiles.list(lhFolder));
                Assert.False(SOLNOTECLicenseFiles.flagExists(lhFolder, "AA3"));
            }
            finally
            {
                Directory.Delete(lhFolder, true);
            }
        }

        [Fact]
        public void Driver_info_and_development_flag()
        {
            Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(cDriver));
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(cDriver));
            // The test assembly carries no license marker, so the answer is null rather than
            // false.
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));

            SOLNOTECLicenseFiles.ensureDirs();
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            // The debug flag sits in the shared development folder and is deleted again at the
            // end, so later tests start without it.
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDevelopment, SOLNOTECLicensePaths.cDebug);
            Assert.True(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDevelopment, SOLNOTECLicensePaths.cDebug);
        }

        [Fact]
        public void Debug_switch_follows_its_flag_file()
        {
            SOLNOTECLicenseFiles.ensureDirs();
            List<string> lhLines = new List<string>();
            List<bool> lhChanges = new List<bool>();
            using (SOLNOTECDebugSwitch lhSwitch = new SOLNOTECDebugSwitch(cDriver, "Test", false) { onChanged = lhChanges.Add })
            {
                // displayMessage is replaced before Start, so the list catches every line the
                // logger shows.
                lhSwitch.Logger.displayMessage = lhLines.Add;
                lhSwitch.Start();
                Assert.Equal("1.0.0", lhSwitch.driverVersion);
                lhSwitch.Log("before");
                // A flag named after the driver assembly turns the switch on; the switch notices
                // the file by itself, so the test polls for up to 5 seconds.
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDevelopment, cDriver.GetName().Name);
                Assert.True(waitFor(() => lhSwitch.isOn, 5));
                lhSwitch.Log("while debugging");
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDevelopment, cDriver.GetName().Name);
                Assert.True(waitFor(() => !lhSwitch.isOn, 5));
                Assert.Equal(new[] { true, false }, lhChanges);
                // Only the line logged while the switch was on is shown, and onChanged fired once
                // per change, true then false.
                Assert.Equal(new[] { "while debugging" }, lhLines);
            }
        }

        [Fact]
        public void Processor_version_comes_from_the_console()
        {
            Version lhHost = typeof(CrestronConsole).Assembly.GetName().Version;
            // The console's version answer is built from the CrestronConsole assembly's version,
            // so the expected text is built from the same numbers.
            Assert.Equal(string.Format("{0}.{1}.{2}", lhHost.Major, lhHost.Minor, lhHost.Build), SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(lhHost.Major, lhHost.Minor));
            // atLeast compares major, then minor: the host's own pair passes, one minor higher
            // fails, and the next major fails whatever the minor.
            Assert.False(SOLNOTECHomeVersion.atLeast(lhHost.Major, lhHost.Minor + 1));
            Assert.False(SOLNOTECHomeVersion.atLeast(lhHost.Major + 1, 0));
        }
    }
}
