// Stand-in for the host environment's code generator service and for the controller (a device),
// simulated in this process: plain replacements, not the real thing. Results are computed from the
// project; the controller's firmware version comes from the STANDIN_PLC_FIRMWARE setting.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using CommonServiceLocator;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.IlLadder;
using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.Objects;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.USB;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.UserNotification;
using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
using JaldeMex.Automation.SoMachineBasic.Entities;
using JaldeMex.Automation.SoMachineBasic.Entities.Metadatas;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.IlLadder;
using JaldeMex.Automation.SoMachineBasic.PersistenceLayer;

namespace JaldeMex.Automation.SoMachineBasic.CodeGeneratorService
{
    public enum ErrorLevel
    {
        Info,
        Warning,
        Error,
        Fetal
    }

    public class ActionResult
    {
        public ActionResult()
        {
            ExecutionErrors = new List<Exception>();
            ExecutionMessages = new List<ReportMessage>();
            CompilationErrors = new List<CompilationError>();
        }

        public bool Success { get; set; }
        public object Result { get; set; }
        public List<Exception> ExecutionErrors { get; private set; }
        public List<ReportMessage> ExecutionMessages { get; private set; }
        public List<CompilationError> CompilationErrors { get; private set; }
    }

    public interface IAsyncCodeGeneratorService
    {
        IAsyncResult BeginOpenProject(ProjectDescriptor project, Version catalogVersion, AsyncCallback callback, object state);

        IAsyncResult BeginSetSerialConnection(ProjectDescriptor project, string port, string slaveAddress, string baudRate,
            string parity, string stopBits, string dataBits, string timeout, string retries, string modemInit,
            string phoneNumber, string modemName, bool useModem, bool useRtsCts, ProgressChangedEventHandler progress,
            AsyncCallback callback, object state);

        IAsyncResult BeginSetUsbConnection(ProjectDescriptor project, string symbolicName, string timeout, string slaveAddress,
            ProgressChangedEventHandler progress, AsyncCallback callback, object state);

        IAsyncResult BeginSetEthernetConnection(ProjectDescriptor project, string ipAddress, string slaveAddress, string timeout,
            string retryDelay, ProgressChangedEventHandler progress, AsyncCallback callback, object state);

        IAsyncResult BeginConnect(ProgressChangedEventHandler progress, AsyncCallback callback, object state);
        IAsyncResult BeginSetCodeIl(ProjectDescriptor project, ProgressChangedEventHandler progress, AsyncCallback callback, object state);
        IAsyncResult BeginCompileProject(ProjectDescriptor project, MetaDataEntity metadata, AsyncCallback callback, object state, ProgressChangedEventHandler progress);
        IAsyncResult BeginPcToPlcTransfert(ProjectDescriptor project, AsyncCallback callback, object state);
        IAsyncResult BeginLaunchBinaryParser(string datFile, string plcTarget, string projectName, string outputDirectory, bool verbose, AsyncCallback callback, object state);
        IAsyncResult BeginRunPlc(AsyncCallback callback, object state);
        IAsyncResult BeginStopPlc(AsyncCallback callback, object state);
        IAsyncResult BeginPlcToPcTransfert(ManagementLevel managementLevel, AsyncCallback callback, object state);
        IAsyncResult BeginSaveProject(string path, AsyncCallback callback, object state);
        IAsyncResult BeginDisconnectFromPlc(bool force, AsyncCallback callback, object state);
        IAsyncResult BeginGetFirmwareVersion(AsyncCallback callback, object state);

        /// <summary>The ActionResult of any operation begun above, as often as it is asked.</summary>
        ActionResult EndOpenProject(IAsyncResult asyncResult);
        ActionResult EndGetFirmwareVersion(IAsyncResult asyncResult);
        void Dispose(bool disposing);
    }

