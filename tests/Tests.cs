using Clients.NewPay;
using Clients.NewPay.Enums;
using Clients.NewPay.Models;
using Clients.NewPay.Payment;
using Host;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.App.Services.Configs;
using Plugin.App.Services.NewPay;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Configs;
using Plugin.Sdk.Interfaces;
using ReactiveUI;
using RestSharp;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog.Core;
using Xunit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Resources;
using System.Threading.Tasks;

namespace Plugin.Tests;

/// <summary>The plug-in's NewPay classes over the NewPay stand-in, the host's folder being a new temp folder.</summary>
internal sealed class Setup : IGeneralConstantsService
{
	/// <summary>
	/// Each Setup gets a new folder named by a fresh GUID, so configs saved by one test are not
	/// seen by another.
	/// </summary>
	public readonly HostStandIn Host = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "1234");
	public readonly NewPayConfigurationService Config;
	public readonly PurchaseService Purchase;

	public Setup(string userToken = "user", bool tipsActivated = false, string releaseType = "dev")
	{
		// ReleaseType is set before the config service is given this object, so the release type
		// is in place for the first Load, which the SetConfig below makes.
		ReleaseType = releaseType;
		Config = new NewPayConfigurationService(this, Host, new CachingService());
		SetConfig(config => (config.UserToken, config.TipsActivated) = (userToken, tipsActivated));
		Service = new NewPayStandIn(Config);
		Purchase = new PurchaseService(Service, new CachingService(), Logger.None, Service);
	}

	public NewPayStandIn Service { get; }

	public string ReleaseType { get; }

	/// <summary>
	/// Works on a freshly loaded config and saves it whole, so only what the change touches differs
	/// from what was stored.
	/// </summary>
	public void SetConfig(Action<NewPayConfig> change)
	{
		var config = Config.Load();
		change(config);
		Config.Save(config);
	}
}

/// <summary>The UI boundary: the cashier picks staff or closes the dialog; the guest pays or declines.</summary>
internal class TillDouble(Staff chosenStaff, bool guestPays) : ViewService(null, null), IViewService
{
	public bool StaffDialogShown { get; private set; }

	/// <summary>
	/// These methods hide ViewService's with new, but because TillDouble lists IViewService again,
	/// calls made through that interface reach these methods and not the base ones.
	/// </summary>
	public new Staff ShowStaffChoise()
	{
		StaffDialogShown = true;
		// A null staff stands for the cashier closing the dialog; the tips test expects
		// PaymentActionCancelledException then.
		return chosenStaff;
	}

	/// <summary>Ends as the wait dialog does: a sale not paid is cancelled.</summary>
	public new void ShowWaitPaymentDialog(IPurchaseService purchaseService, NewPayPaymentData paymentData)
	{
		NewPayStandIn.GuestAnswer(paymentData.SaleToken, guestPays);
		// Anything but Paid, NoConnection included, is treated as a cancellation; the processor
		// then fails with this message, as the tips test checks.
		if (purchaseService.IsPaid(paymentData.SaleToken, true) != PayStatus.Paid)
		{
			paymentData.Success = false;
			paymentData.ErrorMessage = "Оплата была отменена.";
		}
	}
}

/// <summary>A compound item, its component or a modifier: each role reads its own members.</summary>
internal class Part : IOrderCompoundItem, IOrderCompoundItemComponent, IOrderModifierItem, IModifier, IGroupModifier
{
	/// <summary>
	/// Members a role does not use stay null or zero, so the order test also checks that
	/// PurchaseService copes with null lists, such as SecondaryComponent's modifiers.
	/// </summary>
	public decimal Amount { get; set; }
	public IOrderCompoundItemComponent PrimaryComponent { get; set; }
	public IOrderCompoundItemComponent SecondaryComponent { get; set; }
	public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; }
	public IReadOnlyList<IGroupModifier> AvailableCommonGroupModifiers { get; set; }
	public IReadOnlyList<IModifier> AvailableCommonSimpleModifiers { get; set; }
	public IReadOnlyList<IGroupModifier> AvailableComponentGroupModifiers { get; set; }
	public IReadOnlyList<IModifier> AvailableComponentSimpleModifiers { get; set; }
	public IProduct Product { get; set; }
	public decimal Price { get; set; }
	public decimal ResultSum { get; set; }
	public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; }
	public IReadOnlyList<IModifier> Items { get; set; }
}

/// <summary>
/// The line takes this price, not the product's: the order test gives Доставка a product price of 0
/// and an item price of 100, and expects 100.
/// </summary>
internal class ServiceItem(IProduct service, decimal price) : IOrderServiceItem
{
	public IProduct Service => service;
	public decimal Price => price;
}

