/*
 * Opens the plugin's dialogs and windows through the dialog service, passing arguments as Autofac
 * named parameters that must match the view models' constructor parameter names.
 * ShowWaitPaymentDialog connects a payment to the UI. It puts the QR code on the guest screen,
 * then opens the wait dialog. That dialog's status, cancel and complete callbacks call into the
 * purchase service and update the QR window.
 */
using Autofac;
using Clients.NewPay.Models;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Configs;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;

namespace Plugin.App.Services;

public class ViewService : IViewService
{
	private readonly ILogger _logger;
	private readonly IDialogService _dialogService;

	public ViewService(ILogger logger, IDialogService dialogService)
	{
		_logger = logger;
		_dialogService = dialogService;
	}

	public void ShowNewPayActionDialog(Action action)
	{
		_dialogService.ShowDialog<NewPayActionViewModel>(new NamedParameter("action", action));
	}

	public void ShowNewPayConfiguratorDialog(IViewManager viewManager)
	{
		// Without admin permission, only a notification is shown and the configurator stays
		// closed.
		if (viewManager.CheckAdminPermission())
		{
			_dialogService.ShowDialog<NewPayConfiguratorViewModel>(new NamedParameter("viewManager", viewManager));
		}
		else
		{
			_dialogService.ShowNotification("Ошибка", "Для сохранения данных необходимо использовать пин код пользователя с правами администратора.", "Назад");
		}
	}

	public void ShowUiConfiguratorDialog(IViewManager viewManager)
	{
		_dialogService.ShowDialog<UiConfiguratorViewModel>(new NamedParameter("viewManager", viewManager));
	}

	public GuestQrViewModel ShowGuestQr(string qrCodeString)
	{
		// Uses a non-primary screen; if none exists it returns null, so callers must allow for a
		// missing QR window.
		var screen = ScreenHelper.GetScreen(item => !item.Primary);
		if (screen == null)
		{
			_logger.Information("Гостевой экран отсутствует, вывод QR кода для гостя не производится.");
			return null;
		}

		return _dialogService.Show<GuestQrViewModel>(
			processType: ProcessAttachingType.LifetimeScope,
			screen: screen,
			new NamedParameter("qrCodeString", qrCodeString));
	}

	public Staff ShowStaffChoise()
	{
		// The dialog reports its choice through setStaff. staff is read after ShowDialog returns
		// and stays null if the callback is never invoked.
		Staff staff = null;
		void setStaff(Staff x)
		{
			staff = x;
		}

		_dialogService.ShowDialog<NewPayStaffChoiceViewModel>(new NamedParameter("staffValue", (Action<Staff>)setStaff));

		return staff;
	}

	public void ShowNewPayWait(
		string title,
		string description,
		string cancelButtonText,
		Func<PayStatus> isComplete,
		Func<PayStatus> isForceComplete,
		Action onCancel,
		Action onComplete)
	{
		_dialogService.ShowDialog<NewPayWaitViewModel>(
			new NamedParameter("title", title),
			new NamedParameter("description", description),
			new NamedParameter("cancelButtonText", cancelButtonText),
			new NamedParameter("isComplete", isComplete),
			new NamedParameter("isForceComplete", isForceComplete),
			new NamedParameter("onCancel", onCancel),
			new NamedParameter("onComplete", onComplete));
	}

	public void ShowWaitPaymentDialog(IPurchaseService purchaseService, NewPayPaymentData paymentData)
	{
		// qrWindow is null when there is no guest screen, which is why the callbacks below use ?.
		var qrWindow = ShowGuestQr(paymentData.PayLink);

		// The unforced check reads the cached status, while the forced one always queries the
		// server.
		ShowNewPayWait(
			title: $"Ожидание оплаты гостя через NewPay",
			description: $"Если возникли проблемы с оплатой, нажмите на кнопку \"Отмена\" и предложите гостю другой способ оплаты.",
			cancelButtonText: "Отмена",
			isComplete: () => purchaseService.IsPaid(paymentData.SaleToken, false),
			isForceComplete: () => purchaseService.IsPaid(paymentData.SaleToken, true),
			onCancel: () =>
			{ 
				// Marks the caller's payment data as failed before cancelling, so the caller sees
				// the cancellation message.
				paymentData.Success = false;
				paymentData.ErrorMessage = "Оплата была отменена.";
				purchaseService.CancelPay();

				qrWindow?.SetCancelStateCommand.Execute().RunAsync(CancellationToken.None);
			},
			onComplete: () =>
			{
				qrWindow?.SetPaidStateCommand.Execute().RunAsync(CancellationToken.None);
			});
	}
}
