using System.Diagnostics;
using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller.AppCore
{
    /// <summary>
    /// One step of a procedure: StepExecuter calls Init, Perform and Report in that order.
    /// </summary>
    internal interface IInstallationStep
    {
        void Init();
        void Perform();
        void Report();
    }

    /// <summary>
    /// Traces the step's message on Init and advances the progress on Report.
    /// </summary>
    internal abstract class InstallationStep : IInstallationStep
    {
        public string InitMessage { get; set; }

        public virtual void Init() => Trace.WriteLine(this.InitMessage ?? this.GetType().Name + "...");

        public abstract void Perform();

        public virtual void Report() => CommunicationUtils.AdvanceProgress(this.GetType().Name);
    }
}