public class ServiceTests
{
	/// <summary>
	/// The text PurchaseService gives for the service-side failures tested here: a 401, an error
	/// code, or a reply with no link.
	/// </summary>
	private const string ServiceError = "Система NewPay ответила ошибкой попробуйте еще раз.";

	[Fact]
	public void ApiKeyIsFilledByReleaseTypeOnlyForAUserToken()
	{
		// ApiKey is filled only when the user token is not empty and the release type is dev; an
		// empty token or release type beta leaves it empty.
		Assert.Equal("<DEV_API_KEY>", new Setup().Config.Load().ApiKey);
		Assert.Equal(string.Empty, new Setup(userToken: "").Config.Load().ApiKey);
		Assert.Equal(string.Empty, new Setup(releaseType: "beta").Config.Load().ApiKey);
	}

	[Fact]
	public void MissingTipsActivatedIsStoredAsTrueOnce()
	{
		var setup = new Setup();
		// A null TipsActivated comes back as true, while an explicit false is kept, so only a
		// missing value is replaced.
		setup.SetConfig(config => config.TipsActivated = null);
		Assert.True(setup.Config.Load().TipsActivated);

		setup.SetConfig(config => config.TipsActivated = false);
		Assert.False(setup.Config.Load().TipsActivated);
	}

	[Fact]
	public void ThemeFollowsTheSavedDarkMode()
	{
		var host = new Setup().Host;
		// Each call builds a new resource service over a new cache, so the second check reads the
		// saved file and not a cached config. With no UI config saved the theme is dark; a default
		// UiConfig gives light.
		Func<SimpleResourceService> resources = () => new(new UiConfigurationService(host, new CachingService(), Logger.None));
		Assert.EndsWith("Dark.xaml", resources().ThemeUri.OriginalString);

		new UiConfigurationService(host, new CachingService(), Logger.None).Save(new UiConfig());
		Assert.EndsWith("Light.xaml", resources().ThemeUri.OriginalString);
	}

	[Fact]
	public void StaffListIsCachedOnlyWhenTheServiceAnswered()
	{
		var setup = new Setup(userToken: "");
		var tips = new TipsService(setup.Service, new CachingService(), Logger.None);
		Assert.Empty(tips.GetStaffList());

		setup.SetConfig(config => config.UserToken = "user");
		Assert.Equal(2, tips.GetStaffList().Count);

		setup.SetConfig(config => config.UserToken = "");
		Assert.Equal(2, tips.GetStaffList().Count);
	}

	[Fact]
	public void CreateGivesTheSaleOrTheMessageOfTheFailure()
	{
		var sale = new Setup().Purchase.CreateAndGetPayData(100, []);
		Assert.EndsWith(sale.SaleToken, sale.PayLink);
		Assert.Equal(ServiceError, new Setup(userToken: "").Purchase.CreateAndGetPayData(100, []).ErrorMessage);

		// Status code 0 means no HTTP response at all and gets the network message. An OK with an
		// error code, or an OK with a token but no QrKey, still counts as a service error.
		Assert.Equal("Неудалось получить доступ к сервису.\nПроверьте доступ к сети интернет.", Create(0, new()).ErrorMessage);
		Assert.Equal(ServiceError, Create(HttpStatusCode.OK, new() { Code = ResponseCode.Error, QrKey = "link" }).ErrorMessage);
		Assert.Equal(ServiceError, Create(HttpStatusCode.OK, new() { SaleToken = "sale" }).ErrorMessage);
	}

	[Fact]
	public void OrderLinesSumCompoundItemsAndDropNamelessOnes()
	{
		var client = new RecordingClient(new(new()));
		var compound = new Part
		{
			Amount = 2,
			PrimaryComponent = new Part { Product = new Product("Пицца", 0), Price = 300, Modifiers = [new Part { ResultSum = 40 }] },
			SecondaryComponent = new Part { Price = 200 },
			CommonModifiers = [new Part { ResultSum = 50 }],
			AvailableCommonGroupModifiers = [new Part { Items = [new Part { Product = new Product("Сыр", 20) }, new Part()] }],
			AvailableComponentSimpleModifiers = [new Part { Product = new Product("Соус", 10) }],
		};

		// Lines keep their order and the nameless product is dropped. The compound line takes its
		// name from the primary component's product and its amount 2 from the compound. Its price
		// is 300 + 40 (primary modifier) + 200 (secondary) + 50 (common modifier) = 590; the
		// available Сыр and Соус modifiers add nothing.
		new PurchaseService(client, new CachingService(), Logger.None, null).CreateAndGetPayData(0,
			[new ServiceItem(new Product("Доставка", 0), 100), new ProductItem(new Product("Кофе", 150), 3), new ProductItem(new Product(null, 70), 1), compound]);

		Assert.Equal(["Доставка 1 100", "Кофе 3 150", "Пицца 2 590"], client.Items.Select(item => $"{item.Title} {item.Amount} {item.Price}"));
	}