    public class AsyncCodeGeneratorService : IAsyncCodeGeneratorService
    {
        private const string FirmwareSetting = "STANDIN_PLC_FIRMWARE";
        private const string DefaultFirmware = "1.10.0.0";

        private const string BinaryMagic = "STANDIN-PLC-APPLICATION";
        private const string OnlineBinaryName = "onlineBinary.dat";
        private const string MetadatasName = "metadatas";

        private static readonly HashSet<string> Instructions = new HashSet<string>
        {
            "LD", "LDN", "LDR", "LDF", "AND", "ANDN", "OR", "ORN", "XOR", "XORN", "ST", "STN", "S", "R", "N",
            "JMP", "JMPC", "JMPCN", "CAL", "RET", "END", "MPS", "MRD", "MPP", "NOP"
        };

        private ProjectDescriptor _project;
        private string _link;
        private bool _connected;
        private List<List<string>> _code;
        private List<string> _application;
        private MetaDataEntity _metadata;

        // The simulated controller: what it holds survives connections.
        private Version _plcFirmware;
        private List<string> _plcApplication;
        private MetaDataEntity _plcMetadata;

        private AsyncCodeGeneratorService(ProjectDescriptor project)
        {
            _project = project;
        }

        /// <summary>
        /// The notifier is ignored. Each call builds a new instance with its own link, IL code and
        /// controller state, so one instance never sees what another has sent.
        /// </summary>
        public static IAsyncCodeGeneratorService CreateInstance(INotifyUser notifier, ProjectDescriptor project)
        {
            return new AsyncCodeGeneratorService(project);
        }

        public IAsyncResult BeginOpenProject(ProjectDescriptor project, Version catalogVersion, AsyncCallback callback, object state)
        {
            _project = project;
            _code = null;
            _application = null;
            if (catalogVersion == null || project.HardwareConfiguration.Plc.Cpu == null)
                return Fail("The project has no controller or no catalog", callback, state);
            return Succeed(null, callback, state);
        }

        public IAsyncResult BeginSetSerialConnection(ProjectDescriptor project, string port, string slaveAddress, string baudRate,
            string parity, string stopBits, string dataBits, string timeout, string retries, string modemInit,
            string phoneNumber, string modemName, bool useModem, bool useRtsCts, ProgressChangedEventHandler progress,
            AsyncCallback callback, object state)
        {
            int number;
            // Only the port and baud rate are checked, and only that each is an integer. Slave
            // address, framing, timeout, retries, modem settings and the progress handler are
            // ignored, and the link is "COM" plus the port: port "3" gives COM3.
            if (!int.TryParse(port, out number) || !int.TryParse(baudRate, out number))
                return Fail(string.Format("Serial port '{0}' or baud rate '{1}' is not valid", port, baudRate), callback, state);
            return SetLink("COM" + port, callback, state);
        }

        public IAsyncResult BeginSetUsbConnection(ProjectDescriptor project, string symbolicName, string timeout, string slaveAddress,
            ProgressChangedEventHandler progress, AsyncCallback callback, object state)
        {
            var identifications = new[] { UsbDeviceIdentification.M221Controller, UsbDeviceIdentification.Me100Controller, UsbDeviceIdentification.Me200Controller };
            // The device must appear in the enumerator's fixed list, so only the key of the one
            // listed controller is accepted. Timeout, slave address and progress are ignored.
            if (UsbDeviceEnumerator.ListAvailable(identifications).All(d => d.Key != symbolicName))
                return Fail(string.Format("No USB device '{0}'", symbolicName), callback, state);
            return SetLink(symbolicName, callback, state);
        }

        public IAsyncResult BeginSetEthernetConnection(ProjectDescriptor project, string ipAddress, string slaveAddress, string timeout,
            string retryDelay, ProgressChangedEventHandler progress, AsyncCallback callback, object state)
        {
            IPAddress address;
            // Only the address syntax is checked and nothing is contacted. Slave address, timeout
            // and retry delay are ignored.
            if (!IPAddress.TryParse(ipAddress, out address))
                return Fail(string.Format("'{0}' is not an IP address", ipAddress), callback, state);
            return SetLink(ipAddress, callback, state);
        }

