/*
 * Calls the helpers behind the runner directly instead of through the program: line-by-line file
 * comparison, the mapping of XSD level strings and of device or compile message levels onto log
 * levels, and the XSLT report writer. Files are written into the scratch folder of one RunFolder
 * per instance, and xUnit creates a new instance for each test.
 */
using System.IO;
using CommonServiceLocator;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration;
using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService;
using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.Objects;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using Moq;
using Xunit;
using ActionResult = JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration.ActionResult;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.Tests
{
    /// <summary>The rules that the jobs rest on, called directly.</summary>
    public class RunnerRulesTests
    {
        /// <summary>
        /// A new instance per test, so each test writes into a Root of its own.
        /// </summary>
        private readonly RunFolder _folder = new RunFolder();

        /// <summary>
        /// Writes each string as its own line and returns the full path, ready for the comparison
        /// helper.
        /// </summary>
        private string Write(string name, params string[] lines)
        {
            var path = Path.Combine(_folder.Root, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void AreFilesEquals_ListsDifferingLinePairsOnly()
        {
            var reference = Write("a.txt", "m_Checksum=1", "LD %I0.0", "ST %Q0.0");
            var result = Write("b.txt", "m_Checksum=2", "LD %I0.0", "ST %Q0.1", "END");

            // Three line pairs are compared; the extra END line of the longer file adds no error.
            var errors = FileComparisonHelper.AreFilesEquals(reference, result);

            // Item1 holds the reference line and Item2 the result line of a differing pair.
            Assert.Equal(2, errors.Count);
            Assert.Equal("m_Checksum=1", errors[0].Item1);
            Assert.Equal("ST %Q0.1", errors[1].Item2);
            Assert.Empty(FileComparisonHelper.AreFilesEquals(reference, Write("c.txt", "m_Checksum=1", "LD %I0.0", "ST %Q0.0")));
        }

        [Fact]
        public void AreFilesEquals_WithoutChecksumTest_SkipsApplicationChecksumLines()
        {
            var reference = Write("a.txt", "m_appChecksum=1", "LD %I0.0");
            var result = Write("b.txt", "m_appChecksum=2", "LD %I0.1");

            // false turns the checksum test off, so the m_appChecksum lines are skipped and only
            // the LD line differs.
            var errors = FileComparisonHelper.AreFilesEquals(reference, result, false);

            Assert.Single(errors);
            Assert.Equal("LD %I0.1", errors[0].Item2);

            // The checksum line as an XAR file holds it: indented, inside another attribute.
            reference = Write("c.xar", "\t\t\tmachineApplicationOptions=\"m_appChecksum=1;m_appTableChecksum=3\"");
            result = Write("d.xar", "\t\t\tmachineApplicationOptions=\"m_appChecksum=2;m_appTableChecksum=4\"");
            // Both options in the attribute differ, yet no error results: the whole line is
            // skipped once it holds m_appChecksum, with another checksum beside it.
            Assert.Empty(FileComparisonHelper.AreFilesEquals(reference, result, false));
        }

        [Fact]
        public void AreFilesEquals_FindsNothingWhenAFileIsMissing()
        {
            // A missing result file yields an empty list, the same as equal files, and no
            // exception.
            Assert.Empty(FileComparisonHelper.AreFilesEquals(Write("a.txt", "LD %I0.0"), Path.Combine(_folder.Root, "missing.txt")));
        }

        [Fact]
        public void ConverterHelper_MapsXsdValuesAndLevels()
        {
            // The mocked service reports ML11_0 as the highest level, the value that 'auto'
            // resolves to; the locator provider is global, so it stays set for later code in the
            // process.
            var levels = new Mock<IManagementLevelService>();
            levels.Setup(l => l.GetManagementLevelMax()).Returns(ManagementLevel.ML11_0);
            var locator = new Mock<IServiceLocator>();
            locator.Setup(l => l.GetInstance<IManagementLevelService>()).Returns(levels.Object);
            ServiceLocator.SetLocatorProvider(() => locator.Object);

            Assert.Equal(ManagementLevel.ML11_0, ConverterHelper.GetManagementLevelFromXsdValue("auto"));
            // Explicit versions map to their own level even above the mocked maximum, as 12.0
            // does, and an undefined version such as 7.3 gives NONE.
            Assert.Equal(ManagementLevel.ML6_2, ConverterHelper.GetManagementLevelFromXsdValue("6.2"));
            Assert.Equal(ManagementLevel.ML12_0, ConverterHelper.GetManagementLevelFromXsdValue("12.0"));
            Assert.Equal(ManagementLevel.NONE, ConverterHelper.GetManagementLevelFromXsdValue("7.3"));

            Assert.Equal(LogLevel.Warning, ConverterHelper.ConvertLevel(DeviceMessageLevel.MessageWarning));
            Assert.Equal(LogLevel.Error, ConverterHelper.ConvertLevel(DeviceMessageLevel.MessageError));
            Assert.Equal(LogLevel.Info, ConverterHelper.ConvertLevel(DeviceMessageLevel.MessageInfo));
            Assert.Equal(LogLevel.Warning, ConverterHelper.ConvertLevel(ErrorLevel.Warning));
            Assert.Equal(LogLevel.Error, ConverterHelper.ConvertLevel(ErrorLevel.Error));
            // ErrorLevel.Fetal maps to Error, like ErrorLevel.Error.
            Assert.Equal(LogLevel.Error, ConverterHelper.ConvertLevel(ErrorLevel.Fetal));
            Assert.Equal(LogLevel.Info, ConverterHelper.ConvertLevel(ErrorLevel.Info));
        }

        [Fact]
        public void WriteInXsltFile_WritesBothReportsAndRemovesTheTemporaryFile()
        {
            var transform = new System.Xml.Xsl.XslCompiledTransform();
            // The template is looked up in the ReportGeneration folder under the test base
            // directory.
            transform.Load(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ReportGeneration", "XmlTemplate.xslt"));
            var failing = new TestCaseItem { Name = "SMB download upload test", Success = false, NbOfErrors = 1 };
            failing.Logs.Add(new LogItem { Level = LogLevel.Error, Message = "Download => Failed" });
            var failed = new ProjectResult { ProjectEndName = "Mixer" };
            failed.TestCases.Add(failing);
            var baseResult = new TestBaseResult { BaseEndName = "Suite", TotalProjects = 2, TotalValidProjects = 1 };
            baseResult.ProjectsResult.Add(new ProjectResult { ProjectEndName = "Conveyor", Success = true });
            baseResult.ProjectsResult.Add(failed);
            // The ratio is given as text and appears unchanged in the table cell.
            var action = new ActionResult { RatioTotalErrorRes = "1 / 2" };
            action.BasesResults.Add(baseResult);
            var global = new GlobalTestResult();
            global.ActionResults.Add(action);
            var runFolder = Directory.CreateDirectory(Path.Combine(_folder.Root, "run")).FullName;

            // runFolder receives the HTML result and, for a while, the temporary file; the
            // last-result copy goes to the folder given as the last argument.
            FileReportHelper.WriteInXsltFile(global, transform, runFolder, _folder.Root);

            Assert.False(File.Exists(Path.Combine(runFolder, FileReportHelper.TempFileName)));
            Assert.True(File.Exists(Path.Combine(_folder.Root, FileReportHelper.HtmlLastResultFileName)));
            var html = File.ReadAllText(Path.Combine(runFolder, FileReportHelper.HtmlResultFileName));
            Assert.Contains("Project Conveyor: <span class=\"Success\">", html);
            Assert.Contains("Project Mixer: <span class=\"Failed\">", html);
            // The arrow comes out escaped as &gt;, and the error log line gets class Error and an
            // 'Error: ' prefix.
            Assert.Contains("<li class=\"Error\">Error: Download =&gt; Failed</li>", html);
            Assert.Contains("<td>1 / 2</td>", html);
        }
    }
}
