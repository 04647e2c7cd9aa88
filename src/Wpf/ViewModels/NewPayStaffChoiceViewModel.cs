/*
 * Shows a list of staff from the tips service and reports the chosen one to a callback. Load
 * fetches the list on a background task, then on the UI thread replaces Staff and resets the
 * choice to the WithoutTipsModel entry. UpdateChosen changes ChosenStaff as the user picks.
 * Continue passes ChosenStaff to the callback and closes the window. Close dismisses the window
 * without calling the callback. Both exit paths dispose the shared logging subscriptions first.
 */
using Clients.NewPay.Models;
using Plugin.App.Interfaces;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.App.Wpf.ViewModels
{
    public partial class NewPayStaffChoiceViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly ITipsService _tipsService;
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        /// <summary>
        /// Receives the final choice. It is called only from Continue, on the UI thread.
        /// </summary>
        private readonly Action<Staff> _staffValue;

        /// <summary>
        /// A per-instance Staff entry that Load makes the default choice. If the user picks nobody,
        /// the callback receives this instance.
        /// </summary>
        public readonly Staff WithoutTipsModel = new Staff { Name = "Без чаевых" };

        public NewPayStaffChoiceViewModel(ILogger logger, IScreen screen, ITipsService tipsService, Action<Staff> staffValue)
        {
            HostScreen = screen;
            _tipsService = tipsService;
            _logger = logger;
            _staffValue = staffValue;

            LoadCommand = ReactiveCommand.CreateFromObservable(Load);
            UpdateChosenCommand = ReactiveCommand.Create<Staff>(UpdateChosen);
            CloseCommand = ReactiveCommand.CreateFromObservable(Close);
            ContinueCommand = ReactiveCommand.CreateFromObservable(Continue);
            
            var disposables = new CompositeDisposable();

            LoadCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);

            UpdateChosenCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);

            CloseCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);

            ContinueCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);

            _disposables = disposables;
        }
        
        [Reactive]
        public partial ObservableCollection<Staff> Staff { get; set; }
        
        [Reactive]
        public partial Staff ChosenStaff { get; set; }
        
        [Reactive]
        public partial Staff EmptyStaff { get; set; }
        
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment => nameof(NewPayActionViewModel);

        public IScreen HostScreen { get; }
        
        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        
        public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
        
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        
        public ReactiveCommand<Staff, Unit> UpdateChosenCommand { get; }

        public IObservable<Unit> Load()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                // The staff list is fetched off the UI thread. A null result makes the
                // ObservableCollection constructor throw, and the error is logged through
                // LoadCommand.ThrownExceptions.
                var staff = _tipsService.GetStaffList();
                Dispatcher.Invoke(() =>
                {
                    // The collection is replaced rather than cleared, so views bound to Staff see
                    // a new instance. ChosenStaff is reset on every load.
                    Staff = new ObservableCollection<Staff>(staff);
                    ChosenStaff = WithoutTipsModel;
                });
            }), RxApp.MainThreadScheduler);
        }
        
        /// <summary>
        /// A null selectedItem throws at the first log call, before ChosenStaff changes; the
        /// command routes that exception to its ThrownExceptions logger.
        /// </summary>
        public void UpdateChosen(Staff selectedItem)
        {
            _logger.Information(selectedItem.Name);
            ChosenStaff = selectedItem;
            _logger.Information(ChosenStaff.Name);
        }

        /// <summary>
        /// Exit path that closes without reporting any staff member.
        /// </summary>
        public IObservable<Unit> Close()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        _disposables.Dispose();
                        (HostScreen as AppRouterScreen).View.Close();
                    });
                }), RxApp.MainThreadScheduler);
        }

        public IObservable<Unit> Continue()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The callback runs before the view closes, on the UI thread. If Continue runs
                    // before Load has completed, ChosenStaff is still null and null is passed.
                    _disposables.Dispose();
                    _staffValue(ChosenStaff);
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }), RxApp.MainThreadScheduler);
        }
    }
}
