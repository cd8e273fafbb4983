/*
 * Exposes installation progress to the main window. The constructor subscribes to the
 * InstallationsManager progress event, and each reported percentage is forwarded to a bindable
 * property that raises change notifications through ViewModelBase.
 */
using QuareFen.AppCenter.Bootstrapper.Installations;
using System.Windows;

namespace QuareFen.AppCenter.Bootstrapper.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly InstallationsManager installationsManager;
        private uint installationProgressPercentage;
        /// <summary>
        /// Defaults to 100, matching the percentage scale used by InstallationProgressPercentage.
        /// </summary>
        private uint installationProgressMaximum = 100;

        public MainWindowViewModel(InstallationsManager installationsManager)
        {
            this.installationsManager = installationsManager;
            this.installationsManager.InstallationSourceProgressChanged += this.InstallationsManager_InstallationSourceProgressChanged;
        }

        public uint InstallationProgressPercentage
        {
            get => this.installationProgressPercentage;
            private set
            {
                // A notification fires only on an actual change, so repeating the same percentage
                // raises nothing.
                if (this.installationProgressPercentage != value)
                {
                    this.installationProgressPercentage = value;
                    this.OnPropertyChanged(nameof(this.InstallationProgressPercentage));
                }
            }
        }

        public uint InstallationProgressMaximum
        {
            get => this.installationProgressMaximum;
            private set
            {
                if (this.installationProgressMaximum != value)
                {
                    this.installationProgressMaximum = value;
                    this.OnPropertyChanged(nameof(this.InstallationProgressMaximum));
                }
            }
        }

        public void Update(uint percentage)
        {
            this.InstallationProgressPercentage = percentage;
        }

        private void InstallationsManager_InstallationSourceProgressChanged(object? sender, InstallationSourceProgressChanged e)
        {
            // The update is queued on the application's dispatcher without waiting. The property
            // and its notification are therefore set on the UI thread, whichever thread raised the
            // event.
            Application.Current.Dispatcher.InvokeAsync(() => Update(e.Percentage));
        }
    }
}
