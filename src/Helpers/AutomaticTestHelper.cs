/*
 * Runs one TestGeneratedBinaries action of an automatic test run. For each configured input folder
 * it opens the project file found there and converts its code. It then connects to a controller,
 * downloads, parses the produced binaries and compares them with stored reference binaries; the
 * download-upload case also runs, stops, uploads and downloads the project again. LaunchTest walks
 * the input folders, builds a tree of TestBaseResult nodes that mirrors each folder path below the
 * test file's folder, and rewrites the report after each folder. BuildBinaries chains step methods
 * that log into a TestCaseItem and return false to end the chain. The steps share MainController's
 * current project, the debug message service and the online binary path, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CommonServiceLocator;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.Main;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleCommissioning.Connection.ViewModel;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Debug;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.Grafcet;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.IlLadder;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.UserFunction;
using JaldeMex.Automation.SoMachineBasic.Business.Helpers;
using JaldeMex.Automation.SoMachineBasic.Business.OperationParser.Engine;
using JaldeMex.Automation.SoMachineBasic.Business.Services.Program;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration;
using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Xml;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.USB;
using JaldeMex.Automation.SoMachineBasic.Common.CommonUtility.Compression;
using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
using JaldeMex.Automation.SoMachineBasic.Entities.Helpers;
using JaldeMex.Automation.SoMachineBasic.Entities.Metadatas;
using JaldeMex.Automation.SoMachineBasic.Entities.Program;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.Grafcet;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.IlLadder;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.UserFunction;
using JaldeMex.Automation.SoMachineBasic.PersistenceLayer;
using ActionResult = JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration.ActionResult;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers
{
    /// <summary>
    /// One instance serves one action: the constructor fixes output paths, parameters and
    /// management level, and LaunchTest then runs the action and adds its entry to the global
    /// result.
    /// </summary>
    public class AutomaticTestHelper
    {
        /// <summary>
        /// Passed as ConvertCode's toIl argument. True selects RungController.Languages[0] and
        /// converts to IL; false selects Languages[1] and converts to Ladder.
        /// </summary>
        public const bool ToIl = true;
        public const bool ToLadder = false;

        /// <summary>
        /// Static path in the application data folder. Both ParseStep and the after-upload parse
        /// read binaries from here (GetOnlineBinaryPath returns the same value), so every test case
        /// in the process reads the same file.
        /// </summary>
        public static string BinaryFile = Path.Combine(ApplicationPathHelper.GetApplicationDataPath(), "onlineBinary.dat");

        /// <summary>
        /// Holds CurrentProject, which the steps read and change in place: IncludeMetadata,
        /// temporary memory relations and POU code are all set on it.
        /// </summary>
        private readonly MainController _mainController;
        /// <summary>
        /// Gives POU controllers for conversion and the ApplicationContext whose reload flag is
        /// raised around CodeGenHelper.OpenProject.
        /// </summary>
        private readonly ProgramWorkspaceController _programWorkspaceController;
        /// <summary>
        /// Read after opening a project and after each POU conversion; its ContextualError and
        /// GlobalError messages become test case errors.
        /// </summary>
        private readonly IDebugMessageService _debugMessageService;
        private readonly System.Xml.Xsl.XslCompiledTransform _xsltOutput;
        private readonly string _outputDirectory;
        private readonly string _outputBaseDirectory;
        private readonly ConnectionConfiguration _comParameters;
        /// <summary>
        /// Settings of this action: input folders, CPU reference, metadata and clean-references
        /// switches, connection configuration and the two test-case switches.
        /// </summary>
        private readonly TestGeneratedBinaries _actionParameters;
        private readonly TestParameters _globalParameters;
        /// <summary>
        /// Per-action output root named Binaries&lt;n&gt;, where n is the number of Binaries*
        /// folders already in the results folder. With Binaries0 and Binaries1 present, this action
        /// writes into Binaries2.
        /// </summary>
        private readonly string _binDestPath;
        private readonly string _binariesRefPath;
        /// <summary>
        /// Converted once from the XSD value. It names one level of the output and reference paths,
        /// selects the firmware version used to decode metadata, and is passed to
        /// CodeGenHelper.OpenProject.
        /// </summary>
        private readonly ManagementLevel _managementLevel;

        /// <summary>
        /// Prepares one TestGeneratedBinaries action of a run.
        /// </summary>
        /// <param name="xsltOutput">The report template</param>
        /// <param name="outputPath">The output directory of the parameters file</param>
        /// <param name="outputResultsDir">The results folder of this run</param>
        /// <param name="globalParameters">All the test parameters</param>
        /// <param name="actionParameters">The parameters of this action</param>
        public AutomaticTestHelper(System.Xml.Xsl.XslCompiledTransform xsltOutput, string outputPath, string outputResultsDir, TestParameters globalParameters, TestGeneratedBinaries actionParameters)
        {
            _xsltOutput = xsltOutput;
            _outputBaseDirectory = outputPath;
            _outputDirectory = outputResultsDir;
            _globalParameters = globalParameters;
            _actionParameters = actionParameters;
            _comParameters = actionParameters.ConnectionConfiguration;
            // An XSD value that maps to no defined level does not stop the constructor;
            // CheckCurrentCondition reports it when LaunchTest starts.
            _managementLevel = ConverterHelper.GetManagementLevelFromXsdValue(actionParameters.ManagementLevel);
            // Each action of the run puts its binaries in a fresh folder of its own under the run's
            // results folder, since ParseBinary copies without overwriting.
            _binDestPath = Path.Combine(outputResultsDir, "Binaries" + Directory.GetDirectories(outputResultsDir, "Binaries*").Length);
            // The references stay between runs: the first run builds them, the next ones compare with them.
            _binariesRefPath = Path.Combine(outputPath, "References");
            // Created here, while the two services below are resolved from the service locator.
            _mainController = new MainController();
            // The cast to the concrete class throws InvalidCastException if the locator returns
            // another IProgramWorkspaceController implementation.
            _programWorkspaceController = (ProgramWorkspaceController)ServiceLocator.Current.GetInstance<IProgramWorkspaceController>();
            _debugMessageService = ServiceLocator.Current.GetInstance<IDebugMessageService>();
        }

        /// <summary>
        /// Adds exactly one ActionResult to globalResult, even when setup fails, so the report
        /// always has an entry for this action.
        /// </summary>
        public void LaunchTest(GlobalTestResult globalResult)
        {
            List<TestBaseResult> results = new List<TestBaseResult>();
            // Success and KoFlag start true and are only lowered afterwards. One failing base
            // turns Success false, and one base whose KoFlag is false turns KoFlag false.
            var actionResult = new ActionResult { Success = true, KoFlag = true };

            // On failure CheckCurrentCondition has already stored the errors in actionResult, which
            // is added to globalResult before returning.
            if (!CheckCurrentCondition(actionResult, results))
            {
                globalResult.ActionResults.Add(actionResult);
                return;
            }

            var inputsDirectories = _actionParameters.InputsDirectories;

            // With no input folders the action is recorded as failed before InitializeActionResult
            // runs, so its report entry carries no name or settings.
            if (!inputsDirectories.Any())
            {
                FeedBackHelper.WriteMessageWithNewLine("There is no input base selected");
                actionResult.Success = false;
                globalResult.ActionResults.Add(actionResult);
                return;
            }

            // Added before the loop, so each report written inside the loop already contains this
            // action with the folders done so far.
            globalResult.ActionResults.Add(actionResult);

            // Copies the action settings into the report entry; parts that are missing are only
            // written to the console.
            InitializeActionResult(actionResult);

            // Running totals over every tested folder; they feed the error ratio text.
            int totProjects = 0;
            int totValidProjects = 0;
            // Root of the result tree. Each input path is expected to start with this prefix,
            // because its length is cut off from each path below.
            string basePrefix = Path.GetDirectoryName(globalResult.GlobalName);
            // The same globalBaseResult instance is reused for every input directory and re-added
            // to BasesResults on each pass (see the end of the loop).
            var globalBaseResult = new TestBaseResult { BaseName = basePrefix, BaseEndName = basePrefix, Success = true, KoFlag = true };
            //Used to know if it is the first folder loaded, to get the firmware version
            bool isFirstFolder = true; 
            // Each input folder holds one project to test. A missing folder marks the action
            // failed and is skipped before isFirstFolder changes, so the firmware version comes
            // from the first folder that exists.
            foreach (var inputDirectory in inputsDirectories)
            {
                if (!Directory.Exists(inputDirectory.Path))
                {
                    string sError = string.Format("The input base '{0}' does not exist. Be sure to use the correct input directory syntax in XML file.", inputDirectory.Path);
                    FeedBackHelper.WriteMessageWithNewLine(sError);
                    actionResult.Name = sError;
                    actionResult.Success = false;
                    continue;
                }
                // For "C:\Tests\Suite\Proj1" the end name is "Proj1" and the prefix is
                // "C:\Tests\Suite\", the text before the first occurrence of the end name.
                // IsDeepest marks this node as the leaf that holds the project result.
                TestBaseResult testBaseResult = new TestBaseResult { BaseName = inputDirectory.Path, BaseEndName = inputDirectory.Path.Split('\\').Last(), BasePrefixName = inputDirectory.Path.Split(new string[] { inputDirectory.Path.Split('\\').Last() }, StringSplitOptions.None).First(), IsDeepest = true, KoFlag = inputDirectory.KoFlag };

                //Create Hierarchy and all intermediate results between root and deepest results
                TestBaseResult currentTestBaseResult = globalBaseResult;
                // Example: GlobalName "C:\Tests\run.xml" gives root BaseName "C:\Tests"; input
                // "C:\Tests\Suite\Sub\Proj1" leaves "\Suite\Sub\Proj1", split into
                // ["Suite","Sub","Proj1"]. The cut uses only the root's length, so a path that
                // does not start with the root is cut at the same place anyway.
                string[] subPath = inputDirectory.Path.Substring(globalBaseResult.BaseName.Count()).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                var listTestBaseResults = new List<TestBaseResult>();
                // Only intermediate levels are created; the last segment is the deepest node built
                // above as testBaseResult. With ["X","Y","Z"] the loop creates or reuses X and X\Y.
                if (subPath.Any())
                {
                    for (int i = 0; i < subPath.Count() - 1; i++)
                    {
                        // Rebuilds the full path of level i from the root: with the example above,
                        // i=0 gives "C:\Tests\Suite" and i=1 gives "C:\Tests\Suite\Sub".
                        string baseResultBaseName = globalBaseResult.BaseName;
                        for (int index = 0; index <= i; index++)
                            baseResultBaseName += "\\" + subPath[index];

                        // A node created by an earlier input folder is reused, so sibling projects
                        // share their common ancestors in the tree instead of getting duplicate
                        // nodes.
                        if (!currentTestBaseResult.ChildrenTestBaseResult.Any(u => u.BaseName.Equals(baseResultBaseName)))
                        {
                            var childTestBaseResult = new TestBaseResult
                            {
                                BaseName = baseResultBaseName,
                                BaseEndName = baseResultBaseName.Split('\\').Last(),
                                BasePrefixName = baseResultBaseName.Split(new string[] { baseResultBaseName.Split('\\').Last() }, StringSplitOptions.None).First(),
                                Success = true,
                                KoFlag = true
                            };  
                            currentTestBaseResult.ChildrenTestBaseResult.Add(childTestBaseResult);
                            currentTestBaseResult = childTestBaseResult;
                        }
                        else
                        {
                            // Always found here, since Any above matched the same BaseName.
                            var alreadyExisting = currentTestBaseResult.ChildrenTestBaseResult.FirstOrDefault(u => u.BaseName.Equals(baseResultBaseName));
                            if (alreadyExisting != null)
                                currentTestBaseResult = alreadyExisting;
                        }
                        // Keeps every ancestor on this path so the deepest node's totals can be
                        // added into each of them below.
                        listTestBaseResults.Add(currentTestBaseResult);
                    }
                }
                
                //Launch the test on the child path.
                var result = LaunchProjectTest(inputDirectory.Path,
                                               _actionParameters.CpuReference,
                                               _actionParameters.IncludeMetadatas,
                                               _actionParameters.CleanReferences);
                // The folder's KoFlag is copied to the project result, where it exempts a failed
                // project from the invalid count below.
                result.KoFlag = inputDirectory.KoFlag;
                // Read after the first existing folder has been tested; an empty version leaves
                // FwVersion unset.
                if (isFirstFolder)
                {
                    var fwVersion = CodeGenHelper.GetFwVersion();
                    if (!String.IsNullOrEmpty(fwVersion))
                        actionResult.FwVersion = fwVersion;
               }
                // A leaf holds exactly one project result, so its totals below are 0 or 1.
                testBaseResult.ProjectsResult.Add(result);
                // With a single path segment, such as "C:\Tests\Proj1", no ancestor was created
                // and the leaf is attached directly to the root.
                currentTestBaseResult.ChildrenTestBaseResult.Add(testBaseResult);

                //Compute various data from result
                testBaseResult.TotalProjects = testBaseResult.ProjectsResult.Count;
                // Only failed projects whose KoFlag is false count as invalid. A failed project
                // with KoFlag true gives total 1 and valid 1, so it adds nothing to the error
                // ratio, yet Success below is still false.
                testBaseResult.TotalValidProjects = testBaseResult.TotalProjects - testBaseResult.ProjectsResult.Count(r => !r.Success  && !r.KoFlag);
                // Reduces to "no project failed"; KoFlag has no effect on Success.
                testBaseResult.Success = testBaseResult.TotalProjects - testBaseResult.ProjectsResult.Count(r => !r.Success) == testBaseResult.TotalProjects;
   
                // Totals are pushed up to each intermediate ancestor. The root is updated
                // separately below.
                foreach (TestBaseResult baseResult in listTestBaseResults)
                {
                    // Each intermediate ancestor accumulates counts from every leaf below it,
                    // across all input folders that pass through it.
                    baseResult.TotalProjects += testBaseResult.TotalProjects;
                    baseResult.TotalValidProjects += testBaseResult.TotalValidProjects;
                    baseResult.Success = baseResult.Success && testBaseResult.Success;
                    baseResult.KoFlag = baseResult.KoFlag && testBaseResult.KoFlag;
                }

                totProjects += testBaseResult.TotalProjects;
                totValidProjects += testBaseResult.TotalValidProjects;
                // Invalid over total across all folders so far. For example, 10 projects with 8
                // valid give "2 / 10".
                actionResult.RatioTotalErrorRes = (totProjects - totValidProjects) + " / " + totProjects;

                // The root is not in listTestBaseResults, so its totals and flags are updated
                // here.
                globalBaseResult.Success = globalBaseResult.Success && testBaseResult.Success;
                globalBaseResult.KoFlag = globalBaseResult.KoFlag && testBaseResult.KoFlag;
                globalBaseResult.TotalProjects += testBaseResult.TotalProjects;
                globalBaseResult.TotalValidProjects += testBaseResult.TotalValidProjects;                

                // globalBaseResult is the same instance on every pass. Removing the last entry
                // before adding it again keeps one copy in BasesResults, which relies on the root
                // being the last entry there; on the first pass nothing has been added yet, so
                // nothing is removed.
                if (!isFirstFolder)
                    actionResult.BasesResults.Remove(actionResult.BasesResults.Last()); // Allow to avoid using a fixed folder, it will remove the previous Test Result Base
                isFirstFolder = false;

                //Add our base result used in the report to our action one
                actionResult.BasesResults.Add(globalBaseResult);
                // Recomputed after every folder, so a failure in any folder keeps the action
                // failed.
                actionResult.Success = actionResult.Success && globalBaseResult.Success;
                actionResult.KoFlag = actionResult.KoFlag && globalBaseResult.KoFlag;
                // Generate the report based on the action results
                // globalResult.GlobalName is the name of the test file used.
                FileReportHelper.WriteInXsltFile(globalResult, _xsltOutput, _outputDirectory, _outputBaseDirectory + @"\TestResults");
            }
        }

        /// <summary>
        /// Runs both checks instead of stopping at the first failure, so an output folder and a
        /// management level that are both wrong give two entries. Each failure adds a
        /// TestBaseResult whose BaseName is the error text.
        /// </summary>
        private bool CheckCurrentCondition(ActionResult actionResult, List<TestBaseResult> results)
        {
            var success = true;

            if (!Directory.Exists(_globalParameters.OutputDirectory))
            {
                string sError = string.Format("Output Directory '{0}' not found", _globalParameters.OutputDirectory);
                FeedBackHelper.WriteMessageWithNewLine(sError);
                var testBaseResult = new TestBaseResult { BaseName = sError, Success = false };
                results.Add(testBaseResult);
                actionResult.BasesResults.Add(testBaseResult);
                actionResult.Success = false;
                success = false;
            }

            // The message shows the raw parameter value, since the converted level is undefined.
            if (Supports.IsNotDefined(_managementLevel))
            {
                string sError = string.Format("Management Level '{0}' not defined", _actionParameters.ManagementLevel);
                FeedBackHelper.WriteMessageWithNewLine(sError);
                var testBaseResult = new TestBaseResult { BaseName = sError, Success = false };
                results.Add(testBaseResult);
                actionResult.BasesResults.Add(testBaseResult);
                actionResult.Success = false;
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Copies the action settings into the report entry. A null part is only written to the
        /// console and leaves its report field at the default; LaunchProjectTest still reads
        /// DownloadUploadTest.used and CodeConversionTest.used, so those two must be present.
        /// </summary>
        private void InitializeActionResult(ActionResult actionResult)
        {
            actionResult.Name = "TestGeneratedBinaries";
            actionResult.GlobalTypeOfTheAction = _actionParameters.ToString();
            actionResult.GlobalIncludeMetadatas = _actionParameters.IncludeMetadatas;
            actionResult.GlobalCleanReferences = _actionParameters.CleanReferences;
            actionResult.GlobalManagementLevel = _actionParameters.ManagementLevel;

            if (_actionParameters.CpuReference != null)
                actionResult.GlobalCpuRef = _actionParameters.CpuReference;
            else
            {
                FeedBackHelper.WriteMessageWithNewLine("Cpu ref not found");
            }

            if (_actionParameters.CodeConversionTest != null)
                actionResult.GlobalCodeConversionTest = _actionParameters.CodeConversionTest.used;
            else
            {
                FeedBackHelper.WriteMessageWithNewLine("CodeConversionTest not found");
            }

            if (_actionParameters.ConnectionConfiguration != null)
                actionResult.GlobalConnexion = _actionParameters.ConnectionConfiguration.ToString();
            else
            {
                FeedBackHelper.WriteMessageWithNewLine("Connection conf not found");
            }

            if (_actionParameters.DownloadUploadTest != null)
                actionResult.GlobalDownloadUploadTest = _actionParameters.DownloadUploadTest.used;
            else
            {
                FeedBackHelper.WriteMessageWithNewLine("DownloadUploadTest conf not found");
            }

            if (_actionParameters.ConnectionConfiguration != null)
                actionResult.GlobalConnexion = _actionParameters.ConnectionConfiguration.ToString();
            else
            {
                FeedBackHelper.WriteMessageWithNewLine("Connexion configuration not found");
            }

            // A null action name leaves GlobalNameOfTheAction unset, with no console message.
            if (_actionParameters.NameOfTheAction != null)
                actionResult.GlobalNameOfTheAction = _actionParameters.NameOfTheAction;
        }

        /// <summary>
        /// Tests the project in one input folder and returns its result, with one test case for
        /// each enabled test type.
        /// </summary>
        private ProjectResult LaunchProjectTest(string testAutoFolder,
                                                                            string plcTarget,
                                                                            bool includeMetadata,
                                                                            bool cleanReferences)
        {
            ProjectResult projectResult = new ProjectResult
            {
                ProjectName = testAutoFolder,
                ProjectEndName = testAutoFolder.Split('\\').Last(),
                ProjectPrefixName = testAutoFolder.Split(new string[] { testAutoFolder.Split('\\').Last() }, StringSplitOptions.None).First()
            };
            
            var files = Directory.EnumerateFiles(testAutoFolder).ToList();
            // The project is the first file, in enumeration order, ending in .xpr, .xar, .twd or
            // .smbp; further matching files are ignored.
            var projectPath = files.FirstOrDefault(f => (f.EndsWith(".xpr")) || (f.EndsWith(".xar") ) || (f.EndsWith(".twd")) || (f.EndsWith(".smbp")));

            // Runs after the folder is already enumerated above, so a missing folder throws
            // there before this check can report it.
            if (!CheckTestCaseCondition(projectResult, testAutoFolder, plcTarget))
                return projectResult;

            FeedBackHelper.WriteConsoleHeader(string.Format("Current project directory => {0} ", testAutoFolder));
            // smbName keeps its extension, so "Proj1.smbp" becomes a folder name below.
            string smbName = Path.GetFileName(projectPath);
            // parentFolderName is the name of the test folder's parent. For "C:\Base\Suite\Proj1" it
            // is "Suite".
            string parentFolderName = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(testAutoFolder));
            // Example with project Proj1.smbp in "C:\Tests\Suite\Case1" and level L: output goes
            // to <_binDestPath>\Suite\Proj1.smbp\L and references to
            // References\Suite\Proj1.smbp\L, each then extended with Metadata or WithoutMetadata.
            // Two folders with the same parent name and project file name share these paths.
            string binDestPath = Path.Combine(_binDestPath, parentFolderName, smbName, _managementLevel.ToString());
            string binariesRefPath = Path.Combine(_binariesRefPath, parentFolderName, smbName, _managementLevel.ToString());

            // Deletes only the references of this run's metadata variant, which are then rebuilt
            // from this run's output in TestFolderEquals.
            var variantRefPath = Path.Combine(binariesRefPath, includeMetadata ? "Metadata" : "WithoutMetadata");
            if (cleanReferences && Directory.Exists(variantRefPath))
            {
                Directory.Delete(variantRefPath, true);
            }

            if (includeMetadata)
            {
                binDestPath = Path.Combine(binDestPath, "Metadata");
                binariesRefPath = Path.Combine(binariesRefPath, "Metadata");
            }
            else
            {
                binDestPath = Path.Combine(binDestPath, "WithoutMetadata");
                binariesRefPath = Path.Combine(binariesRefPath, "WithoutMetadata");
            }

            // When both switches are on, the download-upload case runs first. Both cases write
            // below the same binDestPath and compare with the same reference folder.
            if (_actionParameters.DownloadUploadTest.used)
                projectResult.TestCases.Add(BuildBinaries(projectPath, binDestPath, TestType.DownloadUploadTest, binariesRefPath, plcTarget, includeMetadata));
            if (_actionParameters.CodeConversionTest.used)
                projectResult.TestCases.Add(BuildBinaries(projectPath, binDestPath, TestType.CodeConversionTest, binariesRefPath, plcTarget, includeMetadata));

            // All on an empty list is true, so a project with neither test enabled counts as a
            // success.
            projectResult.Success = projectResult.TestCases.All(t => t.Success);
            return projectResult;
        }

        /// <summary>
        /// Checks run in this order, and the first failure adds one GlobalLogs error and returns
        /// false: folder missing, no files, empty target, no project file.
        /// </summary>
        private static bool CheckTestCaseCondition(ProjectResult projectResult, string testAutoFolder, string plcTarget)
        {
            var files = Directory.EnumerateFiles(testAutoFolder).ToList();
            var smbProj = files.FirstOrDefault(f => (f.EndsWith(".xpr") || f.EndsWith(".xar") || f.EndsWith(".twd") || f.EndsWith(".smbp")));

            if (!Directory.Exists(testAutoFolder))
            {
                projectResult.GlobalLogs.Add(new LogItem
                {
                    Level = LogLevel.Error,
                    Message = "Root folder not found"
                });
                projectResult.Success = false;
                return false;
            }
            if (!files.Any())
            {
                projectResult.GlobalLogs.Add(new LogItem
                {
                    Level = LogLevel.Error,
                    Message = String.Format("The folder {0} is empty", testAutoFolder)
                });
                projectResult.Success = false;
                return false;
            }
            // A missing or empty target is reported as an error.
            if (string.IsNullOrEmpty(plcTarget))
            {
                projectResult.GlobalLogs.Add(new LogItem
                {
                    Level = LogLevel.Error,
                    Message = "PLC target name is empty"
                });
                projectResult.Success = false;
                return false;
            }
            if (string.IsNullOrEmpty(smbProj))
            {
                projectResult.GlobalLogs.Add(new LogItem
                {
                    Level = LogLevel.Error,
                    Message = "No project is found"
                });
                projectResult.Success = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs one test case as a chain of steps, each logging into result and returning false to
        /// end the chain. Any exception is caught below and logged with its full text; an early
        /// return or an exception skips the final DisconnectionStep.
        /// </summary>
        private TestCaseItem BuildBinaries(string smbRef,
            string binDestPath,
            TestType type,
            string binariesRefPath,
            string plcTarget,
            bool includeMetadata)
        {
            // Applied to the project MainController holds at this point, before this case's file
            // is opened in OpenAndCompileStep.
            _mainController.CurrentProject.IncludeMetadata = includeMetadata;

            bool comExec = false;
            bool isConversion = false;
            string name = string.Empty;
            // Any other type leaves the name empty and both switches false, so only the common
            // open, compile, connect, download, parse, compare and disconnect steps run.
            switch (type)
            {
                case TestType.CodeConversionTest:
                    name = "SMB IL-Ladder conversion test";
                    isConversion = true;
                    break;
                case TestType.DownloadUploadTest:
                    name = "SMB download upload test";
                    comExec = true;
                    break;
            }

            var result = new TestCaseItem { Name = name, Success = true, TestType = type, CpuReference = plcTarget };
            try
            {
                FeedBackHelper.WriteMessageWithSeparator(string.Format("Launch test case : {0}", type));
                FeedBackHelper.WriteMessageWithSeparator(string.Format("Metadata are {0}included in generated code", includeMetadata?string.Empty:"not "));

                #region OpenProject & Compilation

                // Checks only that the project file exists; the file is opened inside
                // OpenAndCompileStep.
                if (!OpenProjectStep(result, smbRef))
                    return result;

                // For the conversion test, isConversion also runs the IL -> Ladder -> IL round
                // trip before compiling.
                if (!OpenAndCompileStep(result, smbRef, isConversion))
                    return result;

                #endregion

                #region Connect & Download

                if (!ConnectionStep(result))
                    return result;

                if (!DownloadStep(result))
                    return result;

                // Parses BinaryFile with the type name as folder; TestFolderEquals then looks for
                // the parsed files in binDestPath\<type>.
                if (!ParseStep(result, includeMetadata, BinaryFile, plcTarget, binDestPath, type.ToString()))
                    return result;

                // A failed comparison marks the case failed but does not stop the steps that
                // follow.
                TestFolderEquals(result, binDestPath, binariesRefPath, type.ToString());

                #endregion

                #region Run & Stop

                // Only the download-upload case enters this block.
                if (comExec)
                {
                    // Run, stop and upload use the connection opened above; after disconnecting,
                    // the project is compiled, connected and downloaded a second time.
                    if (!RunStep(result))
                        return result;

                    if (!StopStep(result))
                        return result;

                    #endregion

                    #region Upload

                    if (!UploadStep(result))
                        return result;

                    #endregion

                    #region Disconnect

                    if (!DisconnectionStep(result))
                        return result;

                    #endregion

                    #region OpenProject & Compilation

                    // Opens no file: it rebuilds and compiles the project MainController currently
                    // holds, without the conversion round trip.
                    if (!OpenAndCompileAfterUploadStep(result))
                        return result;

                    #endregion

                    #region Connect & Download

                    if (!ConnectionAfterUploadStep(result))
                        return result;


                    if (!DownloadAfterUploadStep(result))
                        return result;

                    // The second parse goes to a folder suffixed AfterUpload, such as
                    // DownloadUploadTestAfterUpload, and is compared with the same reference
                    // folder as the first parse.
                    if (!ParseAfterUploadStep(result, includeMetadata, GetOnlineBinaryPath(), plcTarget, binDestPath, type + "AfterUpload"))
                        return result;

                    TestFolderEquals(result, binDestPath, binariesRefPath, string.Format(type + "AfterUpload"));

                    #endregion
                }

                #region Disconnect

                // Reached by both test types after their last compare.
                if (!DisconnectionStep(result))
                    return result;

                #endregion
            }
            catch (Exception e)
            {
                // Any exception from a step, including metadata decoding, fails the case and adds
                // one error.
                result.Success = false;
                result.NbOfErrors++;
                result.Logs.Add(new LogItem
                {
                    Level = LogLevel.Error,
                    Message = e.ToString()
                });
            }

            return result;
        }

        private static bool OpenProjectStep(TestCaseItem testCase, string smbProject)
        {
            if (!File.Exists(smbProject))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"The project file does not exist : {0}", smbProject));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"The project file is found: {0}", smbProject));
            return true;
        }

        /// <summary>
        /// OpenAndCompile logs and counts its own failures, so only success is logged here; "Open
        /// =&gt; Success" appears after compilation has also passed.
        /// </summary>
        private bool OpenAndCompileStep(TestCaseItem testCase, string smbProject, bool isConversion)
        {
            if (!OpenAndCompile(_comParameters, testCase, smbProject, isConversion))
                return false;

            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Open => Success"));
            return true;
        }

        /// <summary>
        /// The connect, download, run, stop, upload and disconnect steps share one pattern: call
        /// CodeGenHelper, and on false log an error, mark the case failed, add one error and return
        /// false.
        /// </summary>
        private static bool ConnectionStep(TestCaseItem testCase)
        {
            if (!CodeGenHelper.Connect(testCase))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Connection => Failed"));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Connection => Success"));
            return true;
        }

        private static bool DownloadStep(TestCaseItem testCase)
        {

            if (!CodeGenHelper.Download(testCase))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Download => Failed"));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Download => Success"));
            return true;
        }

        /// <summary>
        /// Metadata conversion runs only after a successful parse. An exception from it is not
        /// caught here and ends the case through BuildBinaries' catch.
        /// </summary>
        private bool ParseStep(TestCaseItem testCase, bool includeMetadata, string binaryFile, string plcTarget, string binDestPath, string type)
        {
            if (!CodeGenHelper.ParseBinary(includeMetadata, binaryFile, plcTarget, testCase, binDestPath,
                                           type))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Binaries From {0} can't be parsed", type));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }

            ConvertMetadatasFile(binDestPath, type);

            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Binaries From {0} parsed successfully", type));
            return true;
        }

        /// <summary>
        /// Turns each text metadata dump found after a parse into a readable XML file next to it.
        /// It reads hex text, strips the header, decompresses and checks that the result reads as
        /// MetaDataEntity, then writes the decompressed bytes out.
        /// </summary>
        private void ConvertMetadatasFile(string binDestPath, string type)
        {
            var managementLevelService = ServiceLocator.Current.GetInstance<IManagementLevelService>();
            // Firmware version of the action's management level; it chooses both the decompression
            // method and the serializer adapter.
            var currentFirmwareVersion = managementLevelService.GetCatalogVersionFromMntLevel(_managementLevel);
            // The parse output folder and its <type> subfolder are each searched.
            // DirectoryInfo.EnumerateFiles throws if either folder is missing, so both must exist
            // after the parse.
            var dirList = new List<string>
            {
                binDestPath,
                Path.Combine(binDestPath, type),
            };
            foreach (var folder in dirList)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(folder);
                // Only the first file ending in "_Metadata.txt" in each folder is converted.
                var metadata = dirInfo.EnumerateFiles().FirstOrDefault(f => f.Name.EndsWith("_Metadata.txt"));
                if (metadata != null)
                {

                    #region Store converted metadata in file

                    var metadataStr = string.Empty;
                    using (var readText = File.OpenText(metadata.FullName))
                    {
                        metadataStr = readText.ReadToEnd();
                    }
                    // Line breaks and spaces are removed so only hex digits remain, e.g. "A1
                    // B2\r\nC3" becomes "A1B2C3".
                    metadataStr = metadataStr.Replace("\r\n", String.Empty);
                    metadataStr = metadataStr.Replace(" ", String.Empty);
                    // An odd digit count cannot be split into bytes, so this folder is skipped.
                    if (metadataStr.Count() % 2 != 0)
                        continue;
                    var metadataBytes = new List<byte>();
                    // Each pair of characters becomes one byte: "A1B2C3" gives 0xA1, 0xB2, 0xC3.
                    for (int i = 0; i < metadataStr.Count(); i += 2)
                    {
                        // Convert.ToByte with base 16 throws FormatException for a pair that is
                        // not hexadecimal.
                        metadataBytes.Add(Convert.ToByte(string.Format("{0}{1}", metadataStr[i], metadataStr[i + 1]), 16));
                    }
                    // The header is removed before decompressing, so only the compressed body is
                    // passed on.
                    var compressedRawData = MetadataPersistence.RemoveMetadataHeader(metadataBytes.ToArray());
                    // Versions below ManagementLevel12's project version use DecompressBytes; that
                    // version and later use SharpZipLib.
                    var unzipData = currentFirmwareVersion < managementLevelService.GetProjectVersion(ManagementLevel.ManagementLevel12) ?
                                                                                          Compressor.DecompressBytes(compressedRawData) :
                                                                                          Compressor.DecompressSharpZipLib(compressedRawData);

                    // Create Memory Stream where to read the metadata
                    using (var readStream = new MemoryStream(unzipData))
                    {
                        using (var xmlReader = new XmlTextReaderSecure(readStream))
                        {
                            // if necessary, move to the root node of the file
                            while ((xmlReader.EOF == false) &&
                                   (xmlReader.NodeType != XmlNodeType.Element ||
                                    xmlReader.Name != MetaDataEntity.TagName))
                                xmlReader.Read();
                        }
                    }

                    // Retrieve metadata adapter
                    ITypeSerializerProvider provider = ServiceLocator.Current.GetInstance<ITypeSerializerProvider>();
                    // The adapter matches the current firmware version; a missing adapter throws,
                    // which fails the case in BuildBinaries.
                    ITypeSerializerAdapter metaDataAdapter = provider.GetSerializerAdapter(
                        typeof(MetaDataEntity), currentFirmwareVersion, true);
                    if (metaDataAdapter == null)
                        throw new InvalidOperationException("The adapter for MetaDataEntity class does not exists");

                    using (var readStreamUnzip = new MemoryStream(unzipData))
                    {
                        using (var xmlReaderUz = new XmlTextReaderSecure(readStreamUnzip))
                        {
                            // if necessary, move to the root node of the file
                            while ((xmlReaderUz.EOF == false) &&
                                   (xmlReaderUz.NodeType != XmlNodeType.Element ||
                                    xmlReaderUz.Name != MetaDataEntity.TagName))
                                xmlReaderUz.Read();
                            // Reading the metadata must succeed before the file is written; an
                            // exception here leaves no _unzip.xml file.
                            metaDataAdapter.ReadXml(xmlReaderUz);

                            // "Proj1_Metadata.txt" becomes "Proj1_Metadata_unzip.xml". Replace
                            // removes every ".txt" in the full path, and FileMode.Create
                            // overwrites an earlier file. TestFolderEquals compares this file too,
                            // since it does not end in "_Metadata.txt".
                            using (var fileStream = new FileStream(metadata.FullName.Replace(".txt", string.Empty) + @"_unzip.xml", FileMode.Create,
                                                                       FileAccess.ReadWrite))
                            {
                                // The reader has consumed part of the stream, so it is rewound to
                                // write the full decompressed bytes.
                                readStreamUnzip.Position = 0;
                                readStreamUnzip.CopyTo(fileStream);
                            }
                        }
                    }
                    #endregion
                }
            }
        }


        private static bool RunStep(TestCaseItem testCase)
        {
            if (!CodeGenHelper.Run(testCase))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Run => Failed"));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Run => Success"));
            // Leaves the controller running for two seconds before StopStep.
            Thread.Sleep(2000);
            return true;
        }

        private static bool StopStep(TestCaseItem caseItem)
        {
            if (!CodeGenHelper.Stop(caseItem))
            {
                FeedBackHelper.WriteInTestCase(caseItem, LogLevel.Error, string.Format(@"Stop => Failed"));
                caseItem.Success = false;
                caseItem.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(caseItem, LogLevel.Info, string.Format(@"Stop => Success"));
            return true;
        }

        private static bool UploadStep(TestCaseItem caseItem)
        {
            if (!CodeGenHelper.Upload(caseItem))
            {
                FeedBackHelper.WriteInTestCase(caseItem, LogLevel.Error, string.Format(@"Upload => Failed"));
                caseItem.Success = false;
                caseItem.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(caseItem, LogLevel.Info, string.Format(@"Upload => Success"));
            return true;
        }

        private static bool DisconnectionStep(TestCaseItem caseItem)
        {
            if (!CodeGenHelper.Disconnect(caseItem))
            {
                FeedBackHelper.WriteInTestCase(caseItem, LogLevel.Error, string.Format(@"Disconnect => Failed"));
                caseItem.Success = false;
                caseItem.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(caseItem, LogLevel.Info, string.Format(@"Disconnect => Success"));
            return true;
        }

        /// <summary>
        /// Calls the overload without a path, with testCodeConversion false and isUpload true, so
        /// no file is opened, no round trip runs and the messages say "after upload".
        /// </summary>
        private bool OpenAndCompileAfterUploadStep(TestCaseItem testCase)
        {
            if (!OpenAndCompile(_comParameters, testCase, false, true))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Compilation after upload => Failed"));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Compilation after upload => Success"));
            return true;
        }

        private static bool ConnectionAfterUploadStep(TestCaseItem testCase)
        {
            if (!CodeGenHelper.Connect(testCase))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Connection after upload => Failed"));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Connection after upload => Success"));
            return true;
        }

        private static bool DownloadAfterUploadStep(TestCaseItem testCase)
        {
            if (!CodeGenHelper.Download(testCase))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Download after upload => Failed"));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Download after upload => Success"));
            return true;
        }

        /// <summary>
        /// Same as ParseStep, with "after upload" in the messages.
        /// </summary>
        private bool ParseAfterUploadStep(TestCaseItem testCase, bool includeMetadata, string binaryFile, string plcTarget, string binDestPath, string type)
        {
            if (!CodeGenHelper.ParseBinary(includeMetadata, binaryFile, plcTarget, testCase, binDestPath, type))
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Binaries From {0} after upload can't be parsed", type));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }

            ConvertMetadatasFile(binDestPath, type);

            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Binaries From {0} after upload parsed successfully", type));
            return true;
        }

        /// <summary>
        /// Opens the project file and fails on any open error message; otherwise hands over to the
        /// overload below with isUpload false.
        /// </summary>
        private bool OpenAndCompile(ConnectionConfiguration configuration
                                                                , TestCaseItem testCase
                                                                , string projectFullPath
                                                                , bool testCodeConversion)
        {
            try
            {
                _mainController.Open(new FileInfo(projectFullPath));
                // Only messages with a MessageBase at ContextualError or GlobalError count, and
                // each adds one error, so three such messages add three to NbOfErrors.
                var errors = _debugMessageService.AllMessagesError.Where(m => m.MessageBase != null && ((m.MessageBase.Level == MessageLevel.ContextualError) || (m.MessageBase.Level == MessageLevel.GlobalError))).ToList();
                
                // Loading valdity errors
                if (errors.Any())
                {
                    foreach (var message in errors)
                    {
                        FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Error at project openning => {0}", message.MessageBase.Message));
                        testCase.NbOfErrors++;
                    }
                    testCase.Success = false;
                    return false;
                }
                else
                {
                    return OpenAndCompile(configuration, testCase, testCodeConversion, false);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, unlike BuildBinaries, which logs the
                // full text.
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Open Exception => {0}", e.Message));
                testCase.Success = false;
                testCase.NbOfErrors++;
                return false;
            }
        }

        /// <summary>
        /// Prepares and compiles the current project in this order: rebuild relations, convert to
        /// IL, optional round trip, reload, prepare the connection, compile. Each failure logs,
        /// counts one error and returns false; exceptions are caught and reported as compilation
        /// exceptions.
        /// </summary>
        private bool OpenAndCompile(ConnectionConfiguration configuration
                                                                , TestCaseItem testCase
                                                                , bool testCodeConversion, bool isUpload)
        {
            try
            {
                bool success = false;
                string connectSuccess = string.Empty;
                string afterUpload = isUpload ? "after upload " : string.Empty;

                // Temporary memory relations are cleared here and rebuilt below. The rebuild
                // calls that follow run in this order, with address computation and validation
                // before parsing.
                _mainController.CurrentProject.SoftwareConfiguration.TempMemoriesRelations.Clear();
                // Addresses are computed and grids validated before the parser engine rebuilds,
                // matching the order described above.
                ServiceLocator.Current.GetInstance<IProgramValidationService>().ComputeUdfCompilatorAddress(_mainController.CurrentProject, true);
                ServiceLocator.Current.GetInstance<IProgramValidationService>().ValidateAllMappingGrids();
                ServiceLocator.Current.GetInstance<IInstructionParserEngine>().RebuildLoopOrCondLabelRelations();
                ServiceLocator.Current.GetInstance<IInstructionParserEngine>().RebuildAllParsedInstruction();
                ServiceLocator.Current.GetInstance<IInstructionParserEngine>().RebuildTempMemoriesRelations();

                // Conversion To IL code
                if (!ConvertCode(ToIl, testCase, isUpload))
                {
                    // ConvertCode has already set Success false, so only the error line and count
                    // are added.
                    FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Open {0}failed => Cannot convert To IL code", afterUpload));
                    testCase.NbOfErrors++;
                    return false;
                }

                // Tests Code conversion IL -> Ladder  then  Ladder -> IL
                if (testCodeConversion)
                {
                    // Code conversion IL -> Ladder
                    if (!ConvertCode(ToLadder, testCase, isUpload))
                    {
                        FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Open {0}failed => Cannot convert To Ladder code", afterUpload));
                        testCase.NbOfErrors++;
                        return false;
                    }

                    // Code conversion Ladder -> IL
                    if (!ConvertCode(ToIl, testCase, isUpload))
                    {
                        // The code compiled below is the result of the IL -> Ladder -> IL round
                        // trip, so the binaries compared later reflect that conversion.
                        FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Open {0}failed => Cannot convert To IL code", afterUpload));
                        testCase.NbOfErrors++;
                        return false;
                    }
                }

                #region Open

                // Load project
                _programWorkspaceController.ApplicationContext.AllowProjectReload = true;
                // AllowProjectReload is raised only around this call; if OpenProject throws, the
                // catch below leaves it true.
                var projectOpened = CodeGenHelper.OpenProject(testCase, _managementLevel);
                _programWorkspaceController.ApplicationContext.AllowProjectReload = false;
                if (!projectOpened)
                {
                    FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Open {0}=> Failed", afterUpload));
                    testCase.NbOfErrors++;
                    testCase.Success = false;
                    return false;
                }
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, String.Format("Open {0}=> Success", afterUpload));

                #endregion

                #region Connexion

                // Create connexion
                var comConf = configuration as ComConnectionConfiguration;
                // Each of the three type tests is tried in turn. A configuration that matches none
                // of them, or is null, leaves success false and logs the generic failure message
                // below.
                if (comConf != null)
                {
                    // The enum value name without "Item": Item19200 gives "19200".
                    var baud = comConf.BaudRate.ToString().Replace("Item", string.Empty);
                    success = CodeGenHelper.PrepareConnectCom(comConf.PortNumber, baud, testCase);
                    connectSuccess = String.Format("Prepare connect in COM mode (Port:{0}, BaudRate:{1}) => {2}",
                                                   comConf.PortNumber, baud, success ? "Success" : "Failed");
                    if (!success)
                    {
                        FeedBackHelper.WriteMessageWithNewLine("Com configuration error");
                    }
                }

                // Create connexion
                var usbConf = configuration as UsbConnectionConfiguration;
                if (usbConf != null)
                {
                    // Only devices matching these three identification pairs are listed, and the
                    // first one found is used.
                    List<Tuple<int, int>> validUsbIds = new List<Tuple<int, int>>
                    {
                        UsbDeviceIdentification.M221Controller,
                        UsbDeviceIdentification.Me100Controller,
                        UsbDeviceIdentification.Me200Controller
                    };
                    var devices = UsbDeviceEnumerator.ListAvailable(validUsbIds);
                    var device = devices.FirstOrDefault();

                    if (device != null)
                    {
                        FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"Try to connect in USB"));
                        success = CodeGenHelper.PrepareConnectUsb(device.Key, testCase);
                    }
                    else
                    {
                        // With no device, the message is logged at Info level but counted as an
                        // error; success stays false, so the case fails below.
                        FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, string.Format(@"No USB device found"));
                        testCase.NbOfErrors++;
                    }
                    connectSuccess = String.Format("Prepare connect in USB mode => {0}", success ? "Success" : "Failed");
                }

                // Create connexion
                var ethernetConf = configuration as EthernetConnectionConfiguration;
                if (ethernetConf != null)
                {
                    success = CodeGenHelper.PrepareConnectEthernet(ethernetConf.IpAddress, testCase);
                    connectSuccess = String.Format("Prepare connect in Ethernet mode (IP:{0}) => {1}", ethernetConf.IpAddress, success ? "Success" : "Failed");
                    if (!success)
                    {
                        FeedBackHelper.WriteMessageWithNewLine("Ethernet configuration error");
                    }
                }

                // &= keeps an earlier failure, so a successful connection does not clear it.
                testCase.Success &= success;
                if (string.IsNullOrEmpty(connectSuccess))
                {
                    connectSuccess = "Connection => failed";
                }
                testCase.Logs.Add(new LogItem
                {
                    Level = (success ? LogLevel.Info : LogLevel.Error),
                    Message = connectSuccess
                });
                if (!success)
                    return false;

                #endregion

                #region Compilation

                // Compilation runs only after the connection has been prepared.
                if (!CodeGenHelper.Compile(testCase))
                {
                    FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, "Compilation => Failed");
                    testCase.NbOfErrors++;
                    testCase.Success = false;
                    return false;
                }
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, "Compilation => Success");

                #endregion
            }
            catch (Exception e)
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Compilation Exception => {0}", e.Message));
                testCase.NbOfErrors++;
                testCase.Success = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Converts every IL/Ladder POU to the target language, then regenerates body code for each
        /// of them and step IL code for each Grafcet POU in MastPous.
        /// </summary>
        private bool ConvertCode(bool toIl, TestCaseItem testCase, bool isUpload = false)
        {
            FeedBackHelper.WriteInTestCase(testCase, LogLevel.Info, toIl ? "Convert Ladder -> Il" : "Convert Il -> Ladder");

            // Convert all ILLadders programs
            IEnumerable<IlLadderPou> ladderPous = _mainController.CurrentProject.SoftwareConfiguration.GetAllIlLadderPous();
            // Any stops at the first POU whose conversion fails, so later POUs stay unconverted
            // and no code is regenerated.
            if (ladderPous.Any(pou => !ConvertPou(testCase, pou, toIl, isUpload)))
            {
                testCase.Success = false;
                return false;
            }

            // Convert all userFunctions programs
            foreach (var pou in ladderPous)
            {
                // User function POUs need their own generator; every other IL/Ladder POU uses
                // IlLadderCodeGenerator.
                var usrFuncPou = pou as UserFunctionPou;
                if (usrFuncPou != null)
                    new UserFunctionCodeGenerator(_mainController.CurrentProject, usrFuncPou).GenerateBodyCode();
                else
                    new IlLadderCodeGenerator(_mainController.CurrentProject, pou).GenerateBodyCode();
            }

            // Convert all Grafcet program
            foreach (var grafcetPou in _mainController.CurrentProject.SoftwareConfiguration.MastPous.OfType<GrafcetPou>())
            {
                new GrafcetCodeGenerator(_mainController.CurrentProject, grafcetPou).GenerateAllGrafcetStepsIlCode();
            }
            return true;
        }

        /// <summary>
        /// Regenerates body code for each transition POU and each step POU of the Grafcet, then its
        /// step IL code.
        /// </summary>
        private void ConvertGrafcetPou(GrafcetPou grafcetPou)
        {
            var transitionFunc = grafcetPou.Elements.OfType<GrafcetTransition>();
            foreach (var grafcetFunc in transitionFunc)
            {
                new IlLadderCodeGenerator(_mainController.CurrentProject, grafcetFunc.TransitionPou).GenerateBodyCode();
            }

            var stepsFunc = grafcetPou.Elements.OfType<GrafcetNodeStep>();
            foreach (var grafcetFunc in stepsFunc)
            {
                new IlLadderCodeGenerator(_mainController.CurrentProject, grafcetFunc.StepIlLadderPou).GenerateBodyCode();
            }
            // Convert macro code
            new GrafcetCodeGenerator(_mainController.CurrentProject, grafcetPou).GenerateAllGrafcetStepsIlCode();
        }

        private bool ConvertPou(TestCaseItem testCase, IlLadderPou pou, bool toIl, bool isUpload = false)
        {
            // Requires an IlLadderController; any other controller gives null here and the Rungs
            // loop throws NullReferenceException.
            var pouCtrl = _programWorkspaceController.GetPouController(pou) as IlLadderController;
            _programWorkspaceController.SelectedPouController = pouCtrl;

            // Manage the other rungs invalid : IL rungs
            bool conversionSuccess = true;
            string afterUpload = isUpload ? "after upload " : string.Empty;
            foreach (var rung in pouCtrl.Rungs)
            {
                var rungEntity = rung.Entity;
                // A rung already in GlobalError is reported and makes the result false, but the
                // POU is still converted. Other rungs have their validation messages cleared, so
                // the loop below reads only messages raised by the conversion.
                if (rung.RungStatus == MessageLevel.GlobalError)
                {
                    FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, String.Format("Cannot convert rung {0} {1}because it is invalid", rungEntity.Name, afterUpload));
                    testCase.NbOfErrors++;
                    testCase.Success = false;
                    conversionSuccess = false;
                }

                else
                    _debugMessageService.RemoveRungMessages(rung, MessageSource.Validation);
            }

            // Convert the POU
            pouCtrl.ConvertSelectedPouExecute(RungController.Languages[toIl ? 0 : 1], false, true);

            // Manage the other rungs invalid : Ladder rung
            foreach (var rung in pouCtrl.Rungs)
            {
                var rungEntity = rung.Entity;
                // Messages are matched to rungs by entity Id, and each message of a rung in error
                // adds one error.
                var messages = _debugMessageService.AllMessagesError.Where(m => m.Rung != null && m.Rung.Entity.Id == rungEntity.Id);
                foreach (DebugMessageViewModel message in messages.Where(m => (m.Rung.RungStatus == MessageLevel.GlobalError) || (m.Rung.RungStatus == MessageLevel.ContextualError)))
                {
                    FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, message.MessageBase.Message);
                    testCase.NbOfErrors++;
                    testCase.Success = false;
                    conversionSuccess = false;
                }
            }

            return conversionSuccess;
        }

        /// <summary>
        /// Compares each reference file with the result file of the same name. A missing reference
        /// folder is first built from the results, so the first run compares a folder with its own
        /// copy. Every result folder of a project variant, such as CodeConversionTest and
        /// DownloadUploadTestAfterUpload, is compared with this one reference folder.
        /// </summary>
        private static void TestFolderEquals(TestCaseItem result,
                                             string binResFolder,
                                             string referenceFolder,
                                             string testTypeFolder)
        {
            // Create full path of the reference file
            string resultFolder = Path.Combine(binResFolder, testTypeFolder);
            var resultName = Path.GetFileName(resultFolder);
            var referenceName = Path.GetFileName(referenceFolder);

            if (!Directory.Exists(resultFolder))
            {
                FeedBackHelper.WriteInTestCase(result, LogLevel.Error, string.Format(@"Folders {0} does not exist", resultFolder));
                result.Success = false;
                result.NbOfErrors++;
                return;
            }

            if (!Directory.Exists(referenceFolder))
            {
                FeedBackHelper.WriteInTestCase(result, LogLevel.Info, string.Format(@"Folders {0} does not exist => Build it", referenceFolder));
                // Copies the whole result folder, subfolders included, so the comparison below
                // finds the reference files.
                FileAndDirectoryHelper.DirectoryCopy(resultFolder, referenceFolder, true);
            }

            FeedBackHelper.WriteInTestCase(result, LogLevel.Info, string.Format(@"Compare Folders {0} and {1}", referenceFolder, resultFolder));

            var referenceFolderFiles = Directory.EnumerateFiles(referenceFolder).ToList();
            var resultFolderFiles = Directory.EnumerateFiles(resultFolder).ToList();

            //Exceptions raised if one of the folder is empty.
            if (!CheckFolder(result, referenceFolderFiles, referenceFolder) || !CheckFolder(result, resultFolderFiles, resultFolder))
                return;

            // Counts differing lines of the current file; it is reset after each file that has
            // errors.
            int totalLines = 0;
            foreach (var file in referenceFolderFiles)
            {
                var fileName = Path.GetFileName(file);
                // The raw binary, Binary.txt and metadata text dumps are skipped; converted
                // _unzip.xml files are still compared.
                if (fileName != null && (fileName != CodeGenHelper.BinaryDat) && (fileName != (@"Binary.txt")) && (!fileName.EndsWith(@"_Metadata.txt")))
                {
                    // Matched by the whole file name.
                    var resultFile = resultFolderFiles.FirstOrDefault(f => Path.GetFileName(f) == fileName);
                    // Files present only in the result folder are not checked.
                    if (resultFile != null)
                    {
                        var res = FileComparisonHelper.AreFilesEquals(file, resultFile, true);
                        if (res.Any())
                        {
                            bool fwversionChange = false;
                            string fwMessage = string.Empty;
                            var messagesBuilder = new List<string>();
                            foreach (var difference in res)
                            {
                                // Firmware version lines, and checksum lines that follow one,
                                // become warnings. Any other difference is an error and ends that
                                // run. Example: differences [MajorFwVersion, Checksum, other] give
                                // one warning text with two pairs and one error line, so
                                // totalLines is 1.
                                if (difference.Item1.Contains("m_MajorFwVersion") || difference.Item2.Contains("m_MinorFwVersion"))
                                {
                                    fwMessage += string.Format(" These two lines are different: '{0}' and '{1}'", difference.Item1,
                                                               difference.Item2);
                                    fwversionChange = true;
                                }
                                else if (fwversionChange && difference.Item1.Contains("m_Checksum"))
                                {
                                    fwMessage += string.Format(" These two lines are different: '{0}' and '{1}'", difference.Item1,
                                                               difference.Item2);
                                }
                                else
                                {
                                    messagesBuilder.Add(string.Format(" These two lines are different: '{0}' and '{1}'", difference.Item1,
                                                               difference.Item2));
                                    totalLines++;
                                    fwversionChange = false;
                                }
                            }

                            // A file that differs only in firmware version lines stays a success,
                            // with one warning.
                            if (!string.IsNullOrEmpty(fwMessage))
                            {
                                FeedBackHelper.WriteInTestCase(result, LogLevel.Warning, fwMessage);
                            }

                            if (messagesBuilder.Count != 0)
                            {
                                // One error per differing file, followed by one log entry per
                                // differing line pair.
                                string message = string.Format(@"File '{0}' in folders {1} and {2} are NOT equals, ({3} lines are different).", fileName, referenceName, resultName, totalLines);
                                FeedBackHelper.WriteInTestCase(result, LogLevel.Error, message);
                                result.NbOfErrors++;
                                foreach (var messages in messagesBuilder)
                                {
                                    result.Logs.Add(new LogItem
                                    {
                                        Level = LogLevel.Error,
                                        Message = messages
                                    });
                                }
                                result.Success = false;
                                totalLines = 0;
                            }
                        }
                        else
                        {
                            FeedBackHelper.WriteInTestCase(result, LogLevel.Info, string.Format(@"File {0} in folders {1} and {2} are equals.", fileName, referenceName, resultName));
                        }
                    }
                    else
                    {
                        // A reference file with no result file of that name fails the case.
                        FeedBackHelper.WriteInTestCase(result, LogLevel.Error, string.Format(@"File {0} in folders {1} cannot be compared with the reference file", fileName, resultName));
                        result.NbOfErrors++;
                        result.Success = false;
                        totalLines = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns BinaryFile, the same path ParseStep reads.
        /// </summary>
        private static string GetOnlineBinaryPath()
        {
            return BinaryFile;
        }

        /// <summary>
        /// Fails the case when a folder has no files. The message names the folder.
        /// </summary>
        private static bool CheckFolder(TestCaseItem testCase, IEnumerable<string> files, string folder)
        {
            var success = true;
            // Any non-empty list passes; file contents are not inspected here.
            if (!files.Any())
            {
                FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format(@"Folders {0} is empty", folder));
                testCase.Success = false;
                testCase.NbOfErrors++;
                success = false;
            }
            return success;
        }
    }
}
