using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration
{
    /// <summary>
    /// Project results:
    ///   - whether or not a project has passed
    ///   - the name of the project (.smbpx) file
    ///   - the total number of test cases
    ///   - the global logs (install and sanity check)
    ///   - the results of each test case run against each reference
    /// </summary>
    [Serializable]
    public class ProjectResult
    {
        private readonly List<TestCaseItem> _testCases;
        private readonly List<LogItem> _globalLogs;
        private readonly string _reportSectionId;

        public bool Success { get; set; }
        public bool KoFlag { get; set; }
        public string ProjectName { get; set; }
        public string ProjectPrefixName { get; set; }
        public string ProjectEndName { get; set; }
        /// <summary>
        /// Get-only list: XmlSerializer fills the existing instance, so the constructor must always
        /// create it.
        /// </summary>
        public List<TestCaseItem> TestCases { get { return _testCases; } }
        public List<LogItem> GlobalLogs { get { return _globalLogs; } }
        /// <summary>
        /// The setter is empty because XmlSerializer writes only read/write properties.
        /// Deserializing discards the stored value and keeps the id made in the constructor.
        /// </summary>
        [XmlAttribute]
        public string ReportSectionId { get { return _reportSectionId; } set { } }

        public ProjectResult()
        {
            _testCases = new List<TestCaseItem>();
            _globalLogs = new List<LogItem>();
            // Each instance takes the next id from the shared counter, so ids are unique only
            // within one process run.
            _reportSectionId = ReportHelper.GenerateSectionId();
        }
    }
}