        public IAsyncResult BeginConnect(ProgressChangedEventHandler progress, AsyncCallback callback, object state)
        {
            if (_link == null)
                return Fail("No connection is set", callback, state);
            // Connecting does not reach a device: it marks the link as connected and takes the
            // firmware from the environment setting or the default. A value that Version.Parse
            // cannot read throws here rather than producing a failed result.
            _plcFirmware = Version.Parse(Environment.GetEnvironmentVariable(FirmwareSetting) ?? DefaultFirmware);
            _connected = true;
            return Succeed(null, callback, state);
        }

        public IAsyncResult BeginSetCodeIl(ProjectDescriptor project, ProgressChangedEventHandler progress, AsyncCallback callback, object state)
        {
            _code = project.SoftwareConfiguration.GetAllIlLadderPous().Select(p => p.BodyCode ?? new List<string>()).ToList();
            return Succeed(null, callback, state);
        }

        /// <summary>Checks every IL line of the code sent; each unknown instruction is a compilation error.</summary>
        public IAsyncResult BeginCompileProject(ProjectDescriptor project, MetaDataEntity metadata, AsyncCallback callback, object state, ProgressChangedEventHandler progress)
        {
            _application = null;
            if (_code == null)
                return Fail("No IL code was sent", callback, state);

            var result = new ActionResult();
            for (int pou = 0; pou < _code.Count; pou++)
            {
                for (int line = 0; line < _code[pou].Count; line++)
                {
                    var text = _code[pou][line];
                    var instruction = text.Split(' ', '\t')[0].ToUpperInvariant();
                    if (!Instructions.Contains(instruction) && !(text.StartsWith("[") && text.EndsWith("]")))
                    {
                        result.CompilationErrors.Add(new CompilationError
                        {
                            PouIndex = pou,
                            Line = line + 1,
                            Level = ErrorLevel.Error,
                            Message = string.Format("Unknown instruction '{0}'", instruction)
                        });
                    }
                }
            }

            result.Success = !result.CompilationErrors.Any();
            if (result.Success)
            {
                _application = _code.SelectMany(c => c).ToList();
                _metadata = metadata;
            }
            return Complete(result, callback, state);
        }

        public IAsyncResult BeginPcToPlcTransfert(ProjectDescriptor project, AsyncCallback callback, object state)
        {
            if (!_connected)
                return Fail("Not connected", callback, state);
            if (_application == null)
                return Fail("No compiled application", callback, state);
            _plcApplication = _application;
            // Metadata goes to the controller only when the project includes it. Otherwise
            // WriteOnlineBinary deletes the metadatas file and does not write a new one.
            _plcMetadata = project.IncludeMetadata ? _metadata : null;
            return WriteOnlineBinary(project.ManagementLevel, callback, state);
        }

        public IAsyncResult BeginRunPlc(AsyncCallback callback, object state)
        {
            // Running and stopping change no state here. They only check the connection and, for
            // run, that an application was transferred.
            if (!_connected || _plcApplication == null)
                return Fail("No application in the controller", callback, state);
            return Succeed(null, callback, state);
        }

        public IAsyncResult BeginStopPlc(AsyncCallback callback, object state)
        {
            if (!_connected)
                return Fail("Not connected", callback, state);
            return Succeed(null, callback, state);
        }

        public IAsyncResult BeginPlcToPcTransfert(ManagementLevel managementLevel, AsyncCallback callback, object state)
        {
            if (!_connected || _plcApplication == null)
                return Fail("No application in the controller", callback, state);
            return WriteOnlineBinary(managementLevel, callback, state);
        }

        public IAsyncResult BeginSaveProject(string path, AsyncCallback callback, object state)
        {
            // Saves the project held by this instance, which is the one from the constructor or
            // from the last BeginOpenProject.
            ProjectFile.Save(path, _project);
            return Succeed(null, callback, state);
        }

