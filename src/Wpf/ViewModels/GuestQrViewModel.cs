/*
 * Shows the guest a QR code with a prompt; the code is built from the given string once, in the
 * constructor, as PNG bytes. Either command swaps in an outcome message, waits five seconds and
 * closes the window, after disposing the logging of its own errors.
 */
using Plugin.Sdk.Wpf.ViewModels;
using QRCoder;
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
    /// The guest's screen: the QR code of the pay link, then the outcome for a few seconds before it closes.
    /// </summary>
    public partial class GuestQrViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;

        public GuestQrViewModel(ILogger logger, IScreen screen, string qrCodeString)
        {
            HostScreen = screen;
            _logger = logger;
            // Error correction level Q keeps the code readable with about a quarter of it damaged;
            // GetGraphic(20) draws each module as a 20-pixel square.
            QrCodeImage = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(qrCodeString, QRCodeGenerator.ECCLevel.Q)).GetGraphic(20);
            Message = "Отсканируйте QR-код, чтобы оплатить заказ";
            // Both commands share ShowOutcome and differ only in the message.
            SetPaidStateCommand = ReactiveCommand.CreateFromObservable(() => ShowOutcome("Оплата прошла успешно. Спасибо!"));
            SetCancelStateCommand = ReactiveCommand.CreateFromObservable(() => ShowOutcome("Оплата отменена"));

            var disposables = new CompositeDisposable();

            Observable.Merge(SetPaidStateCommand.ThrownExceptions, SetCancelStateCommand.ThrownExceptions)
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);

            _disposables = disposables;
        }

        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment => nameof(GuestQrViewModel);

        public IScreen HostScreen { get; }

        [Reactive]
        public partial byte[] QrCodeImage { get; set; }

        [Reactive]
        public partial string Message { get; set; }

        public ReactiveCommand<Unit, Unit> SetPaidStateCommand { get; }

        public ReactiveCommand<Unit, Unit> SetCancelStateCommand { get; }

        public IObservable<Unit> ShowOutcome(string message)
        {
            return Observable.StartAsync(async () =>
            {
                // A null image hides the code, so it can't be scanned again while the outcome
                // shows.
                QrCodeImage = null;
                Message = message;
                await Task.Delay(TimeSpan.FromSeconds(5));
                // Code after the await need not run on the window's thread, so closing goes
                // through its Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    _disposables.Dispose();
                    (HostScreen as AppRouterScreen).View.Close();
                });
            }, RxApp.MainThreadScheduler);
        }
    }
}
