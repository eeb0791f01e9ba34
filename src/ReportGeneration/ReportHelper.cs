/*
 * Builds report section identifiers from a static counter that each call formats and then
 * increments.
 */
namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration
{
    public class ReportHelper
    {
        private const string SectionTemplate = "SectionID_{0}";
        private static ulong _nextReportId;

        /// <summary>
        /// The post-increment yields SectionID_0 first, then SectionID_1, and so on.
        /// </summary>
        public static string GenerateSectionId() =>
            string.Format(SectionTemplate, _nextReportId++);
    }
}
