using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Heating and cooling device. The mode lists map a display name to the device's numeric
    /// value as text; heat, cool and auto hold the setpoint limits and values in display units.
    /// </summary>
    public class CPLLCHVACDevice : SOLNOTECSensorDevice
    {
        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public bool useSingleSetPoint { get; set; }
        public bool hasCurrentTemp { get; set; }
        public double currentTemp { get; set; }
        public bool isCentigrade { get; set; }
        public bool isOn { get; set; }
        public string acMode { get; set; } = String.Empty;
        public string currentMode { get; set; } = String.Empty;
        public string currentFanMode { get; set; } = String.Empty;
        public string currentSmart { get; set; } = String.Empty;
        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();
        public SOLNOTECScale heat { get; } = new SOLNOTECScale();
        public SOLNOTECScale cool { get; } = new SOLNOTECScale();
        public SOLNOTECScale auto { get; } = new SOLNOTECScale();

        /// <summary>
        /// These base commands do nothing. A device that supports one overrides it.
        /// </summary>
        public virtual void sendModeCommand(string mode) { }
        public virtual void sendFanCommand(string command) { }
        public virtual void sendSmartCommand(string command) { }
        public virtual void setHeatTemp(double temp) { }
        public virtual void setCoolTemp(double temp) { }
        public virtual void setAutoTemp(double temp) { }
        public virtual void sync() { }
    }
}
