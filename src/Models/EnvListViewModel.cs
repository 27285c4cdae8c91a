/*
 * Shows the known environments and offers a command to add one. Clients follows Client.Available
 * live, sorted by Name and updated on the dispatcher. GetEnvironmentsViewModel chooses between
 * this list and an empty-state view.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using DynamicData;
using Dalnetix.WinClientInstaller.Resources;
using ReactiveUI;
using System.Reactive.Linq;

namespace Dalnetix.WinClientInstaller.Models
{
    public class EnvListViewModel : BaseViewModel
    {
        public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> AddEnv { get; }

        public ReadOnlyObservableCollection<Client> Clients => _clients;
        private readonly ReadOnlyObservableCollection<Client> _clients;

        public EnvListViewModel(IScreen screen = null) : base(screen)
        {
            AddEnv = ReactiveCommand.Create(
                () => HostScreen.Router.Navigate.Execute(new AddViewModel())
            );

            // Batch merges the changes of each 200 ms and emits on a timer thread, so results must
            // return to the dispatcher before binding to the WPF collection.
            Client.Available.Connect()
                .Batch(TimeSpan.FromMilliseconds(200))
                .SortBy(c => c.Name)
                .ObserveOnDispatcher()
                .Bind(out _clients)
                .DisposeMany()
                .Subscribe();
        }

        /// <summary>
        /// The count is checked once, so a list created while clients exist stays shown even if the
        /// cache later empties.
        /// </summary>
        public static IRoutableViewModel GetEnvironmentsViewModel()
        {
            if (Client.Available.Count != 0)
            {
                return new EnvListViewModel();
            }

            return new NoEnvsViewModel();
        }
    }
}
