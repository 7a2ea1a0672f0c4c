using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class HubLifecycleTests
    {
        [Fact]
        public void Relink_retires_a_removed_unit_and_readopts_it()
        {
            using (HubRun lhRun = new HubRun())
            {
                ThermostatStandIn lhUnit = lhRun.unit(true);
                lhRun.hub.Link(new[] { HubRun.address(lhUnit) });
                AprilAireThermostat lhThermostat = lhRun.thermostat(lhUnit);

                // Linking an empty list retires the unit: it leaves Thermostats, goes unavailable
                // and disconnected, an update with ae:False is recorded, and onError reports a
                // count of 0.
                lhRun.hub.Link(new string[0]);
                Assert.Empty(lhRun.hub.Thermostats);
                Assert.False(lhThermostat.isAvailable || lhThermostat.isConnected);
                Assert.True(lhRun.waitFor("ae:False"));
                Assert.True(lhRun.waitFor("Unexpected thermostat count: 0"));

                lhRun.hub.Link(new[] { HubRun.address(lhUnit) });
                // Relinking the same address hands back the very same object, and onAdd is not
                // called again, so the add count stays at 1.
                Assert.Same(lhThermostat, lhRun.thermostat(lhUnit));
                Assert.True(LicenseTests.waitFor(() => lhThermostat.isAvailable, 25));
                Assert.Equal(1, lhRun.count("add "));
            }
        }

        [Fact]
        public void A_unit_that_comes_back_at_another_address_is_readopted()
        {
            using (HubRun lhRun = new HubRun())
            {
                ThermostatStandIn lhOld = lhRun.unit(false, "0A0000000001");
                lhRun.hub.Link(new[] { HubRun.address(lhOld) });
                AprilAireThermostat lhThermostat = lhRun.thermostat(lhOld);
                lhRun.hub.Link(new string[0]);
                lhOld.Stop();

                ThermostatStandIn lhNew = lhRun.unit(false, "0A0000000001");
                lhRun.hub.Link(new[] { HubRun.address(lhNew) });
                Assert.True(LicenseTests.waitFor(() => lhRun.hub.Thermostats.Contains(lhThermostat) && lhThermostat.Port == lhNew.port, 5));
                Assert.True(LicenseTests.waitFor(() => lhThermostat.isAvailable && lhNew.connections == 2, 25));
                Assert.Equal(1, lhRun.count("add "));
            }
        }

        [Fact]
        public void A_stopped_unit_goes_unavailable_and_comes_back_by_itself()
        {
            using (HubRun lhRun = new HubRun())
            {
                ThermostatStandIn lhUnit = lhRun.unit(true);
                lhRun.hub.Link(new[] { HubRun.address(lhUnit) });
                AprilAireThermostat lhThermostat = lhRun.thermostat(lhUnit);
                Assert.True(lhThermostat.isAvailable);

                lhUnit.Stop();
                Assert.True(lhRun.waitFor("ae:False", 5));
                lhUnit.Start();
                Assert.True(LicenseTests.waitFor(() => lhThermostat.isAvailable, 25));
                Assert.True(lhRun.waitFor("ae:True"));
            }
        }

        [Fact]
        public void The_link_is_renewed_every_reconnectSeconds()
        {
            using (HubRun lhRun = new HubRun())
            {
                // A 2-second renewal interval means a second connection to the same unit must show
                // up within the 25-second wait.
                lhRun.hub.reconnectSeconds = 2;
                ThermostatStandIn lhUnit = lhRun.unit(true);
                lhRun.hub.Link(new[] { HubRun.address(lhUnit) });
                Assert.True(LicenseTests.waitFor(() => lhUnit.connections >= 2, 25));
                Assert.True(LicenseTests.waitFor(() => lhRun.thermostat(lhUnit).isConnected, 10));
            }
        }

        [Fact]
        public void Dispose_closes_every_link()
        {
            HubRun lhRun = new HubRun();
            ThermostatStandIn lhUnit = lhRun.unit(true);
            lhRun.hub.Link(new[] { HubRun.address(lhUnit) });
            AprilAireThermostat lhThermostat = lhRun.thermostat(lhUnit);
            Assert.True(lhThermostat.isConnected);
            // The asserts run right after Dispose with no wait, so Dispose must clear the
            // connected, available and linked flags before it returns.
            lhRun.Dispose();
            Assert.False(lhThermostat.isConnected || lhThermostat.isAvailable || lhRun.hub.isLinked);
        }
    }
}
