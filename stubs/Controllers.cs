// Stand-in for the host environment's controllers (main, program workspace, IL/Ladder editor,
// code generators, debug messages, connection): plain replacements, not the real thing.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleCommissioning.Connection.ViewModel;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Debug;
using JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.IlLadder;
using JaldeMex.Automation.SoMachineBasic.CodeGeneratorService;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.ManagementLevel;
using JaldeMex.Automation.SoMachineBasic.Entities;
using JaldeMex.Automation.SoMachineBasic.Entities.Helpers;
using JaldeMex.Automation.SoMachineBasic.Entities.PLCObjects.DeviceEntities;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.Grafcet;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.IlLadder;
using JaldeMex.Automation.SoMachineBasic.Entities.Program.Pou.UserFunction;

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleEditor
{
    public static class PlcHelper
    {
        /// <summary>Puts a controller of that reference in the project. The host's options have no effect here.</summary>
        public static void SetCpu(string reference, ProjectDescriptor project, bool keepIo = true, bool keepNetwork = true,
            bool keepProgram = true, bool showMessages = true, bool checkConsistency = true)
        {
            project.HardwareConfiguration.Plc.Cpu = new DeviceObject { Reference = reference };
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Tests.CommonTestHelper
{
    public static class ProjectHelper
    {
        /// <summary>Makes the given project the context's current one (the current instance is kept).</summary>
        public static void LoadWithCheckConsistency(ProjectDescriptor project, ISoMachineBasicContext context)
        {
            context.CurrentProject.CopyFrom(project);
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.Main
{
    public class MainController
    {
        public ProjectDescriptor CurrentProject
        {
            get { return SoMachineBasicContext.Instance.CurrentProject; }
        }

        /// <summary>
        /// Loads a project file into the current project. Each rung with no IL is reported as a
        /// global error. A file that is not a project file throws.
        /// </summary>
        public void Open(FileInfo file)
        {
            ProjectFile.Load(file.FullName, CurrentProject);
            var debugMessages = DebugMessageService.Instance;
            debugMessages.Clear();
            foreach (var pou in CurrentProject.SoftwareConfiguration.GetAllIlLadderPous())
            {
                foreach (var rung in new IlLadderController(pou).Rungs.Where(r => r.RungStatus == MessageLevel.GlobalError))
                {
                    debugMessages.Add(new DebugMessageViewModel
                    {
                        Rung = rung,
                        Source = MessageSource.Validation,
                        MessageBase = new MessageBase
                        {
                            Level = MessageLevel.GlobalError,
                            Message = string.Format("Rung '{0}' of POU '{1}' has no instruction", rung.Entity.Name, pou.Name)
                        }
                    });
                }
            }
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace
{
    public interface IProgramWorkspaceView
    {
    }

    public interface IProgramWorkspaceController
    {
    }

    public class ProgramWorkspaceController : IProgramWorkspaceController
    {
        public IProgramWorkspaceView AttachedView { get; set; }
        public object SelectedPouController { get; set; }

        public ApplicationContext ApplicationContext
        {
            get { return SoMachineBasicContext.Instance.ApplicationContext; }
        }

        /// <summary>The editor's controller of a POU: an IlLadderController for an IL/Ladder POU.</summary>
        public object GetPouController(ProgramOrganizationUnits pou)
        {
            var ilLadderPou = pou as IlLadderPou;
            return ilLadderPou == null ? null : new IlLadderController(ilLadderPou);
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.IlLadder
{
    public class IlLadderController
    {
        public IlLadderController(IlLadderPou pou)
        {
            Rungs = pou.Rungs.Select(r => new RungController(r)).ToList();
        }

        public List<RungController> Rungs { get; private set; }

        /// <summary>Switches every valid rung to the language; the IL itself is kept.</summary>
        public void ConvertSelectedPouExecute(string language, bool askUser, bool keepComments)
        {
            // askUser and keepComments are ignored, and rungs in global error keep their language.
            foreach (var rung in Rungs.Where(r => r.RungStatus != MessageLevel.GlobalError))
            {
                rung.Entity.Language = language;
            }
        }
    }

    public class RungController
    {
        public static readonly string[] Languages = { "IL", "Ladder" };

        public RungController(Rung entity)
        {
            Entity = entity;
        }

        public Rung Entity { get; private set; }

        /// <summary>A rung with no instruction is in global error.</summary>
        public MessageLevel RungStatus
        {
            get { return Entity.Il.Any() ? MessageLevel.NoError : MessageLevel.GlobalError; }
        }
    }

    public class IlLadderCodeGenerator
    {
        private readonly IlLadderPou _pou;

        /// <summary>
        /// The project is ignored. The body is the rungs' IL lines in rung order, so rungs of 2 and
        /// 3 lines give a body of 5 lines.
        /// </summary>
        public IlLadderCodeGenerator(ProjectDescriptor project, IlLadderPou pou)
        {
            _pou = pou;
        }

        /// <summary>Builds the POU's IL from its rungs, in order.</summary>
        public void GenerateBodyCode()
        {
            _pou.BodyCode = _pou.Rungs.SelectMany(r => r.Il).ToList();
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.UserFunction
{
    /// <summary>
    /// Generates code exactly as for an IL/Ladder POU; nothing specific to user functions is added.
    /// </summary>
    public class UserFunctionCodeGenerator : IlLadderCodeGenerator
    {
        public UserFunctionCodeGenerator(ProjectDescriptor project, UserFunctionPou pou)
            : base(project, pou)
        {
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Program.Pou.Grafcet
{
    public class GrafcetCodeGenerator
    {
        private readonly ProjectDescriptor _project;
        private readonly GrafcetPou _pou;

        public GrafcetCodeGenerator(ProjectDescriptor project, GrafcetPou pou)
        {
            _project = project;
            _pou = pou;
        }

        /// <summary>Builds the IL of every transition and step of the chart.</summary>
        public void GenerateAllGrafcetStepsIlCode()
        {
            var pous = _pou.Elements.OfType<GrafcetTransition>().Select(t => t.TransitionPou)
                .Concat(_pou.Elements.OfType<GrafcetNodeStep>().Select(s => s.StepIlLadderPou));
            foreach (var pou in pous)
            {
                new IlLadderCodeGenerator(_project, pou).GenerateBodyCode();
            }
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleProgramWorkspace.Debug
{
    public interface IDebugMessageService
    {
        IEnumerable<DebugMessageViewModel> AllMessagesError { get; }
        void RemoveRungMessages(RungController rung, MessageSource source);
    }

    public class DebugMessageService : IDebugMessageService
    {
        public static readonly DebugMessageService Instance = new DebugMessageService();

        private readonly List<DebugMessageViewModel> _messages = new List<DebugMessageViewModel>();

        public IEnumerable<DebugMessageViewModel> AllMessagesError
        {
            get { return _messages.Where(m => m.MessageBase.Level != MessageLevel.NoError).ToList(); }
        }

        public void RemoveRungMessages(RungController rung, MessageSource source)
        {
            _messages.RemoveAll(m => m.Rung != null && m.Rung.Entity.Id == rung.Entity.Id && m.Source == source);
        }

        internal void Add(DebugMessageViewModel message)
        {
            _messages.Add(message);
        }

        internal void Clear()
        {
            _messages.Clear();
        }
    }

    public class ProgramDebugController
    {
        public CommonView.ICommonView AttachedView { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.CommonView
{
    public interface ICommonView
    {
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleCommissioning.Connection.ViewModel
{
    public class DebugMessageViewModel
    {
        public MessageBase MessageBase { get; set; }
        public RungController Rung { get; set; }
        public MessageSource Source { get; set; }
    }

    public class MessageBase
    {
        public MessageLevel Level { get; set; }
        public string Message { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Business.Controllers.ModuleCommissioning.Connection
{
    public class ConnectionController
    {
        private static ProjectDescriptor Project
        {
            get { return SoMachineBasicContext.Instance.CurrentProject; }
        }

        /// <summary>Loads the saved project file back into the current project; a missing file leaves it as it is.</summary>
        public void RestaureUploadedProject(FileInfo projectFile, ActionResult uploadResult, ManagementLevel managementLevel, bool askUser)
        {
            // uploadResult, managementLevel and askUser are ignored.
            if (projectFile.Exists)
            {
                ProjectFile.Load(projectFile.FullName, Project);
            }
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void ResetLocalLists()
        {
        }

        public void RefreshPouIlCode(ProgramOrganizationUnits pou)
        {
            var ilLadderPou = pou as IlLadderPou;
            if (ilLadderPou != null)
                new IlLadderCodeGenerator(Project, ilLadderPou).GenerateBodyCode();
        }

        public void TryToConvertInLadder(ProgramOrganizationUnits pou)
        {
            var ilLadderPou = pou as IlLadderPou;
            if (ilLadderPou != null)
                new IlLadderController(ilLadderPou).ConvertSelectedPouExecute(RungController.Languages[1], false, true);
        }
    }
}
