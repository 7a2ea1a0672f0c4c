using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>A hub with its callbacks recorded as lines, and the thermostat stand-ins it links.</summary>
    public class HubRun : IDisposable
    {
        public readonly SOLNOTECAprilAire hub = new SOLNOTECAprilAire { linkSeconds = 12 };
        public readonly List<string> lines = new List<string>();
        public readonly List<ThermostatStandIn> units = new List<ThermostatStandIn>();

        public HubRun()
        {
            // An update line carries the device's ToString, which is where the waits look for text
            // such as cTemp: or ae:.
            hub.onAdd = lhDevice => record("add " + lhDevice.ID);
            hub.onUpdate = lhDevice => record("update " + lhDevice);
            hub.onError = lhMessage => record("error " + lhMessage);
            hub.onInvalidIP = () => record("invalid");
            hub.onBegin = () => record("onBegin");
            hub.onEnd = () => record("onEnd");
        }
        public ThermostatStandIn unit(bool celsius, string mac = null)
        {
            ThermostatStandIn lhUnit = new ThermostatStandIn(0, celsius, mac);
            lhUnit.Start();
            units.Add(lhUnit);
            return lhUnit;
        }
        public static string address(ThermostatStandIn unit)
        {
            return "127.0.0.1:" + unit.port;
        }
        public AprilAireThermostat thermostat(ThermostatStandIn unit)
        {
            return hub.Thermostats.Single(lhThermostat => lhThermostat.Port == unit.port);
        }
        public int count(string text)
        {
            // Callbacks arrive on hub threads while the test reads, so reading and recording both
            // lock the list.
            lock (lines)
                return lines.Count(lhLine => lhLine.Contains(text));
        }
        public bool waitFor(string text, int seconds = 20)
        {
            // Polls for up to seconds, 20 by default, until any recorded line contains text.
            return LicenseTests.waitFor(() => count(text) > 0, seconds);
        }
        public void Dispose()
        {
            hub.Dispose();
            foreach (ThermostatStandIn lhUnit in units)
                lhUnit.Stop();
        }
        private void record(string line)
        {
            lock (lines)
                lines.Add(line);
        }
    }

    /// <summary>A Celsius and a Fahrenheit unit (its address padded with spaces) linked once, with an invalid and a silent address.</summary>
    public class LinkedHub : HubRun
    {
        public readonly ThermostatStandIn celsius;
        public readonly ThermostatStandIn fahrenheit;

        public LinkedHub()
        {
            celsius = unit(true);
            fahrenheit = unit(false, "0A1B2C3D4E5F");
            // Port 0 makes the listener take a free loopback port; it is stopped at once, so the
            // address is left unused and connecting to it fails.
            TcpListener lhSilent = new TcpListener(IPAddress.Loopback, 0);
            lhSilent.Start();
            int lhSilentPort = ((IPEndPoint)lhSilent.LocalEndpoint).Port;
            lhSilent.Stop();
            // The list mixes a space-padded address that must be trimmed, the refusing port, an
            // address with a part over 255, and the Celsius unit a second time, which must not add
            // it twice.
            hub.Link(new[] { address(celsius), " " + address(fahrenheit) + " ", "127.0.0.1:" + lhSilentPort, "300.1.2.3", address(celsius) });
        }
    }

    public class HubTests : IClassFixture<LinkedHub>
    {
        private readonly LinkedHub run;

        public HubTests(LinkedHub run)
        {
            this.run = run;
        }

        [Fact]
        public void Link_establishes_each_unit_once_and_reports_bad_entries()
        {
            Assert.Equal(1, run.count("add 020000"));
            Assert.Equal(1, run.count("add 0A1B2C3D4E5F"));
            // The bad address calls onInvalidIP once and the refusing port gives one Unable to
            // connect error, yet the hub still counts as linked and online.
            Assert.Equal(1, run.count("invalid"));
            Assert.Equal(1, run.count("Unable to connect"));
            Assert.True(run.hub.isLinked && run.hub.isOnline);
            // onBegin is recorded before anything else, and onEnd exactly once.
            Assert.Equal("onBegin", run.lines[0]);
            Assert.Equal(1, run.count("onEnd"));

            AprilAireThermostat lhCelsius = run.thermostat(run.celsius);
            Assert.Equal("Stand-in " + run.celsius.port, lhCelsius.Name);
            Assert.Equal(Convert.ToHexString(run.celsius.mac), lhCelsius.ID);
            Assert.Equal(new[] { "Off", "Heat", "Cool", "Auto" }, lhCelsius.modes.Keys);
            Assert.Equal(new[] { "Auto", "On", "Circulate" }, lhCelsius.fanModes.Keys);
            Assert.Equal(new[] { "Schedule", "Hold", "Away", "Vacation" }, lhCelsius.smartModes.Keys);
            Assert.True(lhCelsius.isCentigrade && lhCelsius.isAvailable);
            // The Celsius unit gets half-degree steps, heat 4.5 to 32 and cool 10 to 37; the
            // Fahrenheit unit gets whole degrees, heat 40 to 90 and cool 50 to 99.
            Assert.Equal(new[] { 4.5, 32, 0.5, 10, 37 }, new[] { lhCelsius.heat.min, lhCelsius.heat.max, lhCelsius.heat.step, lhCelsius.cool.min, lhCelsius.cool.max });

            AprilAireThermostat lhFahrenheit = run.thermostat(run.fahrenheit);
            Assert.False(lhFahrenheit.isCentigrade);
            Assert.Equal(new[] { 40.0, 90, 1, 50, 99 }, new[] { lhFahrenheit.heat.min, lhFahrenheit.heat.max, lhFahrenheit.heat.step, lhFahrenheit.cool.min, lhFahrenheit.cool.max });
        }

        [Fact]
        public void Typed_temperature_and_fault_reach_onUpdate_and_onError()
        {
            AprilAireThermostat lhThermostat = run.thermostat(run.fahrenheit);
            run.fahrenheit.Type("temp 25");
            Assert.True(run.waitFor("cTemp:77 "));
            Assert.True(lhThermostat.hasCurrentTemp);
            run.fahrenheit.Type("fault 7");
            Assert.True(run.waitFor("device fault: 7"));
            Assert.Equal(7, lhThermostat.errorCode);
        }

        [Fact]
        public void Commands_reach_the_unit_and_come_back_in_the_readback()
        {
            ThermostatStandIn lhUnit = run.celsius;
            AprilAireThermostat lhThermostat = run.thermostat(lhUnit);
            lhThermostat.sendModeCommand("Cool");
            lhThermostat.sendFanCommand("Circulate");
            lhThermostat.sendSmartCommand("Away");
            lhThermostat.setHeatTemp(19.5);
            lhThermostat.setCoolTemp(25);
            Assert.True(LicenseTests.waitFor(() => lhUnit.mode == 3 && lhUnit.fan == 3 && lhUnit.hold == 3 && lhUnit.heat == 19.5 && lhUnit.cool == 25, 10));
            Assert.True(LicenseTests.waitFor(() => lhThermostat.heat.value == 19.5 && lhThermostat.cool.value == 25, 5));
            Assert.Equal(new[] { "Cool", "Circulate", "Away" }, new[] { lhThermostat.currentMode, lhThermostat.currentFanMode, lhThermostat.currentSmart });

            // Auto centres the band of the current width on the value asked for.
            lhThermostat.sendModeCommand("Auto");
            // The band from 19.5 to 25 is 5.5 wide, so centring it on 23 gives 20.25 and 25.75,
            // which arrive as 20.5 and 26; the readback's auto value is their midpoint, 23.25.
            lhThermostat.setAutoTemp(23);
            Assert.True(LicenseTests.waitFor(() => lhUnit.heat == 20.5 && lhUnit.cool == 26, 10));
            Assert.True(LicenseTests.waitFor(() => lhThermostat.auto.value == 23.25, 5));

            // A Fahrenheit unit's setpoint goes out in half degrees Celsius.
            run.thermostat(run.fahrenheit).setHeatTemp(65);
            // 65 °F is 18.33 °C, which reaches the unit as 18.5, the nearest half degree.
            Assert.True(LicenseTests.waitFor(() => run.fahrenheit.heat == 18.5, 10));
        }

        [Fact]
        public void A_refused_setpoint_raises_onError_and_the_readback_restores_it()
        {
            AprilAireThermostat lhThermostat = run.thermostat(run.celsius);
            double lhGood = run.celsius.heat;
            lhThermostat.setHeatTemp(40);
            Assert.True(run.waitFor("rejected by the April Aire device: invalid value"));
            Assert.True(LicenseTests.waitFor(() => lhThermostat.heat.value == lhGood, 5));
            Assert.Equal(lhGood, run.celsius.heat);
        }

        [Fact]
        public void An_unknown_mode_sends_nothing()
        {
            int lhWrites = run.celsius.writes;
            run.thermostat(run.celsius).sendModeCommand("Turbo");
            Thread.Sleep(1500);
            Assert.Equal(lhWrites, run.celsius.writes);
        }

        [Fact]
        public void Refresh_brings_an_update_from_each_unit()
        {
            // Lines already recorded are counted first because the fixture is shared; Refresh must
            // then add at least one more for each unit.
            int lhCelsius = run.count("Stand-in " + run.celsius.port + ": ap:");
            int lhFahrenheit = run.count("Stand-in " + run.fahrenheit.port + ": ap:");
            run.hub.Refresh();
            Assert.True(LicenseTests.waitFor(() => run.count("Stand-in " + run.celsius.port + ": ap:") > lhCelsius && run.count("Stand-in " + run.fahrenheit.port + ": ap:") > lhFahrenheit, 10));
        }
    }
}
