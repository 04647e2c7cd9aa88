/*
 * View model of the NewPay settings dialog. LoadConfig copies the saved user token and tips switch
 * into bindable properties. Next writes them back and navigates this dialog's router to the cash
 * register choice. Close tears down and shuts the window. Each command's work runs in a task-pool
 * task, and any error from the three commands is logged rather than passed to ReactiveUI's default
 * handler.
 */
using Clients.NewPay.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels.Configs
{
    public partial class NewPayConfiguratorViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        private readonly BaseConfigurationService<NewPayConfig> _configurationService;
        /// <summary>
        /// Autofac-built factory: it takes this dialog's screen and resolves the rest of
        /// CashRegisterSelectionViewModel's dependencies.
        /// </summary>
        private readonly Func<IScreen, CashRegisterSelectionViewModel> _cashRegisterSelection;

        public NewPayConfiguratorViewModel(ILogger logger,
            IScreen screen,
            IViewManager viewManager,
            BaseConfigurationService<NewPayConfig> configurationService,
            Func<IScreen, CashRegisterSelectionViewModel> cashRegisterSelection)
        {
            _logger = logger;
            _configurationService = configurationService;
            _cashRegisterSelection = cashRegisterSelection;
            HostScreen = screen;
            ViewManager = viewManager;
            LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
            NextCommand = ReactiveCommand.CreateFromObservable(Next);
            CloseCommand = ReactiveCommand.CreateFromObservable(Close);

            var disposables = new CompositeDisposable();

            // Without a subscriber, ReactiveCommand errors go to RxApp.DefaultExceptionHandler;
            // here they are logged and the dialog stays open.
            Observable.Merge(LoadConfigCommand.ThrownExceptions, NextCommand.ThrownExceptions, CloseCommand.ThrownExceptions)
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);

            _disposables = disposables;
        }

        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment => nameof(NewPayConfiguratorViewModel);

        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        [Reactive]
        public partial string UserToken { get; set; }

        [Reactive]
        public partial bool TipsActivated { get; set; }

        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> NextCommand { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public IObservable<Unit> LoadConfig()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                var config = _configurationService.Load();
                UserToken = config.UserToken;
                // TipsActivated is nullable in the config; null reads as off, so a later Next
                // writes false where nothing was stored.
                TipsActivated = config.TipsActivated == true;
            }), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Saves the token and the tips switch, then the window shows the cash register choice.
        /// </summary>
        public IObservable<Unit> Next()
        {
            // Navigation starts only after the save task completes; if saving throws, the error is
            // logged and the dialog stays on this page.
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
                {
                    // Loading before saving keeps the config's other fields as they were saved.
                    var config = _configurationService.Load();
                    config.UserToken = UserToken;
                    config.TipsActivated = TipsActivated;
                    _configurationService.Save(config);
                }), RxApp.MainThreadScheduler)
                .SelectMany(_ => HostScreen.Router.Navigate.Execute(_cashRegisterSelection(HostScreen)))
                .Select(_ => Unit.Default);
        }

        public IObservable<Unit> Close()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                // The body runs on a pool thread, and a WPF window can be closed only on its own
                // thread, hence Invoke.
                Dispatcher.Invoke(() =>
                {
                    // Disposing first ends the error-logging subscription before the window goes.
                    _disposables.Dispose();
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }), RxApp.MainThreadScheduler);
        }
    }
}
