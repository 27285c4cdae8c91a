/*
 * Base for routable view models. The route segment is the class name minus its last nine
 * characters (AddViewModel gives Add), and the host screen falls back to the locator.
 */
using ReactiveUI;
using Splat;

namespace Dalnetix.WinClientInstaller.Models
{
    public abstract class BaseViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }
        protected BaseViewModel(IScreen screen = null)
        {
            var typeName = GetType().Name;
            UrlPathSegment = typeName.Substring(0, typeName.Length - ("ViewModel".Length));
            HostScreen = screen ?? Locator.Current.GetService<IScreen>();
        }
    }
}
