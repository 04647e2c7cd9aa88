/*
 * Sets up the plug-in when the host creates it: a Serilog file log under the host's configs
 * directory, then an Autofac container holding the configuration, dialog, view and NewPay services
 * as single shared instances, plus every view model type. It registers the container's NewPay
 * payment processor with the host and adds two buttons that open the NewPay and interface settings
 * dialogs. These registrations and the container go into one CompositeDisposable.
 */
using Autofac;
using Clients.NewPay;
using Clients.NewPay.Models;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.App.Services.Configs;
using Plugin.App.Services.NewPay;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;
using System;
using System.IO;
using System.Reactive.Disposables;

namespace Plugin.App;

/// <summary>
/// The class the host creates. Dispose undoes all that the constructor registers.
/// </summary>
public sealed class NewPayPlugin : IFrontPlugin
{
	private readonly CompositeDisposable _registrations;

	public NewPayPlugin()
	{
		var integrationService = PluginContext.Integration;
		Log.Logger = new LoggerConfiguration()
			.WriteTo.File(Path.Combine(integrationService.ConfigsDirectory, "Logs", "newpay.log"))
			.CreateLogger();

		var builder = new ContainerBuilder();
		builder.RegisterInstance(Log.Logger).As<ILogger>();
		builder.RegisterInstance(integrationService).As<IPluginIntegrationService>();
		builder.RegisterInstance(new CachingService()).As<IAppCache>();
		builder.RegisterInstance(new GeneralConstantsService(typeof(NewPayPlugin).Assembly)).As<IGeneralConstantsService>();
		builder.RegisterType<NewPayConfigurationService>().As<BaseConfigurationService<NewPayConfig>>().SingleInstance();
		builder.RegisterType<UiConfigurationService>().As<BaseConfigurationService<UiConfig>>().SingleInstance();
		builder.RegisterType<SimpleResourceService>().As<ResourceService>().SingleInstance();
		builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
		builder.RegisterType<ViewService>().As<IViewService>().SingleInstance();
		builder.RegisterType<TipsService>().As<ITipsService>().SingleInstance();
		builder.RegisterType<PurchaseService>().As<IPurchaseService>().SingleInstance();
		// Every interface this class implements resolves to this one shared instance.
		builder.RegisterType<NewPayStandIn>().AsImplementedInterfaces().SingleInstance();
		builder.RegisterType<NewPayPaymentProcessor>().SingleInstance();
		// Registered as themselves with no lifetime given, so Autofac makes a new one per resolve
		// and each dialog gets a fresh view model.
		builder.RegisterAssemblyTypes(typeof(NewPayPlugin).Assembly).Where(type => type.Name.EndsWith("ViewModel"));
		var container = builder.Build();

		var viewService = container.Resolve<IViewService>();
		// CompositeDisposable disposes in the order added, so the payment system and buttons are
		// removed before the container disposes the services behind them.
		_registrations = new CompositeDisposable(
			PluginContext.Operations.RegisterPaymentSystem(container.Resolve<NewPayPaymentProcessor>()),
			integrationService.AddButton("Настройки NewPay", viewService.ShowNewPayConfiguratorDialog),
			integrationService.AddButton("Настройки интерфейса", viewService.ShowUiConfiguratorDialog),
			container);
	}

	public void Dispose()
	{
		_registrations.Dispose();
		Log.CloseAndFlush();
	}
}