        public IAsyncResult BeginDisconnectFromPlc(bool force, AsyncCallback callback, object state)
        {
            // force is ignored. The controller's application and metadata stay, so after a new
            // BeginConnect a PLC-to-PC transfer still finds them.
            _connected = false;
            return Succeed(null, callback, state);
        }

        public IAsyncResult BeginGetFirmwareVersion(AsyncCallback callback, object state)
        {
            if (_plcFirmware == null)
                return Fail("No controller was connected", callback, state);
            return Succeed(new CpuFirmwareVersion(_plcFirmware), callback, state);
        }

        /// <summary>
        /// Reads a binary written by the controller and writes Binary.txt (hex dump),
        /// projectName_Application.txt (firmware, checksum, code) and, when a metadatas file lies
        /// beside the binary, projectName_Metadata.txt (hex pairs) into the output folder.
        /// </summary>
        public IAsyncResult BeginLaunchBinaryParser(string datFile, string plcTarget, string projectName, string outputDirectory, bool verbose, AsyncCallback callback, object state)
        {
            var result = new ActionResult();
            try
            {
                var bytes = File.ReadAllBytes(datFile);
                var lines = new List<string>();
                int major, minor;
                using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
                {
                    if (reader.ReadString() != BinaryMagic)
                        throw new InvalidDataException(string.Format("'{0}' is not an application binary", datFile));
                    major = reader.ReadInt32();
                    minor = reader.ReadInt32();
                    for (int count = reader.ReadInt32(); count > 0; count--)
                        lines.Add(reader.ReadString());
                }

                uint checksum = 0;
                foreach (var b in Encoding.UTF8.GetBytes(major + "." + minor + "\n" + string.Join("\n", lines)))
                    checksum = checksum * 31 + b;

                Directory.CreateDirectory(outputDirectory);
                File.WriteAllText(Path.Combine(outputDirectory, "Binary.txt"), HexLines(bytes));
                File.WriteAllLines(Path.Combine(outputDirectory, projectName + "_Application.txt"),
                    new[] { "m_MajorFwVersion=" + major, "m_MinorFwVersion=" + minor, "m_Checksum=" + checksum }.Concat(lines));

                var metadatas = Path.Combine(Path.GetDirectoryName(datFile), MetadatasName);
                if (File.Exists(metadatas))
                    File.WriteAllText(Path.Combine(outputDirectory, projectName + "_Metadata.txt"), HexLines(File.ReadAllBytes(metadatas)));
                result.Success = true;
            }
            catch (Exception e)
            {
                result.ExecutionErrors.Add(e);
            }
            return Complete(result, callback, state);
        }

        public ActionResult EndOpenProject(IAsyncResult asyncResult)
        {
            return ((Operation)asyncResult).Result;
        }

        public ActionResult EndGetFirmwareVersion(IAsyncResult asyncResult)
        {
            return ((Operation)asyncResult).Result;
        }

        /// <summary>
        /// Releases nothing, whatever disposing is.
        /// </summary>
        public void Dispose(bool disposing)
        {
        }

        private IAsyncResult SetLink(string link, AsyncCallback callback, object state)
        {
            _link = link;
            return Succeed(null, callback, state);
        }

