using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.ViewModels
{
    /// <summary>
    /// Base class for view models with property change notification.
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        /// <summary>Initializes a new instance of the <see cref="ViewModelBase"/> class.</summary>
        public ViewModelBase()
        {
        }
    }
}
