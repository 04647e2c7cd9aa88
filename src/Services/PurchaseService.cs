/*
 * Drives one payment through the payment client: creating a sale from the order lines, waiting for
 * payment, cancelling and returning it. IsPaid and the socket callback share the cache key
 * "PayCallback {saleToken}". From OS 6.2 on, OnPay writes the socket result there and IsPaid reads
 * it. On older systems IsPaid polls the server and caches each answer. Failures are reported as
 * NewPayPaymentData with Success false and a user message, or as a PayStatus.
 */
using Clients.NewPay.Enums;
using Clients.NewPay.Models;
using Clients.NewPay.Payment;
using Clients.NewPay.WebSocket;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;
using Serilog;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Services
{
	public class PurchaseService : IPurchaseService
	{
		private readonly IPaymentClient _paymentClient;
		private readonly IAppCache _appCache;
		private readonly ILogger _logger;
		private readonly INewPayWebSocketClient _webSocketClient;

		public PurchaseService(IPaymentClient paymentClient, IAppCache appCache, ILogger logger, INewPayWebSocketClient webSocketClient)
		{
			_paymentClient = paymentClient;
			_webSocketClient = webSocketClient;
			_appCache = appCache;
			_logger = logger;
		}

		public NewPayPaymentData CreateAndGetPayData(Decimal cost, IReadOnlyCollection<IOrderRootItem> items, Staff staff = null)
		{
			// The staff list always has exactly one element, which is null when no staff is
			// passed.
			var responce = _paymentClient.Create(cost, GetItemsFromOrder(items), new List<Staff> { staff });
			// Checks run from transport to content. Status code 0 gets the network message; an
			// HTTP failure, a non-success code or an empty QR key get the generic error.
			if (responce.StatusCode == 0)
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Неудалось получить доступ к сервису.\nПроверьте доступ к сети интернет.",
				};
			}

			if (!responce.IsSuccessStatusCode)
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Система NewPay ответила ошибкой попробуйте еще раз.",
				};
			}

			if (responce.Data?.Code != ResponseCode.Success)
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Система NewPay ответила ошибкой попробуйте еще раз.",
				};
			}

			if (string.IsNullOrEmpty(responce.Data?.QrKey))
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Система NewPay ответила ошибкой попробуйте еще раз.",
				};
			}

			var osVersion = Environment.OSVersion.Version;
			_logger.Information("[OS version] minor: {minor}, major: {major}", osVersion.Minor, osVersion.Major);

			// The live socket wait starts only from OS version 6.2 on.
			// IsPaid tests the opposite condition to choose polling, so keep the two checks in
			// step.
			if (osVersion >= new Version(6, 2))
			{
				// OnPay runs later from the socket and stores the result where IsPaid looks for
				// it.
				_webSocketClient.PaymentWaiting(
					responce.Data.DataSocket.WebWocketServer,
					responce.Data.SaleToken,
					OnPay);
			}

			// QrKey becomes PayLink, the string the guest QR window displays.
			return new NewPayPaymentData()
			{
				SaleToken = responce.Data.SaleToken,
				PayLink = responce.Data.QrKey,
				Success = true,
			};
		}

		public void CancelPay()
		{
			// Closes the socket wait, then cancels through the payment client; no sale token is
			// involved.
			_webSocketClient.CloseConnection();
			_paymentClient.Cancel();
		}

		public NewPayPaymentData CancelPay(string saleToken)
		{
			// AlreadyCancelled and NotFoundSale are only logged and count as success, so repeating
			// a return succeeds; in those two cases Code is not checked. Any other non-success
			// error code, or a missing Data, fails.
			var responce = _paymentClient.Return(saleToken);
			if (responce.StatusCode == 0)
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Неудалось получить доступ к сервису.\nПроверьте доступ к сети интернет.",
				};
			}

			if (!responce.IsSuccessStatusCode)
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Система NewPay ответила ошибкой попробуйте еще раз.",
				};
			}

			if (responce.Data?.CodeError == ResponseCodeError.AlreadyCancelled)
			{
				_logger.Information("Операция уже в статусе возврата.");
			}
			else if (responce.Data?.CodeError == ResponseCodeError.NotFoundSale)
			{
				_logger.Information("Операция не найдена.");
			}
			else if (responce.Data?.CodeError != ResponseCodeError.Success)
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Система NewPay ответила ошибкой попробуйте еще раз.",
				};
			}
			else if (responce.Data?.Code != ResponseCode.Success)
			{
				return new NewPayPaymentData
				{
					Success = false,
					ErrorMessage = "Система NewPay ответила ошибкой попробуйте еще раз.",
				};
			}

			_logger.Information("{SaleToken} {Tag}", saleToken, "Cancel");
			return new NewPayPaymentData
			{
				Success = true,
			};
		}
		/// <summary>
		/// With force set, the cache is bypassed and the server is asked. Otherwise the per-sale
		/// cache entry answers. On a miss before OS 6.2, the server is polled and the answer is
		/// held for 5 seconds, so polling happens at most every 5 seconds. From 6.2 on, NotPaid is
		/// held for only 100 ms, so OnPay's stored result is soon read instead.
		/// </summary>
		public PayStatus IsPaid(string saleToken, bool force)
		{
			if (force)
			{
				return ForcePaidCheck(saleToken);
			}

			return _appCache.GetOrAdd(
				key: $"PayCallback {saleToken}",
				addItemFactory: options =>
				{
					var osVersion = Environment.OSVersion.Version;
					if (osVersion < new Version(6, 2))
					{
						options.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(5);
						return ForcePaidCheck(saleToken);
					}
					else
					{
						options.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(100);
						return PayStatus.NotPaid;
					}
				});
		}

		/// <summary>
		/// Any transport, HTTP or error-code failure, including a missing Data, maps to
		/// NoConnection, so Data is set past these checks. Result false with Status 1 means
		/// Cancelled. False with another Status, or null, means NotPaid. Only true means Paid.
		/// </summary>
		private PayStatus ForcePaidCheck(string saleToken)
		{
			var response = _paymentClient.CheckPayment(saleToken);
			if (response.StatusCode == 0)
			{
				return PayStatus.NoConnection;
			}

			if (!response.IsSuccessStatusCode)
			{
				return PayStatus.NoConnection;
			}

			if (response.Data?.CodeError != ResponseCodeError.Success)
			{
				return PayStatus.NoConnection;
			}

			if (response.Data?.Code != ResponseCode.Success)
			{
				return PayStatus.NoConnection;
			}

			if (response.Data?.Result == false && response.Data.Status == 1)
			{
				return PayStatus.Cancelled;
			}

			if (response.Data.Result != true)
			{
				return PayStatus.NotPaid;
			}

			return PayStatus.Paid;
		}

		/// <summary>
		/// Maps the socket result: false is Cancelled, true is Paid and null is NotPaid.
		/// </summary>
		private void OnPay(OnPayCallbackResponce responce)
		{
			PayStatus result;
			if (responce.Result == false)
			{
				result = PayStatus.Cancelled;
			}
			else if (responce.Result == true)
			{
				result = PayStatus.Paid;
			}
			else
			{
				result = PayStatus.NotPaid;
			}

			// Writes under the key IsPaid reads, replacing any short-lived NotPaid entry.
			_appCache.Add($"PayCallback {responce.SaleToken}", result);
		}

		/// <summary>
		/// Builds the line list sent with a sale, and service items count as one unit. Unknown item
		/// kinds and items with no name get an empty title and are dropped by the Where filter. Any
		/// exception gives an empty list, so the sale is then created without lines.
		/// </summary>
		private List<OrderItem> GetItemsFromOrder(IReadOnlyCollection<IOrderRootItem> items)
		{
			try
			{
				return items
					.Select(item =>
					{
						if (item is IOrderServiceItem pseudoProduct)
						{
							return new OrderItem()
							{
								Amount = 1,
								Price = pseudoProduct.Price,
								Title = pseudoProduct?.Service?.Name ?? string.Empty,
							};
						}

						if (item is IOrderProductItem productItem)
						{
							return new OrderItem()
							{
								Amount = productItem.Amount,
								Price = productItem.Price,
								Title = productItem?.Product?.Name ?? string.Empty,
							};
						}

						if (item is IOrderCompoundItem compoundItem)
						{
							// Price is both component prices plus the chosen modifiers' sums. Absent
							// collections and null prices count as 0, e.g. 300 + 200 + 50 = 550.
							var summCost = compoundItem.PrimaryComponent?.Price ?? 0;
							summCost += compoundItem.SecondaryComponent?.Price ?? 0;
							summCost += compoundItem.CommonModifiers?.Sum(modifier => modifier.ResultSum) ?? 0;
							summCost += compoundItem.PrimaryComponent?.Modifiers?.Sum(modifier => modifier.ResultSum) ?? 0;
							summCost += compoundItem.SecondaryComponent?.Modifiers?.Sum(modifier => modifier.ResultSum) ?? 0;

							return new OrderItem()
							{
								Amount = compoundItem.Amount,
								Price = summCost,
								Title = compoundItem.PrimaryComponent?.Product?.Name ?? string.Empty,
							};
						}

						return new OrderItem()
						{
							Title = string.Empty,
						};
					})
					.Where(item => item.Title != string.Empty)
					.ToList();
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
				return new List<OrderItem>();
			}
		}
	}
}
