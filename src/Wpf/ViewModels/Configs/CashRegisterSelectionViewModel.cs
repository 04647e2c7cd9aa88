/*
 * Lets the user pick which POS cash register the NewPay configuration should use, then saves that
 * choice. LoadConfigCommand starts LoadPosItemsCommand, which builds PosItem entries from the POS
 * client's list and pre-selects the one whose key matches the saved PosKey. A change-set pipeline
 * on Items copies the selected entry into Item, and Item enables SaveConfigCommand. SaveConfig
 * writes Item's key back to the configuration, notifies the user and closes the window. Back
 * returns to the previous route instead. Both exit paths dispose the shared subscriptions first.
 */
using Clients.NewPay.Models;
using Clients.NewPay.Pos;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api.UI;
using System.Reactive;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI.SourceGenerators;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels.Configs
{
    public partial class CashRegisterSelectionViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Holds the four ThrownExceptions logging subscriptions and the Items selection pipeline.
        /// SaveConfig and Back dispose it when leaving, so after that command errors are no longer
        /// logged and Item stops following the list.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        private readonly BaseConfigurationService<NewPayConfig> _configurationService;
        private readonly IPosClient _posClient;
        private readonly IDialogService _dialogService;
        
        public CashRegisterSelectionViewModel(ILogger logger,
            BaseConfigurationService<NewPayConfig> configurationService,
            IScreen screen,
            IPosClient posClient,
            IDialogService dialogService)
        {
            _posClient = posClient;
            _configurationService = configurationService;
            _dialogService = dialogService;
            _logger = logger;
            HostScreen = screen;
            Items = new ObservableCollection<PosItem>(); 
            // Save is allowed only while Item is non-null and flagged Selected. Because this
            // watches the Item reference, it re-evaluates when Item is reassigned by the pipeline
            // below.
            CanSaveConfigObservable = this.WhenAnyValue(x => x.Item, CanSaveConfig);
            LoadPosItemsCommand = ReactiveCommand.CreateFromObservable(LoadPosItems);
            LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
            BackCommand = ReactiveCommand.CreateFromObservable(Back);
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfig, CanSaveConfigObservable);
            
            var disposables = new CompositeDisposable();

            LoadConfigCommand.ThrownExceptions
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);
            
            SaveConfigCommand.ThrownExceptions
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);
            
            BackCommand.ThrownExceptions
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);
            
            LoadPosItemsCommand.ThrownExceptions
                .Subscribe(ex => {_logger.Error(ex, ex.Message);})
                .DisposeWith(disposables);
            
            // AutoRefresh re-emits a change when a PosItem's properties change, so toggling
            // Selected on an entry flows through here. From each batch, the first changed entry
            // that is now Selected becomes Item. Batches with no selected entry are dropped, so
            // Item keeps its last value instead of being cleared.
            Items.ToObservableChangeSet()
                .AutoRefresh()
                .Select(x => x.FirstOrDefault(item => item.Item.Current?.Selected == true))
                .Where(x => x != null)
                .Select(x => x.Item.Current)
                .Subscribe(item => {Item = item;})
                .DisposeWith(disposables);
            
            _disposables = disposables;
        }
        
        /// <summary>
        /// HostScreen must be an AppRouterScreen; otherwise the cast yields null and reading View
        /// throws.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;
        
        public string UrlPathSegment => nameof(CashRegisterSelectionViewModel);
        
        public IScreen HostScreen { get; }
        
        public IViewManager ViewManager { get; }
        
        [Reactive]
        public partial ObservableCollection<PosItem> Items { get; set; }
        
        [Reactive]
        public partial PosItem Item { get; set; }
        
        [Reactive]
        public partial int ItemsCount { get; set; }
        
        public ReactiveCommand<Unit, Unit> LoadPosItemsCommand { get; }
        
        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }
        
        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> BackCommand { get; }
        
        public IObservable<bool> CanSaveConfigObservable { get; }
        
        public IObservable<Unit> LoadPosItems()
        {
            // The POS list and configuration are read on a thread-pool task so the UI thread is
            // not blocked.
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                var config = _configurationService.Load();
                // Only the entry whose key equals the saved PosKey is marked selected. For
                // example, with a saved key "B" and POS keys A, B, C, only B gets Selected = true.
                // A null list becomes an empty list.
                var items = _posClient.GetPosList()
                    ?.Select(item => new PosItem { Name = item.PosName, Key = item.PosKey, Selected = item.PosKey == config.PosKey })
                    ?.ToList() ?? Enumerable.Empty<PosItem>().ToList();

                // Items is bound to the view, so it is replaced on the window's UI thread. Adding
                // a pre-selected entry triggers the pipeline that sets Item and enables saving.
                Dispatcher.Invoke(() =>
                {
                    ItemsCount = items?.Count() ?? 0;
                    Items.Clear();
                    Items.AddRange(items);
                });
            }), RxApp.MainThreadScheduler);
        }
        
        public IObservable<Unit> LoadConfig()
        {
            // Starts the POS list load and returns without waiting for it. Errors from that load
            // surface through LoadPosItemsCommand.ThrownExceptions, not through this command.
            return Observable.Start(() => { LoadPosItemsCommand.Execute().RunAsync(CancellationToken.None); }, RxApp.MainThreadScheduler);
        }
        
        public IObservable<Unit> SaveConfig()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
                {
                    // Loads the current configuration before changing PosKey, so its other
                    // settings are kept when saving.
                    var config = _configurationService.Load();
                    config.PosKey = Item?.Key;
                    _configurationService.Save(config);
                    _dialogService.ShowNotification("Настройка завершена успешно",
                        "Теперь вы можете принимать оплату\nс помощью NewPay.",
                        "Хорошо");
                    
                    // Subscriptions are disposed before the window closes, on the UI thread that
                    // owns the view.
                    Dispatcher.Invoke(() =>
                    {
                        _disposables.Dispose();
                        (HostScreen as AppRouterScreen).View.Close();
                    });
                }), RxApp.MainThreadScheduler);
        }

        public IObservable<Unit> Back()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    _disposables.Dispose();
                    // Navigates back to the previous route on the router instead of closing the
                    // window.
                    HostScreen.Router.NavigateBack.Execute().RunAsync(default(CancellationToken));
                });
            }), RxApp.MainThreadScheduler);
        }

        private bool CanSaveConfig(PosItem item)
        {
            return item?.Selected ?? false;
        }
    }
}
