using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Presence and state of one optional light subsystem.
    /// </summary>
    public class SOLNOTECSubLight
    {
        /// <summary>Whether the device reports this subsystem at all.</summary>
        public bool isPresent  { get; set; }

        /// <summary>Whether the subsystem is shown; defaults to true.</summary>
        public bool isShown    { get; set; } = true;

        /// <summary>Whether the subsystem reports a level, as opposed to a binary state.</summary>
        public bool hasLevel   { get; set; }

        /// <summary>Last known on/off state.</summary>
        public bool isOn       { get; set; }

        /// <summary>Last known level; used when <see cref="hasLevel"/> is set.</summary>
        public double level    { get; set; }

        /// <summary>Scale for <see cref="level"/>.</summary>
        public SOLNOTECScale scale { get; set; } = new SOLNOTECScale();
    }

    /// <summary>
    /// Device that is a switch (includes conventional loads and canned scenes).
    /// May be dimmable, in which case a fade level (0-100) is available.
    /// May also have a timed intensity helper (ramp up, down and stop, which perform
    /// dimming during the time period based on starting and ending brightness).
    /// </summary>
    public class SOLNOTECSwitchDevice : SOLNOTECBaseDevice
    {
        /// <summary>Classification of a switch nature, if known.</summary>
        public SOLNOTECSwitchCat Category { get; set; }

        /// <summary>Does the switch support dimming?</summary>
        public bool isDimmable { get; set; }

        /// <summary>Does the switch support timed intensity increase/decrease?</summary>
        public bool hasIntRamp { get; set; }

        /// <summary>Last known intensity (0-100).</summary>
        public double I { get; set; }

        /// <summary>Intensity scale for the last known level.</summary>
        public SOLNOTECScale IScale { get; set; } = new SOLNOTECScale();

        /// <summary>Last known fade time in ms.</summary>
        public long TT
        {
            get;
            set;
        }

        /// <summary>Device's fade time unit if not in ms (e.g. sec or tenths).</summary>
        public long TTunitMs { get; set; } = 1;

        /// <summary>Last known fade time in device units.</summary>
        public long TTdevice
        {
            get 
            {
                // A unit of zero or less is treated as milliseconds, so the division never divides
                // by zero. With a unit of 100 and TT of 2500, the device value is 25; the integer
                // division drops any remainder, so 2550 ms also reads as 25.
                if (TTunitMs > 0)
                    return TT / TTunitMs;
                else
                    return TT; 
            }
            set 
            { 
                // Same guard as the getter. Writing 25 with a unit of 100 stores 2500 ms, so TT
                // always holds milliseconds whatever the device unit.
                if (TTunitMs > 0)
                    TT = value * TTunitMs;
                else
                    TT = value; 
            }
        }

        /// <summary>Set On for the specified fade time</summary>
        public void setOn(long fade)
        {
            // The log line is written before TT changes, so it shows the requested fade and not
            // the previous one.
            onConsole?.Invoke(String.Format("Device '{0}': Set On fade {1} ms", Name, fade));

            // TT must be set before the parameterless overload runs, because overrides of setOn()
            // read the fade from TT and take no argument.
            TT = fade;
            setOn();
        }

        /// <summary>Set Off for the specified fade time</summary>
        public void setOff(long fade)
        {
            onConsole?.Invoke(String.Format("Device '{0}': Set Off fade {1} ms", Name, fade));

            // Same order as setOn(long): the fade is stored first so that setOff() sees it.
            TT = fade;
            setOff();
        }

        /// <summary>Set intensity for the specified fade time; only valid for dimmable devices</summary>
        /// <param name="i">Intensity; zero is off but maintains intensity</param>
        public void setI(double i, long fade)
        {
            onConsole?.Invoke(String.Format("Device '{0}': Set I {1}% fade {2} ms", Name, i, fade));

            I = i;
            TT = fade;
            setI();
        }

        /// <summary>
        /// These base methods do nothing. A subclass that supports a command overrides it, so
        /// calling one on an unsupported device is silently ignored.
        /// </summary>
        public virtual void setOn(){ }
        public virtual void setOff(){ }
        public virtual void setI() { }
        public virtual void setIntUp() { }
        public virtual void setIntDown() { }
        public virtual void setIntStop() { }
    }

    /// <summary>
    /// Device that is Open-Close-Stop.
    /// May have an additional position input that performs a continuous open or close
    /// up to that device percentage open.
    /// </summary>
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>Last known position (0-100%)</summary>
        public double position
        {
            get;
            set;
        }

        /// <summary>Output scale for position</summary>
        public SOLNOTECScale positionScale { get; set; } = new SOLNOTECScale();

        /// <summary>Tells if device has any position capability</summary>
        public bool hasPosition { get; set; }

        /// <summary>Tells if device has a tilt-open and tilt-close capability</summary>
        public bool hasTilt { get; set; }

        /// <summary>Last known tilt setting (0-100%)</summary>
        public double tilt
        {
            get;
            set;
        }

        /// <summary>Tells if device has a tilt-open capability</summary>
        public bool hasOpenTilt { get; set; }

        /// <summary>Tells if device has a tilt-close capability</summary>
        public bool hasCloseTilt { get; set; }

        /// <summary>Open fully</summary>
        public virtual void setOpen() { }

        /// <summary>Close fully</summary>
        public virtual void setClose() { }

        /// <summary>Immediately stop position tracking</summary>
        public virtual void setStop() { }

        /// <summary>Set position</summary>
        public virtual void setPosition(double value) { }

        /// <summary>Set tilt position fully open</summary>
        public virtual void setTiltOpen() { }

        /// <summary>Set tilt position fully closed</summary>
        public virtual void setTiltClose() { }

        /// <summary>Set tilt position</summary>
        public virtual void setTiltPosition(double value) { }
    }

    /// <summary>
    /// One weather alert. Start and end stay at DateTime.MinValue when the source gives no period.
    /// </summary>
    public class SOLNOTECWeatherAlert
    {
        /// <summary>Unique alert identifier</summary>
        public string id { get; set; } = String.Empty;

        /// <summary>Event name, time of day agnostic</summary>
        public string eventName { get; set; } = String.Empty;

        /// <summary>Full text string</summary>
        public string headline { get; set; } = String.Empty;

        /// <summary>Watch, warning, advisory, etc</summary>
        public string severity { get; set; } = String.Empty;

        /// <summary>Start of alert period local time</summary>
        public DateTime start { get; set; } = DateTime.MinValue;

        /// <summary>End of alert period local time</summary>
        public DateTime end { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Used in logs; it leaves out id and headline so the line stays short.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}, Severity={1}, Start={2}, End={3}", eventName, severity, start, end);
        }
    }

    /// <summary>
    /// Weather observation device which includes wind, precipitation, temperature, humidity,
    /// UV/solar, and lightning metrics, plus an optional forecast. All wind/temp values are in
    /// the scale properties. Precip is generally in mm. UV is 0-16 index. Pressure is
    /// barometric pressure unless isStationPressure is set. Battery refers to an on-board battery.
    /// </summary>
    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
    {
        /// <summary>True if this device has wind capability</summary>
        public bool hasWind { get; set; }

        /// <summary>Instantaneous wind speed</summary>
        public double windSpeed { get; set; }

        /// <summary>Latest gust speed</summary>
        public double windGust { get; set; }

        /// <summary>Latest lull speed</summary>
        public double windLull { get; set; }

        /// <summary>Direction of wind in degrees (0-359)</summary>
        public long windDirection { get; set; }

        /// <summary>True if this device has last available rain observation capability</summary>
        public bool hasRain { get; set; }

        /// <summary>Tells whether the rain rate is non-zero at device detection time</summary>
        public bool isRaining { get; set; }

        /// <summary>Current rain rate</summary>
        public double rainRate { get; set; }

        /// <summary>Rainfall accumulated since the start of the day</summary>
        public double rainToday { get; set; }

        /// <summary>True if this device has UV index</summary>
        public bool hasUV { get; set; }

        /// <summary>Last available UV index (0-16)</summary>
        public double uv { get; set; }

        /// <summary>True if this device has solar radiation measurement</summary>
        public bool hasSolarRadiation { get; set; }

        /// <summary>Last value of solar radiation (W/m^2)</summary>
        public long solarRadiation { get; set; }

        /// <summary>True if this device has storm event detection</summary>
        public bool hasLightning { get; set; }

        /// <summary>Distance to last detected lightning event</summary>
        public long lightningDistance { get; set; }

        /// <summary>Detected count of lightning events in last hour</summary>
        public long lightningCount { get; set; }

        /// <summary>Time of last detected lightning event</summary>
        public DateTime lightningTime { get; set; } = DateTime.MinValue;

        /// <summary>True if this device has a battery</summary>
        public bool hasBattery { get; set; }

        /// <summary>Detected battery voltage</summary>
        public double batteryVolts { get; set; }

        /// <summary>True if this device has a forecast</summary>
        public bool hasForecast { get; set; }

        /// <summary>High level description of the current weather conditions</summary>
        public string conditions { get; set; } = String.Empty;

        /// <summary>Data for the next several days, including the current day</summary>
        public List<SOLNOTECWeatherForecast> forecast { get; set; } = new List<SOLNOTECWeatherForecast>();

        /// <summary>Last time data was obtained from the service</summary>
        public DateTime updated { get; set; } = DateTime.MinValue;

        /// <summary>True if this device implementation has alert capability</summary>
        public bool hasAlerts { get; set; }

        /// <summary>List of alert events as applicable</summary>
        public List<SOLNOTECWeatherAlert> alerts { get; set; } = new List<SOLNOTECWeatherAlert>();

        /// <summary>True if this device has additional station sensors</summary>
        public bool hasSensors { get; set; }

        /// <summary>List of additional sensor data</summary>
        public List<SOLNOTECWeatherSensor> sensors { get; set; } = new List<SOLNOTECWeatherSensor>();

        /// <summary>True if pressure value is station pressure rather than barometric</summary>
        public bool isStationPressure { get; set; }

        /// <summary>True if the elevation property is valid</summary>
        public bool hasElevation { get; set; }

        /// <summary>Elevation above sea level, may be used in a computed pressure reading</summary>
        public double elevation { get; set; }

        /// <summary>
        /// Each group prints N/A when its has-flag is clear, so values left at zero are not shown
        /// as readings. The forecast count always prints, and shows 0 when the list is empty.
        /// </summary>
        public override string ToString()
        {
            return "Device [" + ID + "]=" + Name +
                ", Temp=" + (hasTemperature ? String.Format("{0:F1}", temperature) : "N/A") +
                ", Hum=" + (hasHumidity ? String.Format("{0:F1}", humidity) : "N/A") +
                ", Wind=" + (hasWind ? String.Format("{0:F1}/{1:F1} @ {2}", windSpeed, windGust, windDirection) : "N/A") +
                ", Rain=" + (hasRain ? String.Format("{0}/{1}", isRaining, rainToday) : "N/A") +
                ", Metros/Fcst=" + String.Format("{0}/{1}", (hasLightning ? String.Format("{0}/{1}", lightningCount, lightningDistance) : "N/A"), forecast.Count);
        }
    }

    /// <summary>One daily forecast element, providing information on the specified day as it pertains to the device.</summary>
    public class SOLNOTECWeatherForecast
    {
        /// <summary>Calendar date and time (local)</summary>
        public DateTime date { get; set; } = DateTime.MinValue;

        /// <summary>General description of forecast conditions</summary>
        public string conditions { get; set; } = String.Empty;

        /// <summary>Device defined symbolic description of icon matching forecast type</summary>
        public string icon { get; set; } = String.Empty;

        /// <summary>High temperature for the day</summary>
        public double high { get; set; }

        /// <summary>Low temperature for the day in the same scale as high</summary>
        public double low { get; set; }

        /// <summary>Probability of precipitation (0-100%)</summary>
        public long precipChance { get; set; }

        /// <summary>
        /// A date still at DateTime.MinValue prints as that minimum date, which marks a forecast
        /// entry that was never filled in.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}, {1}, High={2}, Low={3}, PoP={4}", date, conditions, high, low, precipChance);
        }
    }

    /// <summary>One additional environmental sensor reported by a <see cref="SOLNOTECWeatherDevice"/>.</summary>
    public class SOLNOTECWeatherSensor
    {
        /// <summary>Sensor-defined identifier, unique within the device (e.g. channel or sensor +ID)</summary>
        public string id { get; set; } = String.Empty;

        /// <summary>User-friendly sensor name</summary>
        public string name { get; set; } = String.Empty;

        /// <summary>What kind of sensor this is</summary>
        public SOLNOTECWeatherSensorKind kind { get; set; }

        /// <summary>Whether the sensor is currently present</summary>
        public bool isPresent { get; set; }

        /// <summary>Current temperature reading</summary>
        public double temperature { get; set; }

        /// <summary>Current humidity reading, -1 when not provided by the device</summary>
        public long humidity { get; set; } = -1;

        /// <summary>Current sensor value</summary>
        public double value { get; set; }

        /// <summary>True when a leak/wetness is detected; only meaningful for leak sensors</summary>
        public bool isWet { get; set; }

        /// <summary>
        /// A sensor that is not present gets a [gone] suffix. Humidity prints -1 when the device
        /// does not provide it.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} {1} ({2}){3}: T={4}, H={5}, P={6}, Wet={7}", id, name, kind, isPresent ? String.Empty : " [gone]",
                temperature, humidity, value, isWet);
        }
    }
}
