using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration
{
    /// <summary>
    /// TestBase results:
    ///   - whether or not a group of projects has succeeded
    ///   - the base name
    ///   - the total number of projects
    ///   - the total number of valid projects
    ///   - the deepest TestBaseResult is there is no children TestBaseResult
    ///   - a list of TestBaseResult
    ///   - the global logs (install and sanity check)
    ///   - the results of each projects run
    /// </summary>
    [Serializable]
    public class TestBaseResult
    {
        private readonly List<TestBaseResult> _childrenTestBaseResult;
        private readonly List<ProjectResult> _projectsResult;
        private readonly List<LogItem> _globalLogs;
        private readonly string _reportSectionId;

        /// <summary>
        /// Marks a group with no child groups, so ChildrenTestBaseResult stays empty and the
        /// projects sit directly in ProjectsResult.
        /// </summary>
        public bool IsDeepest { get; set; }
        public bool Success { get; set; }
        public bool KoFlag { get; set; }
        public string BaseName { get; set; }
        public string BasePrefixName { get; set; }
        public string BaseEndName { get; set; }
        /// <summary>
        /// Set by the caller and never derived from ProjectsResult here, so the two can disagree.
        /// </summary>
        public int TotalProjects { get; set; }
        public int TotalValidProjects { get; set; }
        public List<TestBaseResult> ChildrenTestBaseResult { get { return _childrenTestBaseResult; } }
        public List<ProjectResult> ProjectsResult { get { return _projectsResult; } }
        public List<LogItem> GlobalLogs { get { return _globalLogs; } }
        /// <summary>
        /// The empty setter lets XmlSerializer emit the attribute. On read, the id from the
        /// constructor wins over the stored one.
        /// </summary>
        [XmlAttribute]
        public string ReportSectionId { get { return _reportSectionId; } set { } }

        public TestBaseResult()
        {
            _projectsResult = new List<ProjectResult>();
            _childrenTestBaseResult = new List<TestBaseResult>();
            _globalLogs = new List<LogItem>();
            // A fresh id is taken even when the object is being deserialized, so the counter
            // advances for every loaded group too.
            _reportSectionId = ReportHelper.GenerateSectionId();
        }
    }
}
