using Clients.NewPay.Models;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Services.NewPay
{
	/// <summary>
	/// The NewPay payment system of the host. A failed or cancelled payment throws, so the host keeps the order
	/// unpaid; a paid one leaves its NewPayCustomData, as JSON, with the payment for the return.
	/// </summary>
	public class NewPayPaymentProcessor : IPaymentProcessor
	{
		private readonly BaseConfigurationService<NewPayConfig> _configurationService;
		private readonly IPurchaseService _purchaseService;
		private readonly IViewService _viewService;

		public NewPayPaymentProcessor(BaseConfigurationService<NewPayConfig> configurationService, IPurchaseService purchaseService, IViewService viewService)
		{
			_configurationService = configurationService;
			_purchaseService = purchaseService;
			_viewService = viewService;
		}

		public string PaymentSystemKey => "NewPay";

		public void Pay(decimal sum, IOrder order, PaymentDataContext context)
		{
			Staff staff = null;
			if (_configurationService.Load().TipsActivated == true)
			{
				// The dialog gives no staff when the cashier closes it without Continue.
				staff = _viewService.ShowStaffChoise() ?? throw new PaymentActionCancelledException();
			}

			var paymentData = _purchaseService.CreateAndGetPayData(sum, order.Items, staff);
			if (paymentData.Success)
			{
				_viewService.ShowWaitPaymentDialog(_purchaseService, paymentData);
			}

			if (!paymentData.Success)
			{
				throw new PaymentActionFailedException(paymentData.ErrorMessage);
			}

			context.CustomData = JsonConvert.SerializeObject(new NewPayCustomData
			{
				SaleToken = paymentData.SaleToken,
				PayLink = paymentData.PayLink,
				PayType = PayType.Qr,
			});
		}

		public void ReturnPayment(decimal sum, PaymentDataContext context)
		{
			var customData = JsonConvert.DeserializeObject<NewPayCustomData>(context.CustomData);
			var result = _purchaseService.CancelPay(customData.SaleToken);
			if (!result.Success)
			{
				throw new PaymentActionFailedException(result.ErrorMessage);
			}
		}
	}
}
