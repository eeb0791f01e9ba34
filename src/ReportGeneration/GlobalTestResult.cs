using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Xml.Serialization;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration
{
    /// <summary>
    /// Contains the roots informations of the launched tests
    /// </summary>
    [Serializable]
    public class ActionResult
    {
        /// <summary>
        /// Lists all the sub tests calls
        /// </summary>
        private readonly List<TestBaseResult> _basesResult;

        /// <summary>
        /// Xml Section Id
        /// </summary>
        private readonly String _reportSectionId;

        #region Setters / Getters

        /// <summary>
        /// Gets all test results (subtests included)
        /// </summary>
        public List<TestBaseResult> BasesResults
        {
            get { return _basesResult; }
        }

        /// <summary>
        /// Gets or sets a value determining if it is a success 
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets if any subtest returns a warning
        /// </summary>
        public bool KoFlag { get; set; }

        /// <summary>
        /// Gets or sets Ratio total error result
        /// </summary>
        public string RatioTotalErrorRes { get; set; }

        /// <summary>
        /// Gets or sets The name of the test
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Firmware version of the builded application
        /// </summary>
        public string FwVersion { get; set; }

        /// <summary>
        /// Gets or sets Management Level used during the test
        /// </summary>
        public string GlobalManagementLevel { get; set; }

        /// <summary>
        /// Gets or sets the CPU ref in case of download and update test
        /// </summary>
        public string GlobalCpuRef { get; set; }

        /// <summary>
        /// Gets or sets the type of connexion USB / IP
        /// </summary>
        public string GlobalConnexion { get; set; }

        /// <summary>
        /// Gets or sets the ip in case connexion = ip, else it is null
        /// </summary>
        public string GlobalConnexionIp { get; set; }

        /// <summary>
        /// Gets or sets a value determining whether the download / upload test is enabled
        /// </summary>
        public bool GlobalDownloadUploadTest { get; set; }

        /// <summary>
        /// Gets or sets a value determining whether the code conversion test is enabled
        /// </summary>
        public bool GlobalCodeConversionTest { get; set; }

        /// <summary>
        /// Gets or sets a value determining whether the metadata upload/download test is enabled
        /// </summary>
        public bool GlobalIncludeMetadatas { get; set; }

        /// <summary>
        /// Gets or sets a value determining if documentation should be cleaned (true) or not (false)
        /// </summary>
        public bool GlobalCleanReferences { get; set; }

        /// <summary>
        /// Gets or sets the name of the action
        /// </summary>
        public string GlobalNameOfTheAction { get; set; }

        /// <summary>
        /// Gets or sets the type of the action
        /// </summary>
        public string GlobalTypeOfTheAction { get; set; }

        /// <summary>
        /// Gets a value to know whether the Id is detached from xml
        /// </summary>
        [XmlAttribute]
        public String ReportSectionId
        {
            // The empty setter lets XmlSerializer write this attribute, because it serializes only
            // read/write properties. Values read back are dropped.
            get { return _reportSectionId; }
            set { }
        }
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public ActionResult()
        {
            // Each result gets a new section id when it is constructed, so the ids in a report
            // come from ReportHelper and not from the data.
            _basesResult = new List<TestBaseResult>();
            _reportSectionId = ReportHelper.GenerateSectionId();
        }
    }

    /// <summary>
    /// Contains informations on XML test file
    /// </summary>
    [Serializable]
    public class GlobalTestResult
    {
        /// <summary>
        /// Contains the test roots informations
        /// </summary>
        private readonly List<ActionResult> _actionResults;

        /// <summary>
        /// Report file section
        /// </summary>
        private readonly String _reportSectionId;

        #region Setters / Getters

        /// <summary>
        /// Gets all test results
        /// </summary>
        public List<ActionResult> ActionResults
        {
            get { return _actionResults; }
        }

        /// <summary>
        /// Gets or sets a value determining if it is a success or not (false)
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the name of the test
        /// </summary>
        public string GlobalName { get; set; }

        /// <summary>
        /// Gets or sets the date of the test
        /// </summary>
        public String GlobalDate { get; set; }

        /// <summary>
        /// Gets or sets the culture of the language used for the test
        /// </summary>
        public String GlobalCulture { get; set; }

        /// <summary>
        /// Gets or sets the xml version number used for the test
        /// </summary>
        public String VersionNumber { get; set; }

        /// <summary>
        /// Gets the report section id
        /// </summary>
        [XmlAttribute]
        public String ReportSectionId
        {
            // The empty setter exists only so XmlSerializer emits the attribute. Deserializing
            // keeps the id generated in the constructor.
            get { return _reportSectionId; }
            set { }
        }
        #endregion

        /// <summary>
        /// Ctor of the XmlResult class
        /// </summary>
        public GlobalTestResult()
        {
            // The list is created once and exposed without a setter. Callers add results to it,
            // and CompileResult reads it to compute Success.
            _actionResults = new List<ActionResult>();
            _reportSectionId = ReportHelper.GenerateSectionId();
        }
    }
}
