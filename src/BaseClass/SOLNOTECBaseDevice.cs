using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Identity, availability and log callbacks shared by every device.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; } = String.Empty;
        public string Name { get; set; } = String.Empty;
        public string Address { get; set; } = String.Empty;
        public string Manufacturer { get; set; } = String.Empty;
        public string Model { get; set; } = String.Empty;
        public string MAC { get; set; } = String.Empty;
        public string FirmwareVersion { get; set; } = String.Empty;
        public string SerialNumber { get; set; } = String.Empty;

        /// <summary>Whether the device answers at present.</summary>
        public bool isAvailable { get; set; }

        /// <summary>Receives the device's log lines.</summary>
        public Action<string> onConsole { get; set; }

        /// <summary>Receives the exceptions the device catches, with where they were caught.</summary>
        public Action<string, Exception> onException { get; set; }

        public override string ToString()
        {
            return "Device [" + ID + "]=" + Name;
        }
    }

    /// <summary>Device that measures temperature and humidity.</summary>
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public bool hasTemperature { get; set; }
        public double temperature { get; set; }
        public bool hasHumidity { get; set; }
        public double humidity { get; set; }
    }

    /// <summary>Base of the devices that open, close and stop.</summary>
    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
    }

    /// <summary>Device that shows a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        /// <summary>Cover type handed on to the list built for the device.</summary>
        public string coverType { get; set; } = String.Empty;
    }

    /// <summary>Range, step and last value of one level.</summary>
    public class SOLNOTECScale
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
    }

    /// <summary>Nature of a switch: a conventional load or a canned scene, if known.</summary>
    public enum SOLNOTECSwitchCat
    {
        Unknown,
        Load,
        Scene
    }

    /// <summary>What an additional weather station sensor measures.</summary>
    public enum SOLNOTECWeatherSensorKind
    {
        Temperature,
        Humidity,
        Leak
    }
}
