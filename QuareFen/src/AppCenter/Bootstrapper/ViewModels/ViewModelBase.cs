/*
 * Base for view models that raises PropertyChanged with a given property name; while no handler is
 * attached, the call does nothing.
 */
using System.ComponentModel;

namespace QuareFen.AppCenter.Bootstrapper.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
            => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
