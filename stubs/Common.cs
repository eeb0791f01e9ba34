// Stand-in for the host environment's common layer (context, management levels, paths, USB,
// compression, XML): plain replacements written for the runner, not the real thing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using JaldeMex.Automation.SoMachineBasic.Entities;

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel
{
    /// <summary>Functional levels: "MLx_y" stands for level x.y.</summary>
    public enum ManagementLevel
    {
        NONE,
        ML1_0, ML2_0,
        ML3_0, ML3_1, ML3_2, ML3_3,
        ML4_0, ML4_1,
        ML5_0, ML5_1,
        ML6_0, ML6_1, ML6_2,
        ML10_0, ML10_1, ML10_2,
        ML11_0,
        ML12_0,
        ManagementLevel12
    }

    public interface IManagementLevelService
    {
        ManagementLevel GetManagementLevelMax();
        Version GetCatalogVersionFromMntLevel(ManagementLevel managementLevel);
        Version GetProjectVersion(ManagementLevel managementLevel);
    }

    public static class Supports
    {
        public static bool IsNotDefined(ManagementLevel managementLevel)
        {
            return managementLevel == ManagementLevel.NONE || !Enum.IsDefined(typeof(ManagementLevel), managementLevel);
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonHelper.Exceptions
{
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;

    public enum ManagementLevelErrorType
    {
        ManagementLevelFileNotFound,
        WrongNameFormat,
        CatalogDoesNotExist
    }

    public class ManagementLevelException : Exception
    {
        public ManagementLevelException(ManagementLevel managementLevel, ManagementLevelErrorType errorType)
            : base(string.Format("Management level {0}: {1}", managementLevel, errorType))
        {
            ManagementLevel = managementLevel;
            ManagementLevelErrorType = errorType;
        }

        public ManagementLevel ManagementLevel { get; private set; }
        public ManagementLevelErrorType ManagementLevelErrorType { get; private set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore
{
    public interface ISoMachineBasicContext
    {
        ProjectDescriptor CurrentProject { get; }
        List<object> PlcObjects { get; }
        ApplicationContext ApplicationContext { get; }
    }

    /// <summary>The one context of the run: the one current project that every part works on.</summary>
    public class SoMachineBasicContext : ISoMachineBasicContext
    {
        public static readonly SoMachineBasicContext Instance = new SoMachineBasicContext();

        private SoMachineBasicContext()
        {
            CurrentProject = new ProjectDescriptor(CommonResources.LocalizationResources.DefaultProjectName, true);
            PlcObjects = new List<object>();
            ApplicationContext = new ApplicationContext();
        }

        public ProjectDescriptor CurrentProject { get; private set; }
        public List<object> PlcObjects { get; private set; }
        public ApplicationContext ApplicationContext { get; private set; }
    }

    public class ApplicationContext
    {
        public CultureInfo ApplicationCulture { get; set; }
        public CultureInfo ApplicationUiCulture { get; set; }
        public bool AllowProjectReload { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.UserNotification
{
    public interface INotifyUser
    {
    }

    public class UserNotification : INotifyUser
    {
        public bool CanAskUser { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonResources
{
    public static class LocalizationResources
    {
        public static string DefaultProjectName
        {
            // A fixed English name, whatever the culture.
            get { return "Project"; }
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonHelper
{
    public static class ApplicationPathHelper
    {
        /// <summary>The stand-in's data folder, under the user's local application data (XDG_DATA_HOME under Mono).</summary>
        public static string GetApplicationDataPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeMex", "HostStandIn");
            return Directory.CreateDirectory(path).FullName;
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Xml
{
    /// <summary>An XML reader that resolves no DTD and no outside resource.</summary>
    public class XmlTextReaderSecure : XmlTextReader
    {
        public XmlTextReaderSecure(Stream input)
            : base(input)
        {
            DtdProcessing = DtdProcessing.Prohibit;
            XmlResolver = null;
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonUtility.Compression
{
    public static class Compressor
    {
        /// <summary>Gzip data, through the framework's compression.</summary>
        public static byte[] DecompressBytes(byte[] data)
        {
            return ReadAll(new GZipStream(new MemoryStream(data), CompressionMode.Decompress));
        }

        /// <summary>Zlib data, through SharpZipLib.</summary>
        public static byte[] DecompressSharpZipLib(byte[] data)
        {
            return ReadAll(new InflaterInputStream(new MemoryStream(data)));
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (var output = new MemoryStream())
            {
                stream.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.USB
{
    public static class UsbDeviceIdentification
    {
        // (vendor id, product id) pairs of the stand-in's own numbering.
        public static readonly Tuple<int, int> M221Controller = Tuple.Create(0x1001, 0x0001);
        public static readonly Tuple<int, int> Me100Controller = Tuple.Create(0x1001, 0x0002);
        public static readonly Tuple<int, int> Me200Controller = Tuple.Create(0x1001, 0x0003);
    }

    public class UsbDevice
    {
        public string Key { get; set; }
    }

    /// <summary>Lists the one simulated controller, plugged in under the M221Controller identification.</summary>
    public static class UsbDeviceEnumerator
    {
        public static List<UsbDevice> ListAvailable(IEnumerable<Tuple<int, int>> identifications)
        {
            var plugged = new[] { UsbDeviceIdentification.M221Controller };
            // Only the M221Controller identification is ever listed, with a key built from its two
            // ids. The identifications passed in only filter that one device, so a list without
            // M221Controller gives an empty result.
            return plugged.Where(identifications.Contains)
                .Select(id => new UsbDevice { Key = string.Format(@"\\?\usb#vid_{0:x4}&pid_{1:x4}#standin", id.Item1, id.Item2) })
                .ToList();
        }
    }
}