	[Fact]
	public void IsPaidFollowsTheGuestOnTheSocketOrPollingPath()
	{
		var purchase = new Setup().Purchase;
		var sale = purchase.CreateAndGetPayData(100, []).SaleToken;
		var declined = purchase.CreateAndGetPayData(100, []).SaleToken;
		Assert.Equal(PayStatus.NotPaid, purchase.IsPaid(sale, false));

		NewPayStandIn.GuestAnswer(sale, true);
		NewPayStandIn.GuestAnswer(declined, false);

		var version = Environment.OSVersion.Version;
		Assert.Equal(version >= new Version(6, 2) ? PayStatus.Paid : PayStatus.NotPaid, purchase.IsPaid(sale, false));
		Assert.Equal(PayStatus.Paid, purchase.IsPaid(sale, true));
		Assert.Equal(PayStatus.Cancelled, purchase.IsPaid(declined, true));
		Assert.Equal(PayStatus.NoConnection, purchase.IsPaid("unknown", true));
	}

	[Fact]
	public void CancelPayCountsCancelledAndUnknownSalesAsRefunded()
	{
		var setup = new Setup();
		var sale = setup.Purchase.CreateAndGetPayData(100, []).SaleToken;
		var inProgress = setup.Purchase.CreateAndGetPayData(100, []).SaleToken;
		NewPayStandIn.GuestAnswer(sale, true);

		Assert.True(setup.Purchase.CancelPay(sale).Success);
		Assert.Equal(PayStatus.Cancelled, setup.Purchase.IsPaid(sale, true));
		Assert.True(setup.Purchase.CancelPay(sale).Success);
		Assert.True(setup.Purchase.CancelPay("unknown").Success);

		// CancelPay with no token is expected to cancel the sale created last, so the guest's
		// later answer to it is refused.
		setup.Purchase.CancelPay();
		Assert.False(NewPayStandIn.GuestAnswer(inProgress, true));

		setup.SetConfig(config => config.UserToken = "");
		// With an empty token the 401 is reported as a service error, not as a refund.
		Assert.Equal(ServiceError, setup.Purchase.CancelPay(sale).ErrorMessage);
	}

	private static NewPayPaymentData Create(HttpStatusCode statusCode, CreateSaleResponse data) =>
		new PurchaseService(new RecordingClient(new(new()) { StatusCode = statusCode, IsSuccessStatusCode = statusCode == HttpStatusCode.OK, Data = data }),
			new CachingService(), Logger.None, null).CreateAndGetPayData(0, []);

	/// <summary>Only a double can answer with no HTTP response (status code 0).</summary>
	private class RecordingClient(RestResponse<CreateSaleResponse> reply) : IPaymentClient
	{
		public List<OrderItem> Items { get; private set; }

		public RestResponse<CreateSaleResponse> Create(decimal sum, List<OrderItem> items, List<Staff> staff)
		{
			Items = items;
			return reply;
		}

		/// <summary>
		/// Any call other than Create throws, so a test that reaches one fails.
		/// </summary>
		public void Cancel() => throw new NotSupportedException();

		public RestResponse<BaseResponse> Return(string saleToken) => throw new NotSupportedException();

		public RestResponse<CheckPaymentResponse> CheckPayment(string saleToken) => throw new NotSupportedException();
	}
}

/// <summary>
/// The class is its own IScreen: the configurator test navigates on this Router and then reads its
/// current view model.
/// </summary>
public class PluginTests : IScreen
{
	public RoutingState Router { get; } = new();

	[Fact]
	public void StartRegistersThePaymentSystemAndBothButtonsAndDisposeRemovesThem()
	{
		var host = new Setup().Host;
		// Loading the assembly starts the plug-in, which is expected to register exactly one
		// payment system and two buttons, in this order.
		var plugin = host.LoadPlugin(typeof(NewPayPlugin).Assembly);
		Assert.Equal("NewPay", host.PaymentSystems.Single().PaymentSystemKey);
		Assert.Equal(["Настройки NewPay", "Настройки интерфейса"], host.Buttons.Select(button => button.Caption));

		plugin.Dispose();
		Assert.Empty(host.PaymentSystems);
		Assert.Empty(host.Buttons);
	}

