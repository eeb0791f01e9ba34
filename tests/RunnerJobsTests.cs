/*
 * Exercises the runner end to end: each test builds a scratch folder with RunFolder, writes
 * projects and a parameters XML through it, starts the program with Run and then checks the
 * returned value, the console text and the HTML report left behind. The two constant fragments
 * switch the download-upload and code conversion tests on or off inside each action. Some tests
 * run the same parameters more than once, so later runs see the reference files that the first run
 * built, and their asserts depend on that order.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.Tests
{
    /// <summary>
    /// One test a job of the runner, through the program as a user starts it. Each test has its own
    /// folders, so the tests of this class may run beside each other.
    /// </summary>
    public class RunnerJobsTests
    {
        /// <summary>
        /// Both test elements are marked used, so a project given this fragment goes through the
        /// device steps as well as code conversion.
        /// </summary>
        private const string BothTests = "<DownloadUploadTest used=\"true\" /><CodeConversionTest used=\"true\" />";
        /// <summary>
        /// Turns the download-upload test off, so the action only runs code conversion; the
        /// reference and project-check tests use it to stay clear of the device steps.
        /// </summary>
        private const string ConversionOnly = "<DownloadUploadTest used=\"false\" /><CodeConversionTest used=\"true\" />";

        [Fact]
        public void Start_EndsWithMinusOne_WithoutAReadableParametersFile()
        {
            var run = new RunFolder();

            // The expected value is -1 & 0xFF, that is 255, the low byte of -1; an empty name, a
            // missing file and a truncated file must each give it.
            Assert.Equal(-1 & 0xFF, run.Run(""));
            Assert.Contains("Xml file name not found", run.Console);

            Assert.Equal(-1 & 0xFF, run.Run("missing.xml"));
            Assert.Contains("Xml file name not found", run.Console);

            // The XML is left unclosed, so the file exists but cannot be parsed, which gives the
            // parsing message instead of the not-found one.
            File.WriteAllText(Path.Combine(run.Root, "bad.xml"), "<TestParameters><Actions>");
            Assert.Equal(-1 & 0xFF, run.Run("bad.xml"));
            Assert.Contains("Xml parsing failed", run.Console);
        }

        [Fact]
        public void FullRun_GoesThroughEveryStepAndWritesTheReports()
        {
            var run = new RunFolder();
            var project = run.Project("Conveyor", "Conveyor", "LD %I0.0\nST %Q0.0", "LD %M0\nST %M1");

            // A returned 0 means the whole run passed; this action asks for level 6.0, an Ethernet
            // connection and both tests.
            Assert.Equal(0, run.Run(run.Parameters(run.Output, RunFolder.Action("6.0", RunFolder.Ethernet, BothTests, project))));

            var report = run.Report(run.Output);
            Assert.Contains("Automatic tests: <span class=\"Success\">", report);
            Assert.Contains("Project Conveyor: <span class=\"Success\">", report);
            Assert.True(File.Exists(Path.Combine(run.Output, "TestResults", "LastResult.html")));
            // Each step of the sequence must appear with its outcome; 'does not exist => Build it'
            // shows that the first run creates the reference instead of comparing against one.
            foreach (var step in new[] { "Prepare connect in Ethernet mode (IP:127.0.0.1) => Success", "Compilation => Success", "Connection => Success",
                "Download => Success", "does not exist => Build it", "Run => Success", "Stop => Success", "Upload => Success",
                "Compilation after upload => Success", "Download after upload => Success", "Disconnect => Success" })
                Assert.Contains(step, report);
            // No file comparison may differ, since the references were built by this same run.
            Assert.Equal(0, RunFolder.Count(report, "NOT equals"));
            Assert.True(Directory.Exists(Path.Combine(run.Output, "References")));

            // Decoded beside the parse output and in the folder of each parse: both tests, and after upload.
            var metadata = Directory.GetFiles(Path.Combine(run.Output, "TestResults"), "*_Metadata_unzip.xml", SearchOption.AllDirectories);
            // metadata[0] is just whichever file GetFiles lists first; each of the four holds the
            // project name, so the order does not matter.
            Assert.Equal(4, metadata.Length);
            Assert.Contains("<ProjectName>Conveyor</ProjectName>", File.ReadAllText(metadata[0]));
        }

        [Fact]
        public void References_FailChangedCodeAndWarnOfAnotherFirmware()
        {
            var run = new RunFolder();
            var project = run.Project("Mixer", "Mixer", "LD %I0.1\nST %Q0.1");
            var parameters = run.Parameters(run.Output, RunFolder.Action("auto", RunFolder.Ethernet, ConversionOnly, project));

            // First run: no reference exists yet, so one is built and the run passes.
            Assert.Equal(0, run.Run(parameters));
            Assert.Contains("does not exist => Build it", run.Report(run.Output));
            var metadata = Directory.GetFiles(run.Output, "Mixer_Metadata_unzip.xml", SearchOption.AllDirectories);
            Assert.Contains("<string>Main</string>", File.ReadAllText(metadata[0]));

            run.Run(parameters, "1.12.0.0");
            var report = run.Report(run.Output);
            Assert.Contains("Warning:  These two lines are different: 'm_MinorFwVersion=10' and 'm_MinorFwVersion=12'", report);
            Assert.Contains("Project Mixer: <span class=\"Success\">", report);

            // Rewriting the project with another output address while the reference from the first
            // run stays makes the conversion differ, which fails the project and names both lines.
            run.Project("Mixer", "Mixer", "LD %I0.1\nST %Q0.2");
            run.Run(parameters);
            report = run.Report(run.Output);
            Assert.Contains("File 'Mixer_Application.txt' in folders Metadata and CodeConversionTest are NOT equals", report);
            Assert.Contains("'ST %Q0.1' and 'ST %Q0.2'", report);
            Assert.Contains("Project Mixer: <span class=\"Failed\">", report);
        }

        [Fact]
        public void SetupChecks_ReportEachErrorOnceAndFailTheRun()
        {
            var run = new RunFolder();
            var project = run.Project("Any", "Any", "LD %I0.0");

            // An empty output directory and the undefined level 7.3 must each be reported exactly
            // once and fail the whole run; the report is then read from Root, not from an output
            // folder.
            run.Run(run.Parameters("", RunFolder.Action("7.3", RunFolder.Ethernet, BothTests, project)));

            var report = run.Report(run.Root);
            Assert.Equal(1, RunFolder.Count(report, "Output Directory '' not found"));
            Assert.Equal(1, RunFolder.Count(report, "Management Level '7.3' not defined"));
            Assert.Contains("Automatic tests: <span class=\"Failed\">", report);

            // Without the OutputDirectory element, the run goes on under the working directory.
            var parameters = run.Parameters("", RunFolder.Action("auto", RunFolder.Ethernet, BothTests, project));
            // Removing the element, instead of leaving it empty, lets the run succeed, and the
            // not-found message still appears only once in the report under Root.
            File.WriteAllText(parameters, File.ReadAllText(parameters).Replace("<OutputDirectory></OutputDirectory>", ""));
            Assert.Equal(0, run.Run(parameters));
            Assert.Equal(1, RunFolder.Count(run.Report(run.Root), "Output Directory '' not found"));
        }

        [Fact]
        public void ProjectChecks_FailEachBadFolderAndCarryTheTotalsUp()
        {
            var run = new RunFolder();
            // A base that does not exist is checked on the console rather than in the report.
            var missing = run.Root + @"\Missing";
            Directory.CreateDirectory(Path.Combine(run.Root, "Suite", "Empty"));
            Directory.CreateDirectory(Path.Combine(run.Root, "Known", "Empty"));
            Directory.CreateDirectory(Path.Combine(run.Root, "Suite", "NoProject"));
            File.WriteAllText(Path.Combine(run.Root, "Suite", "NoProject", "notes.txt"), "no project here");
            // The empty last code string gives a project that fails on opening, with rung R1 of
            // Main holding no instruction.
            run.Project(Path.Combine("Suite", "BadOpen"), "BadOpen", "LD %I0.0\nST %Q0.0", "");
            var noCpu = run.Project("NoCpu", "NoCpu", "LD %I0.0");
            // Known\Empty is added as an inputs directory with KoFlag true; the report then counts
            // it as one valid project of one, marked KO flag.
            var inputs = "<InputsDirectories><Path>" + run.Root + @"\Known\Empty</Path><KoFlag>true</KoFlag></InputsDirectories>";

            run.Run(run.Parameters(run.Output,
                RunFolder.Action("auto", RunFolder.Ethernet, ConversionOnly, missing, run.Root + @"\Suite\Empty", run.Root + @"\Suite\NoProject", run.Root + @"\Suite\BadOpen") + inputs,
                RunFolder.Action("auto", RunFolder.Ethernet, ConversionOnly, noCpu).Replace("<CpuReference>TM221CE16R</CpuReference>", "")));

            var report = run.Report(run.Output);
            Assert.Contains("The input base '" + missing + "' does not exist", run.Console);
            Assert.Contains("The folder " + run.Root + @"\Suite\Empty is empty", report);
            Assert.Contains("No project is found", report);
            Assert.Contains("Error at project openning => Rung 'R1' of POU 'Main' has no instruction", report);
            Assert.Contains("Project BadOpen: <span class=\"Failed\">", report);
            Assert.Contains("PLC target name is empty", report);
            // Suite counts Empty, NoProject and BadOpen as three projects with none valid;
            // carriage returns are stripped so the check does not depend on line endings.
            Assert.Contains("Suite\n        (valid projects 0 / 3):", report.Replace("\r", ""));
            Assert.Contains("Known\n        (valid projects 1 / 1, KO flag):", report.Replace("\r", ""));
            // The action row shows 3 / 4: the three failing Suite folders out of the four projects
            // in Suite and Known.
            Assert.Contains("<td>3 / 4</td>", report);
        }

        [Fact]
        public void ConnectionsAndCompile_PrepareSerialAndUsbAndReportUnknownInstructions()
        {
            var run = new RunFolder();
            var faulty = run.Project("Faulty", "Faulty", "LD %I0.0\nFOO %Q0.0");
            var good = run.Project("Good", "Good", "LD %I0.0\nST %Q0.0");
            // Port 3 at 19200 baud, the values the COM prepare message must echo.
            const string serial = "<ConnectionConfiguration xsi:type=\"ComConnectionConfiguration\"><PortNumber>3</PortNumber><BaudRate>19200</BaudRate></ConnectionConfiguration>";
            const string usb = "<ConnectionConfiguration xsi:type=\"UsbConnectionConfiguration\" />";

            // Faulty and Good share a serial action, and Good runs again in a USB action.
            run.Run(run.Parameters(run.Output,
                RunFolder.Action("auto", serial, ConversionOnly, faulty, good),
                RunFolder.Action("auto", usb, ConversionOnly, good)));

            var report = run.Report(run.Output);
            Assert.Contains("Prepare connect in COM mode (Port:3, BaudRate:19200) => Success", report);
            Assert.Contains("Prepare connect in USB mode => Success", report);
            Assert.Equal(1, RunFolder.Count(report, "[Compilation Error (Level:Error, Pou:0, Line:2)] Unknown instruction 'FOO'"));
            Assert.Contains("Project Faulty: <span class=\"Failed\">", report);
            // The same project passes in both actions: each action parses into a folder of its own.
            Assert.Equal(2, RunFolder.Count(report, "Project Good: <span class=\"Success\">"));
        }
    }
}
