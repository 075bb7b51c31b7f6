using System.ComponentModel;

namespace LadderTrader.ViewModels
{
    /// <summary>
    /// The View-model base class that is inherited by all the other view-model classes.
    /// By implementing INotifyPropertyChanged we allow UI elements(Views)
    /// to be notified when a property changes
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        //---------------------------------------------------------------------
        // INotifyPropertyChanged Members
        //---------------------------------------------------------------------
        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object PropertyChanged event
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising when no view has subscribed. A null
            // propertyName, which is the default only when the caller attribute cannot supply one,
            // tells WPF bindings that every property changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
