/*
 * Runs the automatic test application: it loads an XSLT report template from beside the
 * executable, reads a test-parameters XML file named by the first argument, and initializes the
 * service container and a default project. It then runs one AutomaticTestHelper for each
 * TestGeneratedBinaries action, all feeding a shared GlobalTestResult. Finally, it writes the
 * combined report through the XSLT into a dated results directory. Static fields carry the
 * compiled transform from Main to CompileResult. Every early exit calls CloseAll and returns -1; a
 * completed run returns 0 even when an action throws.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;

using Microsoft.Practices.Prism.Events;

using CommonServiceLocator;
using Unity;

using Moq;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.CommonView;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleEditor;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Debug;
using JaldeMex.Automation.SoMachineBasic.Business.Helpers;
using JaldeMex.Automation.SoMachineBasic.Business.OperationParser.Engine;
using JaldeMex.Automation.SoMachineBasic.Business.ProgramValidation;
using JaldeMex.Automation.SoMachineBasic.Business.ProgramValidation.UserFunctionObjectsRelations;
using JaldeMex.Automation.SoMachineBasic.Business.Services;
using JaldeMex.Automation.SoMachineBasic.Business.Services.FunctionnalLevel;
using JaldeMex.Automation.SoMachineBasic.Business.Services.IoProvider;
using JaldeMex.Automation.SoMachineBasic.Business.Services.Program;
using JaldeMex.Automation.SoMachineBasic.Business.Services.Usages;
using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.UndoRedo;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.UserNotification;
using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper.Exceptions;
using JaldeMex.Automation.SoMachineBasic.Entities;
using JaldeMex.Automation.SoMachineBasic.PersistenceLayer;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers;
using JaldeMex.Automation.SoMachineBasic.Services.ProductVersionProviderService;
using JaldeMex.Automation.SoMachineBasic.Tests.CommonTestHelper;
using JaldeMex.CustomerSoftware.IdqsFoundations.Undo;
using JaldeMex.Automation.SoMachineBasic.Catalog.BusinessCatalog.CLICom;
using JaldeMex.Automation.SoMachineBasic.Catalog.BusinessCatalog;
using JaldeMex.Automation.SoMachineBasic.Catalog.ServicesCatalog;
using JaldeMex.Automation.SoMachineBasic.Common.CommonResources;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests
{
    /// <summary>
    /// Provides Main element for the automatic test application
    /// </summary>
    public class Program
    {
        #region Private fields

        /// <summary>
        /// Used both for the name of the dated results directory and for GlobalDate, so the two
        /// timestamps share one invariant-culture layout.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd__HH-mm-ss";
        private const string ReportGenerationPath = "ReportGeneration";
        /// <summary>
        /// Combined with ReportGenerationPath under the executable directory, giving
        /// ReportGeneration\XmlTemplate.xslt.
        /// </summary>
        private const string XsltTemplatePath = "XmlTemplate.xslt";
        private const string TestResultsDirectory = "TestResults";

        /// <summary>
        /// Set at the start of Main and only read there, to locate the template.
        /// </summary>
        private static string _currentExecutableDirectory;
        private static string _templatePath;
        /// <summary>
        /// Loaded once in Main and shared by every AutomaticTestHelper and by CompileResult.
        /// </summary>
        private static XslCompiledTransform _xsltOutput;
        
        #endregion
        
        /// <summary>
        /// Provides Main element for the automatic test application
        /// </summary>
        /// <param name="args">One argument can be provided, path to the parameters file</param>
        /// <returns>0 if it's OK, -1 else</returns>
        [STAThread]
        private static int Main(string[] args)
        {
            // Trace opening message for log file
            FeedBackHelper.WriteConsoleHeader("-        SoMachine Basic Automatic Test Application V1.00         -");

            // Generating file directory
            _currentExecutableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Path.GetDirectoryName returns null for a root path, so this guards the Path.Combine
            // below.
            if (_currentExecutableDirectory == null)
            {
                // Services are not yet initialized at this point; CloseAll swallows whatever fails
                // inside it, so -1 is still returned.
                FeedBackHelper.WriteMessageWithNewLine("The executable directory can not be null");
                CloseAll();
                return -1;
            }

            // Find Template
            _templatePath = Path.Combine(_currentExecutableDirectory, ReportGenerationPath, XsltTemplatePath);
            // The template is required before any test runs, because it is loaded immediately
            // below and later used for every report.
            if (!File.Exists(_templatePath))
            {
                FeedBackHelper.WriteMessageWithNewLine("Impossible to find template for xslt file");
                CloseAll();
                return -1;
            }
            // The true argument enables XSLT debugging for the compiled transform.
            _xsltOutput = new XslCompiledTransform(true);
            _xsltOutput.Load(_templatePath);

            // Run process
            string testParametersFile;
            // Only the first argument is considered; it must be non-empty and name an existing
            // file, otherwise the run stops with -1.
            if (args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0]) && File.Exists(args[0]))
            {
                FeedBackHelper.WriteMessageWithNewLine(string.Format("Xml file name found : {0}", args[0]));
                testParametersFile = args[0];
            }
            else
            {
                FeedBackHelper.WriteMessageWithNewLine(string.Format("Xml file name not found : test aborded"));
                CloseAll();
                return -1;
            }

            // Getting all test parameters
            var testParameters = ParseParameters(testParametersFile);
            // ParseParameters turns any read or deserialization failure into null, so null here
            // covers both a malformed file and a file of the wrong type.
            if (testParameters != null)
            {
                FeedBackHelper.WriteMessageWithNewLine(string.Format("Xml parsed successfully"));
            }
            else
            {
                FeedBackHelper.WriteMessageWithNewLine(string.Format("Xml parsing failed"));
                CloseAll();
                return -1;
            }

            // AutomaticResponse becomes noMessage, so true stops the user-notification service
            // from asking the user questions.
            Initialize(testParameters.Culture, testParameters.AutomaticResponse);

            // Generating global test result parameter
            var globalResult = new GlobalTestResult{ GlobalCulture = testParameters.Culture, GlobalName = testParametersFile};
            // Only the top level of the application base directory is searched for executables.
            var exeFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe", SearchOption.TopDirectoryOnly);

            // The name is taken after the last backslash, and the loop breaks on the first
            // executable whose name starts with the prefix. If none matches, VersionNumber stays
            // unset.
            foreach (var fileName in exeFiles
                .Select(file => file.Split('\\').LastOrDefault())
                .Where(mainAppFileName => !string.IsNullOrEmpty(mainAppFileName) && mainAppFileName.StartsWith("JaldeMex.SoMachineBasic.MainApplication")))
            {
                // FileVersion is read from the file's version resource and may itself be null.
                globalResult.VersionNumber = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName)).FileVersion;
                break;
            }

            // A file without an output directory gives null, taken as empty.
            var outputPath = testParameters.OutputDirectory ?? string.Empty;
            // When outputPath is empty this is "TestResults" under the working directory, where the
            // dated results go too.
            var outputResultsBaseDir = Path.Combine(outputPath, TestResultsDirectory);

            // An empty outputPath means the working directory, which needs no creation.
            if (!string.IsNullOrEmpty(outputPath) && !Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }

            // We need to create a directory for our tests results history : like this
            // TestResults
            // TestResults__2012-06-01__16-01-02  (for exemple, date of the test launch)
            var outputResultsDir = CreateTestResultDirectory(outputPath, DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));

            FeedBackHelper.WriteMessageWithNewLine("Initialize launch");

            // The as cast turns every action that is not a TestGeneratedBinaries into null, and
            // those actions are skipped below.
            foreach (var testBinariesParameters in testParameters.Actions.Select(actionTypeBase => actionTypeBase as TestGeneratedBinaries))
            {
                if (testBinariesParameters == null) continue;

                try
                {
                    // A new helper is built for each action but receives the same transform,
                    // directories, parameters and globalResult, into which LaunchTest adds its
                    // results.
                    var helper = new AutomaticTestHelper(_xsltOutput, outputPath, outputResultsDir, testParameters, testBinariesParameters);
                    helper.LaunchTest(globalResult);
                }
                catch (Exception ex)
                {
                    // A failing action is only logged; the loop goes on to the next action and
                    // Main still returns 0.
                    FeedBackHelper.WriteMessageWithNewLine(string.Format("{0} Exception caught.", ex));
                    FeedBackHelper.WriteMessageWithNewLine(string.Format("{0}", ex.Message));
                }

            }
            //Compile report
            CompileResult(globalResult, outputResultsDir, outputResultsBaseDir);
            //Close
            CloseAll();

            return 0;
        }

        #region Private methods

        /// <summary>
        /// Initialize main objects for the current test session
        /// </summary>
        /// <param name="culture">Culture code used to initialize SoMachine</param>
        private static void Initialize(string culture, bool noMessage = true)
        {
            // Services initialization
            InitializeServices(noMessage);

            // Create the default project
            var defaultProject = new ProjectDescriptor(LocalizationResources.DefaultProjectName, true);

            // Set the project with a default controller
            PlcHelper.SetCpu("TM221ME16R/G", defaultProject);

            // Release project
            SoMachineBasicContext.Instance.CurrentProject.ReleaseProject();

            // Consistency and loading
            ProjectHelper.LoadWithCheckConsistency(defaultProject, SoMachineBasicContext.Instance);
            // Both cultures come from the same parameter, and they are set after the project is
            // loaded. new CultureInfo throws for an unknown name, and nothing here catches it.
            SoMachineBasicContext.Instance.ApplicationContext.ApplicationCulture = new CultureInfo(culture);
            SoMachineBasicContext.Instance.ApplicationContext.ApplicationUiCulture = new CultureInfo(culture);
        }

        /// <summary>
        /// Initialize services
        /// </summary>
        /// <param name="noMessage">Boolean to know if we have to display messageboxes (false) or not (true)</param>
        private static void InitializeServices(bool noMessage)
        {
            var userNotification = new UserNotification();
            // Inverted because the flag means suppress messages, while CanAskUser means allow
            // them.
            userNotification.CanAskUser = !noMessage;

            var container = new UnityContainer();

            var projectDirtyService = ProjectDirtyService.CreateInstance();
            container.RegisterInstance(projectDirtyService);

            var settingsService = new SettingsService();
            container.RegisterInstance<ISettingsService>(settingsService);

            var serviceLocator = new UnityServiceLocator(container);
            // The locator provider must be set before the GetInstance calls below, which resolve
            // services registered just above through this container.
            ServiceLocator.SetLocatorProvider(() => serviceLocator);

            container.RegisterInstance<IApplicationActivationService>(ApplicationActivationService.CreateInstance());
            container.RegisterInstance<IProductVersionProvider>(new ProductVersionProvider());

            container.RegisterInstance<ICliCatalogService>(CliCatalogService.Instance);
            
            container.RegisterInstance<ICatalogueService>(CatalogueService.CreateNewInstance(settingsService));
            container.RegisterInstance<ICatalogCustomService>(new CatalogCustomService());

            // The catalogue registered on the previous line is fetched back through the locator
            // and passed to ManagementLevelService.
            var catalog = serviceLocator.GetInstance<ICatalogueService>();

            // Management level
            var managementLevel = new ManagementLevelService(catalog);
            container.RegisterInstance<IManagementLevelService>(managementLevel);

            // The serializer provider depends on the management level, and the three persistence
            // services below depend on both, so the order of these registrations matters.
            var typeSerializerProvider = new XmlSerializerProvider(serviceLocator.GetInstance<IManagementLevelService>());
            container.RegisterInstance<ITypeSerializerProvider>(typeSerializerProvider);
            
            container.RegisterInstance<IUserSettingsPersistence>(new UserSettingsPersistence(serviceLocator.GetInstance<ITypeSerializerProvider>(), serviceLocator.GetInstance<IManagementLevelService>()));
            container.RegisterInstance<IProjectPersistence>(new ProjectPersistenceService(serviceLocator.GetInstance<ITypeSerializerProvider>(), serviceLocator.GetInstance<IManagementLevelService>()));
            container.RegisterInstance<IMetadataPersistence>(new MetadataPersistence(serviceLocator.GetInstance<ITypeSerializerProvider>()));

            container.RegisterInstance<IDebugMessageService>(DebugMessageService.Instance);
            container.RegisterInstance<ISoMachineBasicContext>(SoMachineBasicContext.Instance);
            container.RegisterInstance<IUndoManager>(new UndoManager());
            container.RegisterInstance<ITransactionManager>(new TransactionManager());

            container.RegisterInstance<IIoProviderManager>(IoProviderManager.Instance);
            // The code generator is bound to the project current at this moment, and so are the
            // relation, validator, parser and rising/falling services further down.
            container.RegisterInstance<IAsyncCodeGeneratorService>(AsyncCodeGeneratorService.CreateInstance(userNotification, SoMachineBasicContext.Instance.CurrentProject));
            container.RegisterInstance<IHardwareErrorManagementService>(HardwareErrorManagementService.HardwareErrorManagementServiceInstance);

            container.RegisterInstance<IProgramValidationService>(ProgramValidationService.Instance);
            container.RegisterInstance<ILoopsAndConditionsIndexService>(new LoopsAndConditionsIndexService());

            //Fonctions usages
            container.RegisterInstance<IUserFunctionObjectsRelation>(new UserFunctionObjectsRelation(SoMachineBasicContext.Instance.CurrentProject, SoMachineBasicContext.Instance.PlcObjects));

            //Validation
            container.RegisterInstance<IInstructionValidatorManager>(new InstructionValidatorManager(SoMachineBasicContext.Instance.CurrentProject));
            // A Moq mock stands in for the workspace view, so the controller can run without a
            // user interface.
            container.RegisterInstance<IProgramWorkspaceController>(new ProgramWorkspaceController() { AttachedView = new Mock<IProgramWorkspaceView>().Object });
            container.RegisterInstance<IInstructionParserEngine>(new InstructionParserEngine(SoMachineBasicContext.Instance.CurrentProject, SoMachineBasicContext.Instance.ApplicationContext));
            container.RegisterInstance<IRisingFallingHandler>(new RisingFallingHandler(SoMachineBasicContext.Instance.CurrentProject));

            //Usages Manager
            container.RegisterInstance<IProgramUsagesService>(new ProgramUsagesService(SoMachineBasicContext.Instance));


            try
            {
                // The highest available management level is loaded; this needs the
                // catalogue-backed service registered above.
                managementLevel.Load(managementLevel.GetManagementLevelMax());
            }
            catch(ManagementLevelException exception)
            {
                // Only two error groups are reported. Any other ManagementLevelException is caught
                // without output, and initialization continues in every case.
                if(exception.ManagementLevelErrorType == ManagementLevelErrorType.ManagementLevelFileNotFound)
                {
                    Console.WriteLine("Impossible to load the catalog for a management level {0}", exception.ManagementLevel);
                }
                else if (exception.ManagementLevelErrorType == ManagementLevelErrorType.WrongNameFormat ||
                    exception.ManagementLevelErrorType == ManagementLevelErrorType.CatalogDoesNotExist)
                {
                    Console.WriteLine("The functional level {0} does not exist in this SMB version", exception.ManagementLevel);
                }
            }

            container.RegisterInstance<INotifyUser>(userNotification);
            container.RegisterInstance<IValidationService>(ValidationService.Instance);
            // EventAggregator is registered by type, because the Type overload of RegisterInstance
            // is used.
            container.RegisterInstance(typeof(IEventAggregator), new EventAggregator());

            // Built with a mocked common view, like the workspace controller above.
            new ProgramDebugController() {AttachedView = new Mock<ICommonView>().Object};

            // Dirty monitoring starts last, after every service is registered and the current
            // project is in place.
            projectDirtyService.StartMonitoring(SoMachineBasicContext.Instance.CurrentProject);
        }

        /// <summary>
        /// Parses the test parameters from the XML file
        /// </summary>
        /// <param name="path">The XML file path</param>
        /// <returns>The test parameters, <c>null</c> if there was a parsing error</returns>
        private static TestParameters ParseParameters(string path)
        {
            // The serializer is built for TestParameters, so the XML root must map to that type.
            var serializer = new XmlSerializer(typeof(TestParameters));
            try
            {
                // Both readers are disposed before the method returns, including when
                // deserialization throws.
                using (var reader = new StreamReader(path))
                using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    // If the result is not a TestParameters, the as cast yields null, which Main
                    // treats as a parsing failure.
                    return serializer.Deserialize(xmlReader) as TestParameters;
                }
            }
            catch
            {
                // Every exception, from a missing file to an XML format error, becomes null
                // without a message; Main then prints the generic failure.
                return null;
            }
        }

        /// <summary>
        /// Compile the global result
        /// </summary>
        /// <param name="globalResult">Global result to compile</param>
        /// <param name="outputResultsDir">Represent Output directory</param>
        private static void CompileResult(GlobalTestResult globalResult, string outputResultsDir, string outputResultsBaseDir)
        {
            // All returns true on an empty list, so a run with no action results is reported as a
            // success. With results {true, false}, Success is false.
            globalResult.Success = globalResult.ActionResults.All(r => r.Success);
            // This stamps the completion time, not the launch time used for the directory name.
            globalResult.GlobalDate = DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture);

            // Both the dated directory and its TestResults parent are passed to the report writer.
            FileReportHelper.WriteInXsltFile(globalResult, _xsltOutput, outputResultsDir, outputResultsBaseDir);
        }

        /// <summary>
        /// Create a Directory to store history of the test launched
        /// </summary>
        /// <param name="outputPath">Output directory</param>
        /// <param name="globalDate">Global date of the test launch</param>
        /// <returns>path of the new directory</returns>
        private static string CreateTestResultDirectory(string outputPath, string globalDate)
        {
            // The format is "{0}__{1}", so globalDate is appended after TestResults and two
            // underscores, inside outputPath\TestResults.
            var currentDir = Path.Combine(outputPath, TestResultsDirectory, String.Format("{0}__{1}", TestResultsDirectory, globalDate));

            // Directory.CreateDirectory also creates the missing TestResults parent and
            // outputPath, so only the leaf needs checking.
            if (!Directory.Exists(currentDir))
            {
                Directory.CreateDirectory(currentDir);
            }

            return currentDir;
        }

        /// <summary>
        /// Free all memory elements
        /// </summary>
        private static void CloseAll()
        {
            // Everything is wrapped, because CloseAll also runs from the early exits in Main
            // before the locator provider is set.
            try
            {
                // Dispose of the project dirty service
                var projectDirtyService = ServiceLocator.Current.GetInstance<IProjectDirtyService>();
                // A null result skips disposal; the other cleanup steps still run.
                if(projectDirtyService != null)
                {
                    projectDirtyService.Dispose();
                }

                CodeGenHelper.Dispose();

                // This releases the Process object returned by GetCurrentProcess; the process ends
                // when Main returns.
                Process.GetCurrentProcess().Close();
            }
            catch
            {
                // Not catching anything
                // Anyway, the process stop at the end of the thread call
            }
        }

        #endregion

    }
}