	[Fact]
	public void EveryDialogHasItsViewAndBothThemesAreCompiled()
	{
		using var reader = new ResourceReader(typeof(GuestQrViewModel).Assembly.GetManifestResourceStream("Plugin.g.resources"));
		var resources = reader.Cast<DictionaryEntry>().Select(entry => entry.Key).ToList();
		// Each view model's full name loses its first seven characters, and ViewModel becomes View
		// everywhere, namespace included. Plugin.App.Wpf.ViewModels.FooViewModel gives
		// app/wpf/views/fooview.baml, since WPF stores BAML resource keys in lower case.
		var views = new[] { typeof(NewPayActionViewModel), typeof(NewPayStaffChoiceViewModel), typeof(NewPayWaitViewModel), typeof(GuestQrViewModel),
			typeof(NewPayConfiguratorViewModel), typeof(CashRegisterSelectionViewModel), typeof(UiConfiguratorViewModel) }
			.Select(type => type.FullName.Substring(7).Replace("ViewModel", "View").Replace('.', '/').ToLowerInvariant() + ".baml");

		Assert.All(views.Concat(["app/wpf/styles/theme.colors.dark.baml", "app/wpf/styles/theme.colors.light.baml"]), name => Assert.Contains(name, resources));
	}

	[Fact]
	public async Task ConfiguratorSavesTheTokenAndGoesOnToTheCashRegisters()
	{
		var setup = new Setup(userToken: "");
		// Setup starts with an empty token, so the saved user can come only from the configurator;
		// the factory builds the next page for the screen it is given.
		var configurator = new NewPayConfiguratorViewModel(Logger.None, this, null, setup.Config,
			screen => new CashRegisterSelectionViewModel(Logger.None, setup.Config, screen, setup.Service, null)) { UserToken = "user" };

		// Awaiting the ReactiveCommand's observable runs the command to completion before the
		// asserts.
		await configurator.NextCommand.Execute();

		Assert.Equal("user", setup.Config.Load().UserToken);
		Assert.IsType<CashRegisterSelectionViewModel>(Router.GetCurrentViewModel());
	}

	[Fact]
	public void PaidOrderKeepsItsSaleAndReturnRefundsIt()
	{
		var setup = new Setup();
		var till = new TillDouble(null, guestPays: true);
		var context = new PaymentDataContext();

		// Tips are off, so no staff dialog is shown even though the till has no staff. The sale
		// token and pay type go into context.CustomData as JSON.
		Processor(setup, till).Pay(100, new Order(), context);
		var customData = JsonConvert.DeserializeObject<NewPayCustomData>(context.CustomData);
		Assert.False(till.StaffDialogShown);
		Assert.Equal(PayType.Qr, customData.PayType);
		Assert.Equal(PayStatus.Paid, setup.Purchase.IsPaid(customData.SaleToken, true));

		// A new processor is built for the return, so it can find the sale only from CustomData,
		// not from state kept by the first processor.
		Processor(setup, till).ReturnPayment(100, context);
		Assert.Equal(PayStatus.Cancelled, setup.Purchase.IsPaid(customData.SaleToken, true));

		setup.SetConfig(config => config.UserToken = "");
		// With an empty token the return throws PaymentActionFailedException instead of counting
		// as refunded.
		Assert.Throws<PaymentActionFailedException>(() => Processor(setup, till).ReturnPayment(100, context));
	}

	[Fact]
	public void TipsAskForStaffAndClosingTheDialogAbortsThePayment()
	{
		var setup = new Setup(tipsActivated: true);
		// With tips on and no staff chosen, the payment is aborted with
		// PaymentActionCancelledException.
		Assert.Throws<PaymentActionCancelledException>(() => Processor(setup, new TillDouble(null, true)).Pay(100, new Order(), new PaymentDataContext()));

		var till = new TillDouble(new Staff { Name = "Анна" }, guestPays: false);
		// A chosen staff lets the sale go on; the guest declines, and the failure carries
		// TillDouble's message.
		var declined = Assert.Throws<PaymentActionFailedException>(() => Processor(setup, till).Pay(100, new Order(), new PaymentDataContext()));
		Assert.True(till.StaffDialogShown);
		Assert.Equal("Оплата была отменена.", declined.Message);
	}

	private static NewPayPaymentProcessor Processor(Setup setup, TillDouble till) => new(setup.Config, setup.Purchase, till);
}
