namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration
{
    /// <summary>
    /// Logs levels
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Declared in increasing severity, so comparisons rely on this order.
        /// </summary>
        Info,
        Warning,
        Error
    }
}