        /// <summary>
        /// Writes the controller's application to onlineBinary.dat in the application data folder,
        /// and its metadata (header + XML, compressed as the management level reads it) to metadatas.
        /// </summary>
        private IAsyncResult WriteOnlineBinary(ManagementLevel managementLevel, AsyncCallback callback, object state)
        {
            var folder = ApplicationPathHelper.GetApplicationDataPath();
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, OnlineBinaryName)), Encoding.UTF8))
            {
                writer.Write(BinaryMagic);
                writer.Write(_plcFirmware.Major);
                writer.Write(_plcFirmware.Minor);
                writer.Write(_plcApplication.Count);
                _plcApplication.ForEach(writer.Write);
            }

            var metadatas = Path.Combine(folder, MetadatasName);
            File.Delete(metadatas);
            if (_plcMetadata != null)
            {
                var xml = new MemoryStream();
                using (var xmlWriter = XmlWriter.Create(xml, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    new XmlSerializer(typeof(MetaDataEntity)).Serialize(xmlWriter, _plcMetadata);

                var levels = ServiceLocator.Current.GetInstance<IManagementLevelService>();
                var compressed = new MemoryStream();
                using (Stream zip = levels.GetCatalogVersionFromMntLevel(managementLevel) < levels.GetProjectVersion(ManagementLevel.ManagementLevel12)
                    ? (Stream)new GZipStream(compressed, CompressionMode.Compress)
                    : new DeflaterOutputStream(compressed))
                    zip.Write(xml.ToArray(), 0, (int)xml.Length);

                File.WriteAllBytes(metadatas, MetadataPersistence.MetadataHeader.Concat(compressed.ToArray()).ToArray());
            }
            return Succeed(null, callback, state);
        }

        private static string HexLines(byte[] bytes)
        {
            var text = new StringBuilder();
            for (int i = 0; i < bytes.Length; i += 16)
                text.Append(BitConverter.ToString(bytes, i, Math.Min(16, bytes.Length - i)).Replace('-', ' ')).Append("\r\n");
            return text.ToString();
        }

        private static IAsyncResult Fail(string message, AsyncCallback callback, object state)
        {
            var result = new ActionResult();
            result.ExecutionMessages.Add(new ReportMessage { Level = DeviceMessageLevel.MessageError, Message = message });
            return Complete(result, callback, state);
        }

        private static IAsyncResult Succeed(object value, AsyncCallback callback, object state)
        {
            return Complete(new ActionResult { Success = true, Result = value }, callback, state);
        }

        private static IAsyncResult Complete(ActionResult result, AsyncCallback callback, object state)
        {
            var operation = new Operation(result, state);
            // No work runs in the background: the callback, when given, runs on the calling thread
            // before Begin returns.
            if (callback != null)
                callback(operation);
            return operation;
        }

        /// <summary>An operation done by the time Begin returns: its wait handle is set.</summary>
        private class Operation : IAsyncResult
        {
            public Operation(ActionResult result, object state)
            {
                Result = result;
                AsyncState = state;
                AsyncWaitHandle = new ManualResetEvent(true);
            }

            public ActionResult Result { get; private set; }
            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get; private set; }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.Objects
{
    public enum DeviceMessageLevel
    {
        MessageInfo,
        MessageWarning,
        MessageError
    }

    public class ReportMessage
    {
        public DeviceMessageLevel Level { get; set; }
        public string Message { get; set; }
    }

    public class CompilationError
    {
        public int PouIndex { get; set; }
        public int Line { get; set; }
        public string Message { get; set; }
        public ErrorLevel Level { get; set; }
    }

    public class CpuFirmwareVersion
    {
        private readonly Version _version;

        public CpuFirmwareVersion(Version version)
        {
            _version = version;
        }

        public override string ToString()
        {
            return _version.ToString();
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.CodeGeneratorService.WorkerActions
{
    public static class CodeGeneratorHelper
    {
        /// <summary>The project's IL/Ladder POUs, one section each.</summary>
        public static List<IlLadderPou> GetAllSections(ProjectDescriptor project)
        {
            return project.SoftwareConfiguration.GetAllIlLadderPous().ToList();
        }

        /// <summary>Builds each section's IL from its rungs.</summary>
        public static void BuildSections(List<IlLadderPou> sections)
        {
            foreach (var pou in sections)
                new IlLadderCodeGenerator(SoMachineBasicContext.Instance.CurrentProject, pou).GenerateBodyCode();
        }
    }
}
