/*
 * Keeps a waiting window open while a payment is outstanding, turning each PayStatus into an
 * action. Paid runs onComplete, Cancelled runs onCancel, NoConnection shows a warning and NotPaid
 * clears it. Polls, the check button and the cancel button can reach the end from different
 * threads; Finish lets only the first through, then runs its action and closes the window.
 */
using Plugin.App.Enums;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Asks isComplete about once a second until the sale is paid or cancelled; the check button asks
    /// isForceComplete. The outcome runs once, then the window closes.
    /// </summary>
    public partial class NewPayWaitViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        private readonly Func<PayStatus> _isForceComplete;
        private readonly Action _onCancel;
        private readonly Action _onComplete;

        public NewPayWaitViewModel(ILogger logger,
            IScreen screen,
            string title,
            string description,
            string cancelButtonText,
            Func<PayStatus> isComplete,
            Func<PayStatus> isForceComplete,
            Action onCancel,
            Action onComplete)
        {
            HostScreen = screen;
            _logger = logger;
            _isForceComplete = isForceComplete;
            _onCancel = onCancel;
            _onComplete = onComplete;
            Title = title;
            Description = description;
            CancelButtonText = cancelButtonText;
            CheckCommand = ReactiveCommand.CreateFromObservable(Check);
            CancelCommand = ReactiveCommand.CreateFromObservable(Cancel);

            var disposables = new CompositeDisposable();

            Observable.Merge(CheckCommand.ThrownExceptions, CancelCommand.ThrownExceptions)
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);

            // Interval ticks on a pool thread. If isComplete throws, the error is logged and
            // polling ends for good, since an Rx sequence stops at its first error; the check and
            // cancel buttons still work.
            Observable.Interval(TimeSpan.FromSeconds(1))
                .Select(_ => isComplete())
                .Subscribe(ShowStatus, ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);

            _disposables = disposables;
        }

        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment => nameof(NewPayWaitViewModel);

        public IScreen HostScreen { get; }

        public string Title { get; }

        public string Description { get; }

        public string CancelButtonText { get; }

        [Reactive]
        public partial string Status { get; set; }

        public ReactiveCommand<Unit, Unit> CheckCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public IObservable<Unit> Check()
        {
            // The forced check runs in a pool task, so the window stays responsive, and it shares
            // ShowStatus with the polls.
            return Observable.StartAsync(() => Task.Factory.StartNew(() => ShowStatus(_isForceComplete())), RxApp.MainThreadScheduler);
        }

        public IObservable<Unit> Cancel()
        {
            // Cancel asks the service nothing: it ends the wait with onCancel at once, unless a
            // poll got there first.
            return Observable.StartAsync(() => Task.Factory.StartNew(() => Finish(_onCancel)), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Example: NoConnection on one tick shows the warning, NotPaid on the next clears it, and
        /// Paid on the third finishes.
        /// </summary>
        private void ShowStatus(PayStatus status)
        {
            switch (status)
            {
                case PayStatus.Paid:
                    Finish(_onComplete);
                    break;
                case PayStatus.Cancelled:
                    Finish(_onCancel);
                    break;
                case PayStatus.NoConnection:
                    Status = "Нет связи с NewPay. Проверьте доступ к сети интернет, ожидание продолжается.";
                    break;
                default:
                    Status = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Stops the polling first, so a poll and the check button can't both end the wait.
        /// </summary>
        private void Finish(Action outcome)
        {
            // The test and the dispose are one step under the lock, so a late Cancel after a
            // poll's Paid returns here without running onCancel.
            lock (_disposables)
            {
                if (_disposables.IsDisposed)
                {
                    return;
                }

                _disposables.Dispose();
            }

            // The outcome runs outside the lock, on the caller's thread, before the window closes.
            outcome();
            // Invoke blocks until the window's thread has closed it.
            Dispatcher.Invoke(() => (HostScreen as AppRouterScreen).View.Close());
        }
    }
}
