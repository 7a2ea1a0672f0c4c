/*
 * Checks the base device classes on their own, with no hub. A test subclass records what its
 * overrides see, the switch's fade conversion is traced both ways, the weather types' summaries
 * are compared as whole strings, and the interlock list is driven through two modes. Each test
 * builds its own objects, so no test depends on another.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.API;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class BaseClassTests
    {
        /// <summary>A driver's switch, as one built on the base would override it.</summary>
        private class Dimmer : SOLNOTECSwitchDevice
        {
            /// <summary>
            /// Each override appends the command and the TT it sees, so the test can tell whether
            /// the base stored the fade before calling down.
            /// </summary>
            public readonly List<string> calls = new List<string>();
            public override void setOn() { calls.Add("on " + TT); }
            public override void setOff() { calls.Add("off " + TT); }
            public override void setI() { calls.Add("i " + I + " " + TT); }
        }

        /// <summary>
        /// Supplies the owner the interlock list's constructor asks for; it adds nothing of its
        /// own.
        /// </summary>
        private class Owner : ICPLLCOwner { }

        [Fact]
        public void Switch_commands_store_the_fade_before_the_override_runs()
        {
            List<string> lhLog = new List<string>();
            Dimmer lhDimmer = new Dimmer { Name = "Hall", onConsole = lhLog.Add };
            // setOn(1500) logs through onConsole and then calls the parameterless override, which
            // must already read TT as 1500.
            lhDimmer.setOn(1500);
            lhDimmer.setOff(200);
            lhDimmer.setI(55, 300);
            Assert.Equal(new[] { "on 1500", "off 200", "i 55 300" }, lhDimmer.calls);
            Assert.Equal("Device 'Hall': Set On fade 1500 ms", lhLog[0]);
        }

        [Fact]
        public void TTdevice_converts_between_ms_and_device_units()
        {
            // 2550 ms over 100 ms units is 25.5, and the getter reports 25, so the fraction is
            // dropped; setting 30 units gives back 3000 ms.
            SOLNOTECSwitchDevice lhSwitch = new SOLNOTECSwitchDevice { TTunitMs = 100, TT = 2550 };
            Assert.Equal(25, lhSwitch.TTdevice);
            lhSwitch.TTdevice = 30;
            Assert.Equal(3000, lhSwitch.TT);
            // With a zero unit the conversion passes values through instead of dividing by zero: 7
            // in, 7 out, either way.
            lhSwitch.TTunitMs = 0;
            lhSwitch.TTdevice = 7;
            Assert.Equal(7, lhSwitch.TT);
            Assert.Equal(7, lhSwitch.TTdevice);
        }

        [Fact]
        public void Weather_summary_prints_NA_for_groups_it_lacks()
        {
            SOLNOTECWeatherDevice lhWeather = new SOLNOTECWeatherDevice { ID = "w1", Name = "Roof", temperature = 21.46, humidity = 40 };
            // Values alone print nothing: each group stays N/A until its has flag is set, and the
            // number after the last slash is the forecast count, 0 here.
            Assert.Equal("Device [w1]=Roof, Temp=N/A, Hum=N/A, Wind=N/A, Rain=N/A, Metros/Fcst=N/A/0", lhWeather.ToString());
            lhWeather.hasTemperature = lhWeather.hasHumidity = lhWeather.hasWind = lhWeather.hasRain = lhWeather.hasLightning = true;
            lhWeather.windSpeed = 3;
            lhWeather.windGust = 5;
            lhWeather.windDirection = 270;
            lhWeather.isRaining = true;
            lhWeather.rainToday = 1.5;
            lhWeather.lightningCount = 2;
            lhWeather.lightningDistance = 10;
            lhWeather.forecast.Add(new SOLNOTECWeatherForecast());
            // 21.46 prints rounded to one decimal as 21.5 and 40 as 40.0; wind shows speed/gust @
            // direction, rain shows isRaining/rainToday, and the last group is lightning
            // count/distance/forecast count.
            Assert.Equal("Device [w1]=Roof, Temp=21.5, Hum=40.0, Wind=3.0/5.0 @ 270, Rain=True/1.5, Metros/Fcst=2/10/1", lhWeather.ToString());
        }

        [Fact]
        public void Weather_sensor_summary_marks_a_gone_sensor()
        {
            SOLNOTECWeatherSensor lhSensor = new SOLNOTECWeatherSensor { id = "3", name = "Pool", kind = SOLNOTECWeatherSensorKind.Temperature, isPresent = true, temperature = 27.5 };
            // Unset humidity shows as -1 and pressure as 0; clearing isPresent inserts [gone]
            // after the kind.
            Assert.Equal("3 Pool (Temperature): T=27.5, H=-1, P=0, Wet=False", lhSensor.ToString());
            lhSensor.isPresent = false;
            Assert.Equal("3 Pool (Temperature) [gone]: T=27.5, H=-1, P=0, Wet=False", lhSensor.ToString());
        }

        [Fact]
        public void Interlock_list_holds_one_selected_mode()
        {
            CPLLCSDKDeviceListInterlock lhList = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { coverType = "Modes" }, "mode", 4);
            // Current starts empty, and each setMode replaces the previous mode instead of adding
            // a second one.
            Assert.Equal(string.Empty, lhList.Current);
            lhList.setMode("Heat");
            Assert.Equal("Heat", lhList.Current);
            lhList.setMode("Cool");
            Assert.Equal("Cool", lhList.Current);
        }
    }
}
