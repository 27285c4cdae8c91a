// Stand-in for the WPF parts of ReactiveUI (ReactiveUI.WPF, ReactiveUI.Events.WPF), which no registry here serves.
// Like the real package, as it loads it sets the WPF dispatcher as RxApp.MainThreadScheduler and
// registers the change notification of DependencyProperties (see PlatformRegistration).
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ReactiveUI;
using Splat;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI
{
    /// <summary>
    /// Raises Activated on Loaded and Deactivated on Unloaded, which is what WhenActivated needs
    /// (the core's CanActivateViewFetcher watches ICanActivate).
    /// </summary>
    internal static class ViewActivation
    {
        public static IObservable<Unit> Loaded(FrameworkElement e) =>
            Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => e.Loaded += h, h => e.Loaded -= h)
                .Select(_ => Unit.Default);

        public static IObservable<Unit> Unloaded(FrameworkElement e) =>
            Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => e.Unloaded += h, h => e.Unloaded -= h)
                .Select(_ => Unit.Default);

        /// <summary>
        /// The real ReactiveUI views register ViewModel without a change callback and raise no
        /// PropertyChanged; here each change raises PropertyChanged for ViewModel through
        /// IRaiseViewModelChanged.
        /// </summary>
        public static DependencyProperty Register<TView, TViewModel>() =>
            DependencyProperty.Register("ViewModel", typeof(TViewModel), typeof(TView),
                new PropertyMetadata(null, (d, _) => ((IRaiseViewModelChanged)d).OnViewModelChanged()));
    }

    /// <summary>
    /// Done as the assembly loads, since the core's platform registration looks for the real package
    /// by name. Left out in a unit test runner, where the core keeps its own scheduler.
    /// </summary>
    internal static class PlatformRegistration
    {
        [ModuleInitializer]
        internal static void Register()
        {
            if (!ModeDetector.InUnitTestRunner())
            {
                RegisterWpf();
            }
        }

        // Kept apart so that no WPF type is loaded in a unit test runner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWpf()
        {
            Locator.CurrentMutable.Register(() => new DependencyObjectObservableForProperty(),
                typeof(ICreatesObservableForProperty));
            RxApp.MainThreadScheduler = new WaitForDispatcherScheduler(() => DispatcherScheduler.Current);
        }
    }

    /// <summary>
    /// Tells of changes of a DependencyProperty (TextBox.Text, CheckBox.IsChecked, ListBox.SelectedItem),
    /// which the core's POCO observer reads once and never again.
    /// </summary>
    public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        // Below INPC's 5, so that the ViewModel property of the views below stays on INPC.
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false) =>
            !beforeChanged && Find(type, propertyName) != null ? 4 : 0;

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender,
            Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var property = Find(sender.GetType(), propertyName);
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, sender.GetType());
            return Observable.FromEventPattern<EventHandler, EventArgs>(h => descriptor.AddValueChanged(sender, h),
                    h => descriptor.RemoveValueChanged(sender, h))
                .Select(_ => (IObservedChange<object, object>)new ObservedChange<object, object>(sender, expression,
                    ((DependencyObject)sender).GetValue(property)));
        }

        private static DependencyProperty Find(Type type, string propertyName) =>
            typeof(DependencyObject).IsAssignableFrom(type)
                ? type.GetField(propertyName + "Property",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty
                : null;
    }

    internal interface IRaiseViewModelChanged
    {
        void OnViewModelChanged();
    }

    public class ReactiveWindow<TViewModel> : Window, IViewFor<TViewModel>, ICanActivate, INotifyPropertyChanged,
        IRaiseViewModelChanged where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty =
            ViewActivation.Register<ReactiveWindow<TViewModel>, TViewModel>();

        public event PropertyChangedEventHandler PropertyChanged;

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        /// <summary>
        /// The real views do not implement ICanActivate; their activation comes from ReactiveUI's
        /// WPF activation fetcher instead.
        /// </summary>
        public IObservable<Unit> Activated => ViewActivation.Loaded(this);
        public IObservable<Unit> Deactivated => ViewActivation.Unloaded(this);

        void IRaiseViewModelChanged.OnViewModelChanged() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ViewModel)));
    }

    public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel>, ICanActivate,
        INotifyPropertyChanged, IRaiseViewModelChanged where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty =
            ViewActivation.Register<ReactiveUserControl<TViewModel>, TViewModel>();

        public event PropertyChangedEventHandler PropertyChanged;

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        public IObservable<Unit> Activated => ViewActivation.Loaded(this);
        public IObservable<Unit> Deactivated => ViewActivation.Unloaded(this);

        void IRaiseViewModelChanged.OnViewModelChanged() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ViewModel)));
    }

    /// <summary>
    /// Shows the view that the view locator finds for the router's current view model.
    /// </summary>
    public class RoutedViewHost : ContentControl
    {
        public static readonly DependencyProperty RouterProperty = DependencyProperty.Register(nameof(Router),
            typeof(RoutingState), typeof(RoutedViewHost),
            new PropertyMetadata(null, (d, e) => ((RoutedViewHost)d).Follow((RoutingState)e.NewValue)));

        private IDisposable _subscription;

        public RoutingState Router
        {
            get => (RoutingState)GetValue(RouterProperty);
            set => SetValue(RouterProperty, value);
        }

        private void Follow(RoutingState router)
        {
            _subscription?.Dispose();
            _subscription = router?.CurrentViewModel.Subscribe(vm =>
            {
                // A null view model empties the host here, whereas the real host shows its
                // DefaultContent, which this stub lacks.
                if (vm == null)
                {
                    Content = null;
                    return;
                }

                var view = ViewLocator.Current.ResolveView(vm)
                           ?? throw new ViewLocatorNotFoundException($"No view for {vm.GetType()}");
                view.ViewModel = vm;
                Content = view;
            });
        }
    }

    public class BooleanToVisibilityTypeConverter : IBindingTypeConverter
    {
        public int GetAffinityForObjects(Type fromType, Type toType) =>
            (fromType == typeof(bool) && toType == typeof(Visibility)) ||
            (fromType == typeof(Visibility) && toType == typeof(bool)) ? 10 : 0;

        /// <summary>
        /// The conversion hint is ignored here, while the real converter can read it to invert the
        /// result or use Hidden; here true always gives Visible and false gives Collapsed.
        /// </summary>
        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            if (toType == typeof(Visibility) && from is bool b)
            {
                result = b ? Visibility.Visible : Visibility.Collapsed;
                return true;
            }

            if (toType == typeof(bool) && from is Visibility v)
            {
                result = v == Visibility.Visible;
                return true;
            }

            result = null;
            return false;
        }
    }
}

namespace System.Windows
{
    public static class WindowEventsMixin
    {
        public static RxWindowEvents Events(this Window window) => new(window);
    }

    /// <summary>
    /// Only Closing is offered here, while the real events class has an observable for each Window
    /// event.
    /// </summary>
    public class RxWindowEvents(Window window)
    {
        public IObservable<CancelEventArgs> Closing =>
            Observable.FromEventPattern<CancelEventHandler, CancelEventArgs>(h => window.Closing += h,
                h => window.Closing -= h).Select(e => e.EventArgs);
    }
}
