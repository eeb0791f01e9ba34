using System;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration
{
    /// <summary>
    /// One log line of a report section: its level and its message.
    /// </summary>
    [Serializable]
    public class LogItem
    {
        public LogLevel Level { get; set; }
        public string Message { get; set; }
    }
}
