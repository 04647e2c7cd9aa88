/*
 * Hosts a window that runs a caller-supplied action on request and then closes. DoAction executes
 * the Action passed to the constructor on a background task, logs any exception it throws, and
 * then closes the window. Continue closes the window without running the action. Both paths
 * dispose the shared subscriptions first, on the window's UI thread.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.App.Wpf.ViewModels
{
    public partial class NewPayActionViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// The work to perform when ActionCommand runs. It executes off the UI thread, so any UI
        /// access inside it must marshal itself.
        /// </summary>
        private readonly Action _action;
        /// <summary>
        /// Holds the ThrownExceptions logging subscriptions for both commands. It is disposed on
        /// either exit path.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        
        [Reactive]
        public partial bool DarkMode { get; set; }

        [Reactive]
        public partial bool EnableSpeechTemplate { get; set; }
        
        public NewPayActionViewModel(ILogger logger, IScreen screen, Action action)
        {
            HostScreen = screen;
            _action = action;
            _logger = logger;

            
            ActionCommand = ReactiveCommand.CreateFromObservable(DoAction);
            ContinueCommand = ReactiveCommand.CreateFromObservable(Continue);
            
            var disposables = new CompositeDisposable();
        
            ActionCommand.ThrownExceptions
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
        
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment => nameof(NewPayActionViewModel);

        public IScreen HostScreen { get; }
        
        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> ActionCommand { get; }

        public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
        public IObservable<Unit> DoAction()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                // Exceptions from the action are caught and logged here, so the window still
                // closes even when the action fails.
                try
                {
                    _action();
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }

                // Runs after the action finishes, whether it succeeded or threw. It closes the
                // view on its own dispatcher.
                Dispatcher.Invoke(() =>
                {
                    _disposables.Dispose();
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Exit path that skips the action entirely.
        /// </summary>
        public IObservable<Unit> Continue()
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
    }
}
