/*
 * View model of the interface settings dialog, holding the dark theme and speech template
 * switches. LoadConfig fills the two properties from the saved UiConfig. SaveConfig stores them,
 * reloads the resources and then runs Close, which disposes the view model's subscriptions and
 * shuts the window on its own thread. Work runs in task-pool tasks, and errors from all three
 * commands are logged.
 */
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;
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
    public partial class UiConfiguratorViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        private readonly BaseConfigurationService<UiConfig> _configurationService;
        private readonly ResourceService _resourceService;

        public UiConfiguratorViewModel(ILogger logger,
            IScreen screen,
            IViewManager viewManager,
            BaseConfigurationService<UiConfig> configurationService,
            ResourceService resourceService)
        {
            _logger = logger;
            _configurationService = configurationService;
            _resourceService = resourceService;
            HostScreen = screen;
            ViewManager = viewManager;
            LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfig);
            CloseCommand = ReactiveCommand.CreateFromObservable(Close);

            var disposables = new CompositeDisposable();

            // A logged error leaves the window open: a failed save skips both the resource reload
            // and the close.
            Observable.Merge(LoadConfigCommand.ThrownExceptions, SaveConfigCommand.ThrownExceptions, CloseCommand.ThrownExceptions)
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);

            _disposables = disposables;
        }

        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment => nameof(UiConfiguratorViewModel);

        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        [Reactive]
        public partial bool DarkMode { get; set; }

        [Reactive]
        public partial bool EnableSpeechTemplate { get; set; }

        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public IObservable<Unit> LoadConfig()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                var config = _configurationService.Load();
                DarkMode = config.DarkMode;
                EnableSpeechTemplate = config.EnableSpeechTemplate;
            }), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// The theme is chosen again, so the next dialog opens with it.
        /// </summary>
        public IObservable<Unit> SaveConfig()
        {
            // Close is subscribed only after the task completes, so the window stays open while
            // the save and reload run.
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                // Load, change, save: the loaded object carries whatever else the configuration
                // service stores, so only these two values change.
                var config = _configurationService.Load();
                config.DarkMode = DarkMode;
                config.EnableSpeechTemplate = EnableSpeechTemplate;
                _configurationService.Save(config);
                _resourceService.Load();
            }), RxApp.MainThreadScheduler)
                .SelectMany(_ => Close());
        }

        public IObservable<Unit> Close()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                // Dispatcher.Invoke blocks this pool thread until the window's own thread has
                // disposed and closed.
                Dispatcher.Invoke(() =>
                {
                    // Disposing stops the error logging, so errors after this point reach
                    // ReactiveUI's default handler.
                    _disposables.Dispose();
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }), RxApp.MainThreadScheduler);
        }
    }
}
