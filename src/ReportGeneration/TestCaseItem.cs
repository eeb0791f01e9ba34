using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration
{
    /// <summary>
    /// Test case results:
    ///   - whether or not a single test case has passed for a project
    ///   - the name of the test case
    ///   - the controller reference
    ///   - the number of errors
    ///   - the individual logs
    /// </summary>
    [Serializable]
    public class TestCaseItem
    {
        private readonly List<LogItem> _logs;
        private readonly string _reportSectionId;

        /// <summary>
        /// Set independently of Success, so nothing here keeps the two consistent.
        /// </summary>
        public int NbOfErrors { get; set; }
        public bool Success { get; set; }
        public string Name { get; set; }
        public string CpuReference { get; set; }
        public TestType TestType { get; set; }
        public List<LogItem> Logs { get { return _logs; } }
        /// <summary>
        /// The setter exists only so XmlSerializer writes this attribute. Values read back are
        /// ignored.
        /// </summary>
        [XmlAttribute]
        public string ReportSectionId { get { return _reportSectionId; } set { } }

        public TestCaseItem()
        {
            _logs = new List<LogItem>();
            // Shares one counter with projects and groups, so item ids never repeat among any of
            // these report sections.
            _reportSectionId = ReportHelper.GenerateSectionId();
        }
    }
}
