// Stand-in for the host environment's services and persistence layer: plain replacements, not the
// real thing. The services that the runner only registers have no behaviour here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using JaldeMex.Automation.SoMachineBasic.Catalog.BusinessCatalog;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper.Exceptions;
using JaldeMex.Automation.SoMachineBasic.Entities;
using JaldeMex.Automation.SoMachineBasic.Entities.Metadatas;
using JaldeMex.Automation.SoMachineBasic.Entities.PLCObjects.DeviceEntities;

namespace JaldeMex.Automation.SoMachineBasic.Business.Services.FunctionnalLevel
{
    public class ManagementLevelService : IManagementLevelService
    {
        public ManagementLevelService(ICatalogueService catalogueService)
        {
        }

        public ManagementLevel GetManagementLevelMax()
        {
            return ManagementLevel.ML12_0;
        }

        /// <summary>Level "MLx_y" reads catalog version x.y.</summary>
        public Version GetCatalogVersionFromMntLevel(ManagementLevel managementLevel)
        {
            if (managementLevel == ManagementLevel.ManagementLevel12)
                return new Version(12, 0);
            if (Supports.IsNotDefined(managementLevel))
                throw new ManagementLevelException(managementLevel, ManagementLevelErrorType.WrongNameFormat);
            var parts = managementLevel.ToString().Substring(2).Split('_');
            return new Version(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        /// <summary>A project of a level has the version of that level's catalog.</summary>
        public Version GetProjectVersion(ManagementLevel managementLevel)
        {
            return GetCatalogVersionFromMntLevel(managementLevel);
        }

        public void Load(ManagementLevel managementLevel)
        {
            if (Supports.IsNotDefined(managementLevel))
                throw new ManagementLevelException(managementLevel, ManagementLevelErrorType.CatalogDoesNotExist);
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Services.Program
{
    public interface IProgramValidationService
    {
        void ComputeUdfCompilatorAddress(ProjectDescriptor project, bool force);
        void ValidateAllMappingGrids();
    }

    /// <summary>The host's program validation; the stand-in's projects have no addresses or grids to check.</summary>
    public class ProgramValidationService : IProgramValidationService
    {
        public static readonly ProgramValidationService Instance = new ProgramValidationService();

        public void ComputeUdfCompilatorAddress(ProjectDescriptor project, bool force)
        {
        }

        public void ValidateAllMappingGrids()
        {
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.OperationParser.Engine
{
    public interface IInstructionParserEngine
    {
        void RebuildLoopOrCondLabelRelations();
        void RebuildAllParsedInstruction();
        void RebuildTempMemoriesRelations();
    }

    /// <summary>The host's instruction parser; the stand-in keeps IL as text, so there is nothing to rebuild.</summary>
    public class InstructionParserEngine : IInstructionParserEngine
    {
        public InstructionParserEngine(ProjectDescriptor project, ApplicationContext applicationContext)
        {
        }

        public void RebuildLoopOrCondLabelRelations()
        {
        }

        public void RebuildAllParsedInstruction()
        {
        }

        public void RebuildTempMemoriesRelations()
        {
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Services.Metadatas
{
    public static class MetadatasHelper
    {
        public static MetaDataEntity BuildMetadata(ProjectDescriptor project)
        {
            return new MetaDataEntity
            {
                ProjectName = project.Name,
                Cpu = ((DeviceObject)project.HardwareConfiguration.Plc.Cpu).Reference,
                Pous = project.SoftwareConfiguration.GetAllIlLadderPous().Select(p => p.Name).ToList()
            };
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.PersistenceLayer
{
    public interface ITypeSerializerAdapter
    {
        object ReadXml(XmlReader reader);
    }

    public interface ITypeSerializerProvider
    {
        ITypeSerializerAdapter GetSerializerAdapter(Type type, Version version, bool isRoot);
    }

    public class XmlSerializerProvider : ITypeSerializerProvider
    {
        public XmlSerializerProvider(IManagementLevelService managementLevelService)
        {
        }

        public ITypeSerializerAdapter GetSerializerAdapter(Type type, Version version, bool isRoot)
        {
            return new XmlSerializerAdapter(new XmlSerializer(type));
        }

        private class XmlSerializerAdapter : ITypeSerializerAdapter
        {
            private readonly XmlSerializer _serializer;

            public XmlSerializerAdapter(XmlSerializer serializer)
            {
                _serializer = serializer;
            }

            /// <summary>Deserializes the element the reader stands on; bad XML throws.</summary>
            public object ReadXml(XmlReader reader)
            {
                return _serializer.Deserialize(reader);
            }
        }
    }

    public interface IMetadataPersistence
    {
    }

    public class MetadataPersistence : IMetadataPersistence
    {
        /// <summary>What the controller puts before the compressed metadata.</summary>
        internal static readonly byte[] MetadataHeader = System.Text.Encoding.ASCII.GetBytes("SIMETA01");

        public MetadataPersistence(ITypeSerializerProvider provider)
        {
        }

        public static byte[] RemoveMetadataHeader(byte[] data)
        {
            return data.Skip(MetadataHeader.Length).ToArray();
        }
    }

    public interface IUserSettingsPersistence
    {
    }

    public class UserSettingsPersistence : IUserSettingsPersistence
    {
        public UserSettingsPersistence(ITypeSerializerProvider provider, IManagementLevelService managementLevelService)
        {
        }
    }

    public interface IProjectPersistence
    {
    }

    public class ProjectPersistenceService : IProjectPersistence
    {
        public ProjectPersistenceService(ITypeSerializerProvider provider, IManagementLevelService managementLevelService)
        {
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Services
{
    public interface IProjectDirtyService : IDisposable
    {
        void StartMonitoring(ProjectDescriptor project);
    }

    public class ProjectDirtyService : IProjectDirtyService
    {
        public static IProjectDirtyService CreateInstance()
        {
            return new ProjectDirtyService();
        }

        public void StartMonitoring(ProjectDescriptor project)
        {
        }

        public void Dispose()
        {
        }
    }

    public interface ISettingsService { }
    public class SettingsService : ISettingsService { }

    /// <summary>Registered only. It has no member that could answer "activated".</summary>
    public interface IApplicationActivationService { }

    public class ApplicationActivationService : IApplicationActivationService
    {
        public static IApplicationActivationService CreateInstance()
        {
            return new ApplicationActivationService();
        }
    }

    public interface IHardwareErrorManagementService { }

    public class HardwareErrorManagementService : IHardwareErrorManagementService
    {
        public static readonly HardwareErrorManagementService HardwareErrorManagementServiceInstance = new HardwareErrorManagementService();
    }

    public interface ILoopsAndConditionsIndexService { }
    public class LoopsAndConditionsIndexService : ILoopsAndConditionsIndexService { }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Services.IoProvider
{
    public interface IIoProviderManager { }

    public class IoProviderManager : IIoProviderManager
    {
        public static readonly IoProviderManager Instance = new IoProviderManager();
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Services.Usages
{
    public interface IProgramUsagesService { }

    public class ProgramUsagesService : IProgramUsagesService
    {
        public ProgramUsagesService(ISoMachineBasicContext context)
        {
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.ProgramValidation
{
    public interface IInstructionValidatorManager { }

    public class InstructionValidatorManager : IInstructionValidatorManager
    {
        public InstructionValidatorManager(ProjectDescriptor project)
        {
        }
    }

    public interface IValidationService { }

    public class ValidationService : IValidationService
    {
        public static readonly ValidationService Instance = new ValidationService();
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.ProgramValidation.UserFunctionObjectsRelations
{
    public interface IUserFunctionObjectsRelation { }

    public class UserFunctionObjectsRelation : IUserFunctionObjectsRelation
    {
        public UserFunctionObjectsRelation(ProjectDescriptor project, List<object> plcObjects)
        {
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Helpers
{
    public interface IRisingFallingHandler { }

    public class RisingFallingHandler : IRisingFallingHandler
    {
        public RisingFallingHandler(ProjectDescriptor project)
        {
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.UndoRedo
{
    public interface ITransactionManager { }
    public class TransactionManager : ITransactionManager { }
}

namespace JaldeMex.CustomerSoftware.IdqsFoundations.Undo
{
    public interface IUndoManager { }
    public class UndoManager : IUndoManager { }
}

namespace JaldeMex.Automation.SoMachineBasic.Services.ProductVersionProviderService
{
    public interface IProductVersionProvider { }
    public class ProductVersionProvider : IProductVersionProvider { }
}

namespace JaldeMex.Automation.SoMachineBasic.Catalog.BusinessCatalog
{
    public interface ICatalogueService { }

    public class CatalogueService : ICatalogueService
    {
        public static ICatalogueService CreateNewInstance(Business.Services.ISettingsService settingsService)
        {
            return new CatalogueService();
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Catalog.BusinessCatalog.CLICom
{
    public interface ICliCatalogService { }

    public class CliCatalogService : ICliCatalogService
    {
        public static readonly CliCatalogService Instance = new CliCatalogService();
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Catalog.ServicesCatalog
{
    public interface ICatalogCustomService { }
    public class CatalogCustomService : ICatalogCustomService { }
}
