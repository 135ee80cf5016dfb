// Stand-in for the installer engine (a host program that cannot run here): it performs nothing,
// and writes each call it receives into its log, the way the engine logs what it is asked.
using System;
using System.Collections.Generic;

namespace WixToolset.BootstrapperApplicationApi
{
    public class LoggingEngine : IEngine
    {
        private readonly List<string> lines = new List<string>();

        public IReadOnlyList<string> LogLines { get { lock (lines) return lines.ToArray(); } }

        public void Detect() { Log("Detect()"); }

        public void Plan(LaunchAction action) { Log("Plan(" + action + ")"); }

        public void Apply(IntPtr hwndParent) { Log("Apply(0x" + hwndParent.ToString("X") + ")"); }

        public void SetVariableString(string name, string value, bool formatted)
        {
            Log("SetVariableString(" + name + ", " + value + ", " + formatted + ")");
        }

        public void Log(string message)
        {
            lock (lines) lines.Add(message);
            Console.WriteLine(message);
        }
    }
}
