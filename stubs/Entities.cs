// Stand-in for the host environment's project entities: a plain model of a project, not the real thing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleEditor;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using JaldeMex.Automation.SoMachineBasic.Entities.PLCObjects.DeviceEntities;
using JaldeMex.Automation.SoMachineBasic.Entities.Program;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.IlLadder;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.UserFunction;

namespace JaldeMex.Automation.SoMachineBasic.Entities
{
    public class ProjectDescriptor
    {
        public ProjectDescriptor(string name, bool isNewProject)
        {
            Name = name;
            HardwareConfiguration = new HardwareConfiguration();
            SoftwareConfiguration = new SoftwareConfiguration();
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public ManagementLevel ManagementLevel { get; set; }
        public bool IncludeMetadata { get; set; }
        public HardwareConfiguration HardwareConfiguration { get; private set; }
        public SoftwareConfiguration SoftwareConfiguration { get; internal set; }

        /// <summary>Empties the project: no file, no POU.</summary>
        public void ReleaseProject()
        {
            FullName = null;
            SoftwareConfiguration = new SoftwareConfiguration();
        }

        /// <summary>Takes the name, controller and program of another project into this one.</summary>
        internal void CopyFrom(ProjectDescriptor other)
        {
            Name = other.Name;
            FullName = other.FullName;
            HardwareConfiguration.Plc.Cpu = other.HardwareConfiguration.Plc.Cpu;
            SoftwareConfiguration = other.SoftwareConfiguration;
        }
    }

    public class HardwareConfiguration
    {
        public HardwareConfiguration()
        {
            Plc = new PlcConfiguration();
        }

        public PlcConfiguration Plc { get; private set; }
    }

    public class PlcConfiguration
    {
        public DeviceObject Cpu { get; set; }
    }

    /// <summary>
    /// The stand-in's project file: plain XML, a Project element (attribute Cpu) holding Pou and
    /// UserFunction elements, each holding Rung elements (attribute Name) whose text is the IL.
    /// </summary>
    internal static class ProjectFile
    {
        public static void Load(string path, ProjectDescriptor project)
        {
            var root = XDocument.Load(path).Root;
            if (root == null || root.Name != "Project")
                throw new InvalidDataException(string.Format("'{0}' is not a project file", path));

            var software = new SoftwareConfiguration();
            foreach (var element in root.Elements())
            {
                IlLadderPou pou;
                if (element.Name == "Pou")
                    software.MastPous.Add(pou = new IlLadderPou());
                else if (element.Name == "UserFunction")
                    software.UserFunctionPous.Add(pou = new UserFunctionPou());
                else
                    throw new InvalidDataException(string.Format("Unknown element '{0}' in '{1}'", element.Name, path));
                pou.Name = (string)element.Attribute("Name");
                pou.Rungs.AddRange(element.Elements("Rung").Select(r => new Rung((string)r.Attribute("Name"),
                    r.Value.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))));
            }

            project.Name = Path.GetFileNameWithoutExtension(path);
            project.FullName = Path.GetFullPath(path);
            PlcHelper.SetCpu((string)root.Attribute("Cpu"), project);
            project.SoftwareConfiguration = software;
        }

        public static void Save(string path, ProjectDescriptor project)
        {
            new XDocument(new XElement("Project",
                new XAttribute("Cpu", project.HardwareConfiguration.Plc.Cpu.Reference),
                project.SoftwareConfiguration.GetAllIlLadderPous().Select(pou => new XElement(
                    pou is UserFunctionPou ? "UserFunction" : "Pou",
                    new XAttribute("Name", pou.Name),
                    pou.Rungs.Select(r => new XElement("Rung", new XAttribute("Name", r.Name), string.Join("\n", r.Il)))))))
                .Save(path);
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.PLCObjects.DeviceEntities
{
    public class DeviceObject
    {
        public DeviceObject()
        {
            DigitalInputs = new List<DigitalInput>();
        }

        public string Reference { get; set; }
        public List<DigitalInput> DigitalInputs { get; private set; }
    }

    public class DigitalInput
    {
        public bool RunStop { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.Program
{
    public class SoftwareConfiguration
    {
        public SoftwareConfiguration()
        {
            MastPous = new List<ProgramOrganizationUnits>();
            PeriodicPous = new List<ProgramOrganizationUnits>();
            EventPous = new List<ProgramOrganizationUnits>();
            FreePous = new List<ProgramOrganizationUnits>();
            UserFunctionPous = new List<ProgramOrganizationUnits>();
            UserFunctionBlockPous = new List<ProgramOrganizationUnits>();
            TempMemoriesRelations = new List<object>();
        }

        public List<ProgramOrganizationUnits> MastPous { get; private set; }
        public List<ProgramOrganizationUnits> PeriodicPous { get; private set; }
        public List<ProgramOrganizationUnits> EventPous { get; private set; }
        public List<ProgramOrganizationUnits> FreePous { get; private set; }
        public List<ProgramOrganizationUnits> UserFunctionPous { get; private set; }
        public List<ProgramOrganizationUnits> UserFunctionBlockPous { get; private set; }
        public List<object> TempMemoriesRelations { get; private set; }

        /// <summary>Every IL/Ladder POU, in program order: master task first, user functions last.</summary>
        public IEnumerable<IlLadderPou> GetAllIlLadderPous()
        {
            return MastPous.Concat(PeriodicPous).Concat(EventPous).Concat(FreePous)
                .Concat(UserFunctionPous).Concat(UserFunctionBlockPous).OfType<IlLadderPou>();
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou
{
    public class ProgramOrganizationUnits
    {
        public string Name { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.IlLadder
{
    public class IlLadderPou : ProgramOrganizationUnits
    {
        public IlLadderPou()
        {
            Rungs = new List<Rung>();
        }

        public List<Rung> Rungs { get; private set; }

        /// <summary>The IL of the whole POU, as the code generator last built it from the rungs.</summary>
        public List<string> BodyCode { get; set; }
    }

    public class Rung
    {
        private static int _nextId;

        public Rung(string name, IEnumerable<string> il)
        {
            Id = ++_nextId;
            Name = name;
            Il = il.ToList();
            Language = "IL";
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public List<string> Il { get; private set; }
        public string Language { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.UserFunction
{
    public class UserFunctionPou : IlLadderPou
    {
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.Grafcet
{
    public class GrafcetPou : ProgramOrganizationUnits
    {
        public GrafcetPou()
        {
            Elements = new List<object>();
        }

        public List<object> Elements { get; private set; }
    }

    public class GrafcetTransition
    {
        public IlLadderPou TransitionPou { get; set; }
    }

    public class GrafcetNodeStep
    {
        public IlLadderPou StepIlLadderPou { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.Metadatas
{
    /// <summary>What the controller keeps beside the application: the project's name, controller and POUs.</summary>
    [XmlRoot(TagName)]
    public class MetaDataEntity
    {
        public const string TagName = "MetaData";

        public string ProjectName { get; set; }
        public string Cpu { get; set; }
        public List<string> Pous { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Entities.Helpers
{
    public enum MessageLevel
    {
        NoError,
        ContextualError,
        GlobalError
    }

    public enum MessageSource
    {
        Validation
    }
}
