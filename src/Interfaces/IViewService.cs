/*
 * Opens the plug-in's dialogs: the two settings windows, the guest's QR screen, the staff choice
 * and the payment waits.
 */
using Clients.NewPay.Models;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Wpf.ViewModels;
using Resto.Front.Api.UI;
using System;

namespace Plugin.App.Interfaces;

public interface IViewService
{
	void ShowNewPayActionDialog(Action action);

	void ShowNewPayConfiguratorDialog(IViewManager viewManager);

	void ShowUiConfiguratorDialog(IViewManager viewManager);

	GuestQrViewModel ShowGuestQr(string qrCodeString);

	Staff ShowStaffChoise();

	/// <summary>
	/// Its parameters match those of NewPayWaitViewModel's constructor that follow the logger and
	/// screen.
	/// </summary>
	void ShowNewPayWait(string title, string description, string cancelButtonText, Func<PayStatus> isComplete, Func<PayStatus> isForceComplete, Action onCancel, Action onComplete);

	void ShowWaitPaymentDialog(IPurchaseService purchaseService, NewPayPaymentData paymentData);
}
