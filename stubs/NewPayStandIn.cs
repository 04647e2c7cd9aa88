// Stand-in for the NewPay service, which can't be reached here: one in-process service that keeps its sales in
// memory, behind the client interfaces of Clients.NewPay. Staff and POS lists come from newpay_data.json beside
// the host. The guest's side of a sale is GuestAnswer.
using Clients.NewPay.Enums;
using Clients.NewPay.Models;
using Clients.NewPay.Payment;
using Clients.NewPay.Pos;
using Clients.NewPay.StaffClient;
using Clients.NewPay.WebSocket;
using Newtonsoft.Json;
using Plugin.Sdk.Services;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Clients.NewPay
{
	public class NewPayStandIn(BaseConfigurationService<NewPayConfig> configurationService)
		: IPaymentClient, IStaffClient, IPosClient, INewPayWebSocketClient
	{
		private static readonly ConcurrentDictionary<string, Sale> Sales = new();

		private static readonly Lazy<ServiceData> Data = new(() => JsonConvert.DeserializeObject<ServiceData>(
			File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "newpay_data.json"))));

		private string _saleInProgress;
		private string _waitedSale;

		public static string LastSaleToken { get; private set; }

		public static bool GuestAnswer(string saleToken, bool pay)
		{
			if (saleToken == null || !Sales.TryGetValue(saleToken, out var sale) || sale.Status(DateTime.Now) != SaleStatus.Waiting)
			{
				return false;
			}

			sale.Paid = pay;
			sale.OnPay?.Invoke(new OnPayCallbackResponce { SaleToken = saleToken, Result = pay });
			return true;
		}

		public RestResponse<CreateSaleResponse> Create(decimal sum, List<OrderItem> items, List<Staff> staff) => Reply(config =>
		{
			var token = Guid.NewGuid().ToString("N");
			Sales[token] = new Sale(DateTime.Now.AddSeconds(config.PayLifetimeInSecond));
			LastSaleToken = _saleInProgress = token;
			return new CreateSaleResponse
			{
				SaleToken = token,
				QrKey = $"{config.Server}/pay/{token}",
				DataSocket = new DataSocket { WebWocketServer = config.Server },
			};
		});

		public void Cancel()
		{
			if (_saleInProgress != null && Sales.TryGetValue(_saleInProgress, out var sale) && sale.Paid == null)
			{
				sale.Paid = false;
			}
		}

		public RestResponse<BaseResponse> Return(string saleToken) => Reply(_ =>
		{
			if (!Sales.TryGetValue(saleToken, out var sale))
			{
				return new BaseResponse { Code = ResponseCode.Error, CodeError = ResponseCodeError.NotFoundSale };
			}

			if (sale.Status(DateTime.Now) == SaleStatus.Cancelled)
			{
				return new BaseResponse { Code = ResponseCode.Error, CodeError = ResponseCodeError.AlreadyCancelled };
			}

			sale.Paid = false;
			return new BaseResponse();
		});

		public RestResponse<CheckPaymentResponse> CheckPayment(string saleToken) => Reply(_ =>
			Sales.TryGetValue(saleToken, out var sale)
				? new CheckPaymentResponse { Result = sale.Paid == true, Status = sale.Status(DateTime.Now) == SaleStatus.Cancelled ? 1 : 0 }
				: new CheckPaymentResponse { Code = ResponseCode.Error, CodeError = ResponseCodeError.NotFoundSale });

		public RestResponse GetStaff()
		{
			var response = Reply(_ => Data.Value.Staff);
			response.Content = JsonConvert.SerializeObject(response.Data);
			return response;
		}

		public List<PosModel> GetPosList() => Reply(_ => Data.Value.Pos).Data;

		public void PaymentWaiting(string server, string saleToken, Action<OnPayCallbackResponce> onPay)
		{
			if (Sales.TryGetValue(saleToken, out var sale))
			{
				_waitedSale = saleToken;
				sale.OnPay = onPay;
			}
		}

		public void CloseConnection()
		{
			if (_waitedSale != null && Sales.TryGetValue(_waitedSale, out var sale))
			{
				sale.OnPay = null;
			}
		}

		/// <summary>Only a config with an API key and a user token is let in; else 401 with no data.</summary>
		private RestResponse<T> Reply<T>(Func<NewPayConfig, T> answer)
		{
			var config = configurationService.Load();
			var authorized = !string.IsNullOrEmpty(config.ApiKey) && !string.IsNullOrEmpty(config.UserToken);
			return new RestResponse<T>(new RestRequest())
			{
				StatusCode = authorized ? HttpStatusCode.OK : HttpStatusCode.Unauthorized,
				IsSuccessStatusCode = authorized,
				ResponseStatus = ResponseStatus.Completed,
				Data = authorized ? answer(config) : default,
			};
		}

		private enum SaleStatus
		{
			Waiting,
			Paid,
			Cancelled
		}

		private class Sale(DateTime expiresAt)
		{
			public bool? Paid { get; set; }
			public Action<OnPayCallbackResponce> OnPay { get; set; }

			/// <summary>A sale that nobody answered before it expired counts as cancelled.</summary>
			public SaleStatus Status(DateTime now) =>
				Paid == true ? SaleStatus.Paid : Paid == false || now > expiresAt ? SaleStatus.Cancelled : SaleStatus.Waiting;
		}

		private class ServiceData
		{
			public List<Staff> Staff { get; set; }
			public List<PosModel> Pos { get; set; }
		}
	}
}
