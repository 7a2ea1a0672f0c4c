// The host's part, as a Crestron program does it: link the thermostats given as arguments, print
// what the hub reports, and drive them with typed lines.
// Run: dotnet run --project example -- <address[:port]>...
using System;
using System.Globalization;
using System.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.License;

namespace SOLNOTEC.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            SOLNOTECLicenseFiles.ensureDirs();
            SOLNOTECAprilAire lhHub = new SOLNOTECAprilAire();
            // While debugging is on, the hub's log lines go to the debug switch's logger.
            SOLNOTECDebugSwitch lhDebug = new SOLNOTECDebugSwitch(typeof(SOLNOTECAprilAire).Assembly, "SOLNOTECAprilAire", false);
            // The handler is set before Start, so a change that Start reports already reaches it;
            // turning debugging off hands null to setConsole.
            lhDebug.onChanged = lhOn => lhHub.setConsole(lhOn ? lhDebug.Log : null);
            lhDebug.Start();
            // Every hub callback is set before the first Link, so the events of that link are
            // printed too.
            lhHub.onAdd = lhDevice => Console.WriteLine("onAdd: " + lhDevice);
            lhHub.onUpdate = lhDevice => Console.WriteLine("onUpdate: " + lhDevice);
            lhHub.onError = lhMessage => Console.WriteLine("onError: " + lhMessage);
            lhHub.onInvalidIP = () => Console.WriteLine("onInvalidIP");
            lhHub.onBegin = () => Console.WriteLine("onBegin");
            lhHub.onEnd = () => Console.WriteLine("onEnd");
            lhHub.Link(args);
            Console.WriteLine("commands: mode|fan|hold|heat|cool|auto <n> <value>, refresh, link <address>..., list, quit");
            string lhLine;
            // Input ends when ReadLine gives null at the end of the stream, or at a line that
            // trims to quit, so "  quit " also ends it.
            while ((lhLine = Console.ReadLine()) != null && lhLine.Trim() != "quit")
            {
                // Empty entries are dropped, so runs of spaces never make empty words, and a blank
                // line gives no words and is skipped.
                string[] lhWords = lhLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (lhWords.Length == 0)
                    continue;
                if (lhWords[0] == "refresh")
                    lhHub.Refresh();
                else if (lhWords[0] == "link")
                    lhHub.Link(lhWords.Skip(1));
                else if (lhWords[0] == "list")
                {
                    for (int lhIndex = 0; lhIndex < lhHub.Thermostats.Count; lhIndex++)
                        Console.WriteLine(lhIndex + ": " + lhHub.Thermostats[lhIndex] + " modes: " + string.Join("/", lhHub.Thermostats[lhIndex].modes.Keys));
                }
                else if (lhWords.Length < 3 || !int.TryParse(lhWords[1], out int lhNumber) || lhNumber < 0 || lhNumber >= lhHub.Thermostats.Count)
                    Console.WriteLine("expect: mode|fan|hold|heat|cool|auto <n> <value>, n from list");
                else
                    command(lhHub.Thermostats[lhNumber], lhWords[0], string.Join(" ", lhWords.Skip(2)));
            }
            lhHub.Dispose();
            lhDebug.Dispose();
        }

        private static void command(AprilAireThermostat thermostat, string command, string value)
        {
            // The value is parsed as a number for every command but used only by heat, cool and
            // auto; text that does not parse, such as 21,5, leaves lhTemp at 0, and that 0 is
            // sent.
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lhTemp);
            switch (command)
            {
                case "mode": thermostat.sendModeCommand(value); break;
                case "fan": thermostat.sendFanCommand(value); break;
                case "hold": thermostat.sendSmartCommand(value); break;
                case "heat": thermostat.setHeatTemp(lhTemp); break;
                case "cool": thermostat.setCoolTemp(lhTemp); break;
                case "auto": thermostat.setAutoTemp(lhTemp); break;
                default: Console.WriteLine("unknown command: " + command); break;
            }
        }
    }
}
