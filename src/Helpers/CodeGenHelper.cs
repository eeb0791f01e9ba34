/*
 * Drives a code-generation service through a fixed set of blocking steps for automated tests:
 * opening a project, setting a USB, serial or Ethernet link, connecting, compiling, downloading,
 * uploading, running, stopping and parsing a binary. Each step starts an asynchronous call, waits
 * on its wait handle, reads the ActionResult, reports success through FeedBackHelper, and passes
 * that result to ShowErrors, which writes it into the test case log. Every step works on one
 * shared project and one service instance, both resolved from the service locator when the class
 * is first used. The other classes map service and device levels to log levels, parse
 * management-level strings, create temporary files, copy directories and compare text files line
 * by line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using CommonServiceLocator;

using JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration;

using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleCommissioning.Connection;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleEditor;
using JaldeMex.Automation.SoMachineBasic.Business.Services.Metadatas;

using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService;
using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.WorkerActions;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.UserNotification;

using JaldeMex.Automation.SoMachineBasic.Entities;
using JaldeMex.Automation.SoMachineBasic.Entities.PLCObjects.DeviceEntities;

using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.Objects;
using ActionResult = JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.ActionResult;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou;
using System.Linq;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers
{
    /// <summary>
    /// Static helper whose methods are meant to be called in test order (open, prepare a
    /// connection, connect, compile, download, run and so on), because they all act on the same
    /// project and service state.
    /// </summary>
    public class CodeGenHelper
    {
        #region Fields

        /// <summary>
        /// File name given to the copied binary inside the per-test folder built by ParseBinary.
        /// </summary>
        public const string BinaryDat = "Binary.dat";
        /// <summary>
        /// File name of the metadata file that ParseBinary copies next to the binary when
        /// includeMetadata is true.
        /// </summary>
        public const string Metadatas = "metadatas";

        /// <summary>
        /// All three fields are resolved once, when the type is first initialised. Project keeps
        /// pointing at the project instance that was current at that moment, even if the context
        /// later holds a different one.
        /// </summary>
        private static readonly IAsyncCodeGeneratorService CodeGenService = ServiceLocator.Current.GetInstance<IAsyncCodeGeneratorService>();
        private static readonly IManagementLevelService ManagementLevelService = ServiceLocator.Current.GetInstance<IManagementLevelService>();
        private static readonly ProjectDescriptor Project = ServiceLocator.Current.GetInstance<ISoMachineBasicContext>().CurrentProject;

        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the Success flag of the open call after all of its errors and messages have been
        /// written to the test case.
        /// </summary>
        public static bool OpenProject(TestCaseItem testCase, ManagementLevel managementLevel)
        {
            // The level has to be set first, because the catalog version passed to
            // BeginOpenProject is read back from Project.ManagementLevel.
            Project.ManagementLevel = managementLevel;
           
            // The CPU is replaced only when the test case names a reference and it differs from
            // the current CPU. An empty reference, or a matching one, leaves the hardware
            // configuration as it is.
            if (!string.IsNullOrEmpty(testCase.CpuReference) && 
                ((DeviceObject)Project.HardwareConfiguration.Plc.Cpu).Reference != testCase.CpuReference)
            {
                PlcHelper.SetCpu(testCase.CpuReference, Project, false, false, true, false, false);
            }

            // Open project.
            IAsyncResult iar = CodeGenService.BeginOpenProject(Project, ManagementLevelService.GetCatalogVersionFromMntLevel(Project.ManagementLevel), EmptyCallback, null);

            // EmptyCallback does nothing, so the only sign that the call has finished is this
            // blocking wait, which has no timeout.
            iar.AsyncWaitHandle.WaitOne();
            bool result = CodeGenService.EndOpenProject(iar).Success;
            FeedBackHelper.WriteSuccess("Open project", result);

            // ShowErrors reads the same async result again to log its exceptions, messages and
            // compilation errors.
            ShowErrors(iar, testCase);

            return result;
        }

        public static bool PrepareConnectUsb(string symbolicName, TestCaseItem testCase)
        {
            // Fixed settings are passed as literal strings, so only the symbolic name changes from
            // one test to another. The result is read through the same End method used by every
            // other step.
            var asyncResult = CodeGenService.BeginSetUsbConnection(Project, symbolicName, "3000", "1", null, EmptyCallback, null);
            asyncResult.AsyncWaitHandle.WaitOne();
            bool result = CodeGenService.EndOpenProject(asyncResult).Success;
            FeedBackHelper.WriteSuccess("PrepareConnectUsb", result);
            ShowErrors(asyncResult, testCase);
            return result;
        }

        public static bool PrepareConnectCom(string commPort, string commBaudRate, TestCaseItem testCase)
        {
            // Only the port and baud rate come from the caller. All other serial settings are
            // fixed literals, and the two boolean flags are false.
            var asyncResult = CodeGenService.BeginSetSerialConnection(Project, commPort, "1", commBaudRate, string.Empty, "1", string.Empty, "5000", "5", string.Empty, string.Empty, string.Empty, false, false, null, EmptyCallback, null);
            asyncResult.AsyncWaitHandle.WaitOne();
            bool result = CodeGenService.EndOpenProject(asyncResult).Success;
            FeedBackHelper.WriteSuccess("PrepareConnectCom", result);
            ShowErrors(asyncResult, testCase);
            return result;
        }

        public static bool PrepareConnectEthernet(string ipAddress, TestCaseItem testCase)
        {
            var asyncResult = CodeGenService.BeginSetEthernetConnection(Project, ipAddress, "1", "1000", "1000", null, EmptyCallback, null);
            asyncResult.AsyncWaitHandle.WaitOne();
            bool result = CodeGenService.EndOpenProject(asyncResult).Success;
            FeedBackHelper.WriteSuccess("PrepareConnectEthernet", result);
            ShowErrors(asyncResult, testCase);
            return result;
        }

        /// <summary>
        /// The progress handler is an empty lambda. The returned Success flag is not echoed through
        /// FeedBackHelper.WriteSuccess, so only the errors and messages collected by ShowErrors
        /// appear in the log.
        /// </summary>
        public static bool Connect(TestCaseItem testCase = null)
        {
            IAsyncResult iar = CodeGenService.BeginConnect((s,e)=> { }, EmptyCallback, null);
            iar.AsyncWaitHandle.WaitOne();

            bool result = CodeGenService.EndOpenProject(iar).Success;
            
            ShowErrors(iar, testCase);

            return result;
        }

        public static bool Disconnect(TestCaseItem testCase = null)
        {
            IAsyncResult iar = CodeGenService.BeginDisconnectFromPlc(false, EmptyCallback, null);
            iar.AsyncWaitHandle.WaitOne();

            bool result = CodeGenService.EndOpenProject(iar).Success;

            ShowErrors(iar, testCase);

            return result;
        }

        /// <summary>
        /// Runs in two stages: the IL code is sent to the service first, and the project is
        /// compiled only if that stage succeeded. The value returned is the outcome of the last
        /// stage that ran.
        /// </summary>
        public static bool Compile(TestCaseItem testCase = null)
        {
            // Send IL code.
            var ar = CodeGenService.BeginSetCodeIl(Project, (s,e) => { }, EmptyCallback, null);

            ar.AsyncWaitHandle.WaitOne();
            bool result = CodeGenService.EndOpenProject(ar).Success;
            FeedBackHelper.WriteSuccess("Sent IL code", result);

            ShowErrors(ar, testCase);

            // When sending the IL fails, compilation is skipped and false is returned, with the
            // errors from the first stage already logged.
            if (result)
            {
                // Compile.
                var arCompile = CodeGenService.BeginCompileProject(Project, MetadatasHelper.BuildMetadata(Project), EmptyCallback, null, (s, e) => { });
                // The metadata passed to the compiler is rebuilt from the current project on each
                // call to BuildMetadata.
                arCompile.AsyncWaitHandle.WaitOne();
                result = CodeGenService.EndOpenProject(arCompile).Success;
                FeedBackHelper.WriteSuccess("Compile", result);

                ShowErrors(arCompile, testCase);
            }

            return result;
        }

        /// <summary>
        /// Starts the PLC only when no digital input of the CPU is configured as a Run/Stop input.
        /// Otherwise the start is skipped and true is returned.
        /// </summary>
        public static bool Run(TestCaseItem testCase)
        {
            bool runStopExistAndSelected = false;
            // Every input is checked, so a single input with RunStop set is enough to block the
            // remote run. For example, three inputs with flags false, true, false still give true
            // here.
            foreach (var input in ((DeviceObject)Project.HardwareConfiguration.Plc.Cpu).DigitalInputs)
            {
                if (input.RunStop.Equals(true))
                {
                    runStopExistAndSelected = true;
                }
            }
            if (runStopExistAndSelected.Equals(false))
            {
                    IAsyncResult iar = CodeGenService.BeginRunPlc(EmptyCallback, null);
                    iar.AsyncWaitHandle.WaitOne();
                    var result = CodeGenService.EndOpenProject(iar).Success;
                    FeedBackHelper.WriteSuccess("Run", result);

                    ShowErrors(iar, testCase);
                    return result;
            }
            else
            {
                // This path returns true even though no start was sent, so the test step does not
                // count as failed.
                FeedBackHelper.WriteMessageWithNewLine("Run/Stop Input has been selected, Run is not allowed");
                return true;
            }
            
        }

        /// <summary>
        /// Uses the same Run/Stop input check as Run. If any digital input is a Run/Stop input, no
        /// stop is sent, a message is written, and true is returned.
        /// </summary>
        public static bool Stop(TestCaseItem testCase)
        {
            bool runStopExistAndSelected = false;
            foreach (var input in ((DeviceObject)Project.HardwareConfiguration.Plc.Cpu).DigitalInputs)
            {
                if (input.RunStop.Equals(true))
                {
                    runStopExistAndSelected = true;
                }
            }
            if (runStopExistAndSelected.Equals(false))
            {
                IAsyncResult iar = CodeGenService.BeginStopPlc(EmptyCallback, null);
                iar.AsyncWaitHandle.WaitOne();
                var result = CodeGenService.EndOpenProject(iar).Success;
                FeedBackHelper.WriteSuccess("Stop", result);

                ShowErrors(iar, testCase);
                return result;
            }
            else
            {
                FeedBackHelper.WriteMessageWithNewLine("Run/Stop Input has been selected, Run is not allowed");
                return true;
            }
        }

        /// <summary>
        /// Returns true only when the service's Dispose(false) call finishes without throwing. Any
        /// exception is caught and produces false.
        /// </summary>
        public static bool Dispose()
        {
            Console.WriteLine("Dispose ");

            if (CodeGenService != null)
            {
                try
                {
                    CodeGenService.Dispose(false);
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the project from PC to PLC and returns the transfer's Success flag. Nothing is
        /// written to FeedBackHelper besides what ShowErrors logs.
        /// </summary>
        public static bool Download(TestCaseItem testCase = null)
        {
            var ar = CodeGenService.BeginPcToPlcTransfert(Project, EmptyCallback, null);
            ar.AsyncWaitHandle.WaitOne();

            bool result = CodeGenService.EndOpenProject(ar).Success;

            ShowErrors(ar, testCase);
            return result;
        }

        /// <summary>
        /// Reads the application back from the PLC, saves it to a temporary project file, restores
        /// it into the current project, regenerates IL for every program unit and tries to turn
        /// each one into ladder. The returned flag reflects the upload and, when that succeeded,
        /// the save.
        /// </summary>
        public static bool Upload(TestCaseItem testCase = null)
        {
            // Name and FullName are captured before the upload and written back at the end, so the
            // project keeps its previous identity whatever the restore step sets them to.
            string projectName = Project.Name;
            string projectFullName = Project.FullName;

            IAsyncResult iarSave = null;
            
            //Upload Binary from PLC
            IAsyncResult iarUploadBinary = CodeGenService.BeginPlcToPcTransfert(Project.ManagementLevel, EmptyCallback, null);
            // The upload's ActionResult is kept in a variable because the restore step below needs
            // it along with the temporary file.
            iarUploadBinary.AsyncWaitHandle.WaitOne();
            ActionResult actionResult = CodeGenService.EndOpenProject(iarUploadBinary);
            var result = actionResult.Success;

            // The temp file is created even when the upload failed. In that case no save runs and
            // iarSave stays null.
            FileInfo tempFileInfo = FileAndDirectoryHelper.CreateTempFile();

            // Save project for working
            if (result)
            {
                // The save writes to the temporary path, and the restore step then reads that same
                // FileInfo.
                iarSave = CodeGenService.BeginSaveProject(tempFileInfo.FullName, EmptyCallback, null);
                iarSave.AsyncWaitHandle.WaitOne();
                result = CodeGenService.EndOpenProject(iarSave).Success;
            }

            var connectionController = new ConnectionController();
            // The restore runs whatever the upload and save results were.
            connectionController.RestaureUploadedProject(tempFileInfo, actionResult, Project.ManagementLevel, false);

            //SOMA-4807 code IL cannot be converted to ladder
            CodeGeneratorHelper.BuildSections(CodeGeneratorHelper.GetAllSections(SoMachineBasicContext.Instance.CurrentProject));
            // The query collects the mast, periodic, event, free, user function and user function
            // block units of the current context project. Because LINQ evaluates lazily, each of
            // the two loops below walks the concatenation again from the start.
            IEnumerable<ProgramOrganizationUnits> pouList = SoMachineBasicContext.Instance.CurrentProject.SoftwareConfiguration.MastPous
                .Concat(SoMachineBasicContext.Instance.CurrentProject.SoftwareConfiguration.PeriodicPous.Cast<ProgramOrganizationUnits>())
                .Concat(SoMachineBasicContext.Instance.CurrentProject.SoftwareConfiguration.EventPous.Cast<ProgramOrganizationUnits>())
                .Concat(SoMachineBasicContext.Instance.CurrentProject.SoftwareConfiguration.FreePous.Cast<ProgramOrganizationUnits>())
                .Concat(SoMachineBasicContext.Instance.CurrentProject.SoftwareConfiguration.UserFunctionPous.Cast<ProgramOrganizationUnits>())
                .Concat(SoMachineBasicContext.Instance.CurrentProject.SoftwareConfiguration.UserFunctionBlockPous.Cast<ProgramOrganizationUnits>());
            // The controller's local lists are cleared before any unit is refreshed.
            connectionController.ResetLocalLists();
            // Every unit gets its IL code refreshed before any conversion is tried, so each
            // conversion sees the IL of all units already refreshed.
            foreach (var pou in pouList)
            {
                connectionController.RefreshPouIlCode(pou);
            }

            foreach (var pou in pouList)
            {
                connectionController.TryToConvertInLadder(pou);
            }
            //END SOMA-4807

            // Restore project
            Project.Name = projectName;
            // Putting the name back here overrides whatever name the save or restore steps left on
            // the project.
            Project.FullName = projectFullName;

            ShowErrors(iarUploadBinary, testCase);
            // When the save never ran, iarSave is null and ShowErrors returns at once.
            ShowErrors(iarSave, testCase);

            return result;
        }

        /// <summary>
        /// Recover the binary from file.
        /// </summary>
		/// <param name="includeMetadata">The binary is associated with a project</param>
        /// <param name="binaryFilePath">binary file path.</param>
        /// <param name="testCase">Test case</param>
        /// <param name="binaryPlcTarget">Binary target PLC type</param>
        /// <param name="binDestPath">binary destination path to copy Binary.dat to</param>
        /// <param name="newFileName">new file name to give to the concerned binary file in binDestPath</param>
        /// <returns>True if successful, else false.</returns>
        public static bool ParseBinary(bool includeMetadata, string binaryFilePath, string binaryPlcTarget, TestCaseItem testCase, string binDestPath = null, string newFileName = null)
        {
            // With no destination folder or no new name, the binary is parsed where it lies and no
            // files are copied. For example, binDestPath "out" and newFileName "Case1" give
            // destPath "out/Case1" and datFile "out/Case1/Binary.dat".
            string datFile = binaryFilePath;
            string destPath = string.Empty;
            // One-second pauses are placed around the file operations and the parser call, so each
            // ParseBinary call takes at least three seconds, or five when a destination is given.
            Thread.Sleep(1000);
            if (!string.IsNullOrEmpty(binDestPath) && !string.IsNullOrEmpty(newFileName))
            {
                destPath = Path.Combine(binDestPath, newFileName);
                if (!Directory.Exists(destPath)) // We only create project when there aren't the same file's name in destination path
                {
                    Directory.CreateDirectory(destPath);
                    Thread.Sleep(1000);
                }
                datFile = Path.Combine(destPath, BinaryDat);
                // File.Copy without an overwrite flag throws an IOException if Binary.dat already
                // exists in the destination folder, so each destination name can be used once
                // unless the folder is cleared.
                File.Copy(binaryFilePath, datFile);

                if (includeMetadata)
                {
                    // Copy metadatas beside the dat file
                    string sourceMetadatasFile = Path.Combine(Path.GetDirectoryName(binaryFilePath), Metadatas);
                    string destMetadatasFile = Path.Combine(destPath, Metadatas);
                    // The metadata file is taken from the directory of the source binary.
                    // File.Copy throws if it is missing there or already exists at the
                    // destination.
                    File.Copy(sourceMetadatasFile, destMetadatasFile);
                }

                Thread.Sleep(1000);
            }

            // The parser gets the copied Binary.dat when a destination was built, or the original
            // path otherwise, together with the project name and the original binDestPath.
            var iar = CodeGenService.BeginLaunchBinaryParser(datFile, binaryPlcTarget, Project.Name, binDestPath, false, EmptyCallback, null);
            iar.AsyncWaitHandle.WaitOne();
            bool ok = CodeGenService.EndOpenProject(iar).Success;

            Thread.Sleep(1000);
            // Copy file in one folder
            if (ok && !string.IsNullOrEmpty(destPath) && !string.IsNullOrEmpty(binDestPath))
            {
                // After a successful parse, the top-level files of binDestPath are copied into the
                // per-test folder. Files already there with the same name make CopyTo throw,
                // because overwriting is not allowed.
                FileAndDirectoryHelper.DirectoryCopy(binDestPath, destPath, true);
            }

            Thread.Sleep(1000);
            FeedBackHelper.WriteSuccess("Parse binary", ok);
            ShowErrors(iar, testCase);
            return ok;
        }

        /// <summary>
        /// Completion callback passed to every Begin call. Callers find out that a call has
        /// finished by waiting on its handle, not through this callback.
        /// </summary>
        private static void EmptyCallback(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Returns the PLC firmware version as text, or an empty string when the call fails,
        /// returns null, or returns an object that is not a CpuFirmwareVersion.
        /// </summary>
        public static string GetFwVersion()
        {
            string result = string.Empty;
            var iar = CodeGenService.BeginGetFirmwareVersion(EmptyCallback, null);
            iar.AsyncWaitHandle.WaitOne();

            var actionResult = CodeGenService.EndGetFirmwareVersion(iar);
            // The as cast leaves resultObject null for any other result type, so that case also
            // falls back to the empty string.
            if (actionResult.Success && actionResult.Result != null)
            {
                var resultObject = actionResult.Result as CpuFirmwareVersion;
                if (resultObject != null)
                {
                    result = resultObject.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes everything the service gathered for one call into the test case log. A null async
        /// result writes nothing.
        /// </summary>
        public static void ShowErrors(IAsyncResult iar, TestCaseItem testCase)
        {
            if (iar != null)
            {
                // The result is fetched again from an async result that has already completed. It
                // is used only to read its three collections.
                ActionResult actionResult = CodeGenService.EndOpenProject(iar);

                // Entries are logged in a fixed order: exceptions, always at Error level; then
                // execution messages; then compilation errors, each at the level converted by
                // ConverterHelper.
                foreach (Exception exception in actionResult.ExecutionErrors)
                {
                    FeedBackHelper.WriteInTestCase(testCase, LogLevel.Error, string.Format("[Exeption] {0}", exception));
                }

                foreach (ReportMessage message in actionResult.ExecutionMessages)
                {
                    FeedBackHelper.WriteInTestCase(testCase, ConverterHelper.ConvertLevel(message.Level),
                                                   string.Format("[Messages] {0}", message.Message));
                }

                foreach (CompilationError compilationError in actionResult.CompilationErrors)
                {
                    string errorText = string.Format("[Compilation Error (Level:{3}, Pou:{0}, Line:{1})] {2}",
                                                         compilationError.PouIndex,
                                                         compilationError.Line,
                                                         compilationError.Message,
                                                         compilationError.Level);
                    FeedBackHelper.WriteInTestCase(testCase, ConverterHelper.ConvertLevel(compilationError.Level), errorText);
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Maps device and service severities onto test log levels, and turns management-level text
    /// into enum values.
    /// </summary>
    public static class ConverterHelper
    {
        #region Fields

        /// <summary>
        /// Needed only for the "auto" case, which asks this service for the highest management
        /// level.
        /// </summary>
        private static readonly IManagementLevelService ManagementLevelService = ServiceLocator.Current.GetInstance<IManagementLevelService>();
        #endregion

        /// <summary>
        /// Warning maps to Warning and error to Error. Every other device message level, including
        /// any value added later, falls back to Info.
        /// </summary>
        public static LogLevel ConvertLevel(DeviceMessageLevel level)
        {
            switch (level)
            {
                case DeviceMessageLevel.MessageWarning:
                    return LogLevel.Warning;
                case DeviceMessageLevel.MessageError:
                    return LogLevel.Error;
                default:
                    return LogLevel.Info;
            }
        }

        /// <summary>
        /// Both Error and Fetal map to Error, Warning maps to Warning, and any other level maps to
        /// Info.
        /// </summary>
        public static LogLevel ConvertLevel(JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.ErrorLevel level)
        {
            switch (level)
            {
                case JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.ErrorLevel.Warning:
                    return LogLevel.Warning;
                case JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.ErrorLevel.Error:
                case JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.ErrorLevel.Fetal:
                    return LogLevel.Error;
                default:
                    return LogLevel.Info;
            }
        }

        #region Exposed

        /// <summary>
        /// Matching is exact and ordinal. "3.1" gives ML3_1, while "3.10", "7.0" or null all fall
        /// to the default and give NONE.
        /// </summary>
        public static ManagementLevel GetManagementLevelFromXsdValue(string management)
        {
            // "auto" is handled before the switch because it depends on the service at runtime
            // rather than on a fixed enum value.
            if (management == "auto")
            {
                return ManagementLevelService.GetManagementLevelMax();
            }

            switch (management)
            {
                case "1.0" :
                    return ManagementLevel.ML1_0;
                case "2.0":
                    return ManagementLevel.ML2_0;
                case "3.0":
                    return ManagementLevel.ML3_0; 
                case "3.1":
                    return ManagementLevel.ML3_1; 
                case "3.2":
                    return ManagementLevel.ML3_2; 
                case "3.3":
                    return ManagementLevel.ML3_3; 
                case "4.0":
                    return ManagementLevel.ML4_0; 
                case "4.1":
                    return ManagementLevel.ML4_1; 
                case "5.0":
                    return ManagementLevel.ML5_0; 
                case "5.1":
                    return ManagementLevel.ML5_1; 
                case "6.0":
                    return ManagementLevel.ML6_0; 
                case "6.1":
                    return ManagementLevel.ML6_1; 
                case "6.2":
                    return ManagementLevel.ML6_2; 
                case "10.0":
                    return ManagementLevel.ML10_0; 
                case "10.1":
                    return ManagementLevel.ML10_1; 
                case "10.2":
                    return ManagementLevel.ML10_2; 
                case "11.0":
                    return ManagementLevel.ML11_0; 
                case "12.0":
                    return ManagementLevel.ML12_0; 
                default:
                    // Any text without a matching case becomes NONE instead of causing an
                    // exception, so callers have to check for NONE themselves.
                    return ManagementLevel.NONE; 
            }
        }



        #endregion
    }

    /// <summary>
    /// File-system helpers: a uniquely named temporary project file for uploads, and a flat copy of
    /// a directory's files.
    /// </summary>
    public static class FileAndDirectoryHelper
    {
        /// <summary>
        /// Create XTWD in the temp directory (no access permission required).
        /// </summary>
        /// <returns>The output file.</returns>
        public static FileInfo CreateTempFile()
        {
            // Temp path
            string tempDir = Path.GetTempPath();

            // The name is the current tick count plus ".xtwd". For example, a tick value of 12345
            // gives "12345.xtwd" in the system temp folder.
            string filename = DateTime.Now.Ticks + ".xtwd";
            // When that name already exists, the method calls itself to build a new tick-based
            // name and returns that result. The file is only named here and is not created.
            while (File.Exists(Path.Combine(tempDir, filename)))
            {
                return CreateTempFile();
            }

            // Return FileInfo
            return new FileInfo(Path.Combine(tempDir, filename));
        }

        /// <summary>
        /// Copies only the files at the top level of the source folder. No subfolder is visited,
        /// whatever copySubDirs says.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the source directory.
            var dir = new DirectoryInfo(sourceDirName);

            // A missing source folder is reported on the console and the method returns without
            // creating or copying anything.
            if (!dir.Exists)
            {
                Console.WriteLine(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
                return;
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();
            // CopyTo with overwrite set to false throws an IOException as soon as one file of the
            // same name already exists in the destination, and the files copied before it are left
            // in place.
            foreach (FileInfo file in files)
            {                
                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);

                // Copy the file.
                file.CopyTo(temppath, false);
            }
        }
    }

    /// <summary>
    /// Compares two text files and returns the pairs of lines that differ.
    /// </summary>
    public class FileComparisonHelper
    {
        /// <summary>
        /// AreFilesEquals compares two file and returns errors detected.
        /// </summary>
        /// <param name="file1">file1</param>
        /// <param name="file2">file2</param>
        /// <param name="testCheckSum">if checksum should be tested</param>
        /// <returns>list of errors</returns>
        public static List<Tuple<string, string>> AreFilesEquals(string file1, string file2, bool testCheckSum = true)
        {
            // Each tuple holds the line from file1 followed by the line at the same position in
            // file2. An empty list means no difference was found.
            List<Tuple<string, string>> errors = new List<Tuple<string, string>>();

            // Fast check-out.
            if (!File.Exists(file1) || !File.Exists(file2))
            {
                // When either file is missing, the empty list is returned, which looks the same to
                // the caller as two equal files.
                return errors;
            }

            // Compare line-by-line.
            using (StreamReader s1 = new StreamReader(file1))
            {
                using (StreamReader s2 = new StreamReader(file2))
                {
                    // Reading stops when the shorter file ends. Extra trailing lines in the longer
                    // file are never compared or reported.
                    while (!s1.EndOfStream && !s2.EndOfStream)
                    {
                        string l1 = s1.ReadLine();
                        string l2 = s2.ReadLine();
                        // When testCheckSum is true, every differing line is reported. When it is
                        // false, any pair in which either line contains one of the two checksum
                        // keys is skipped.
                        if (testCheckSum)
                        {
                            // InvariantCulture comparison is culture-aware but fixed, so the
                            // outcome does not depend on the machine's current culture.
                            if (l1 != null && l2 != null && !String.Equals(l1, l2, StringComparison.InvariantCulture))
                            {
                                errors.Add(new Tuple<string, string>(l1, l2));
                            }
                        }
                        else
                        {
                            //XAR files have a checksum that appears in the file at line 6 (e.g. "\t\t\tmachineApplicationOptions=\"m_appChecksum=226498009;m_appTableChecksum=3781677101\"\r").
                            //at checksum test level we don't care for such a check
                            if (l1 != null && !l1.Contains("m_appChecksum") && !l1.Contains("m_appTableChecksum") && 
                                l2 != null && !l2.Contains("m_appChecksum") && !l2.Contains("m_appTableChecksum") && 
                                !String.Equals(l1, l2, StringComparison.InvariantCulture))
                            {
                                errors.Add(new Tuple<string, string>(l1, l2));
                            }
                        }

                    }
                }
            }

            return errors;
        }
    }
}
