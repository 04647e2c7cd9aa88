// Stand-in for the NewPay service's client library (Clients.NewPay), which is not served: its models and the
// interfaces of its clients, written from their callers. NewPayStandIn.cs stands in for the service behind them.
using Clients.NewPay.Enums;
using Clients.NewPay.Models;
using RestSharp;
using System;
using System.Collections.Generic;

namespace Clients.NewPay.Enums
{
	public enum ResponseCode
	{
		Success,
		Error
	}

	public enum ResponseCodeError
	{
		Success,
		NotFoundSale,
		AlreadyCancelled
	}
}

namespace Clients.NewPay.Models
{
	public class NewPayConfig
	{
		public string Server { get; set; }
		public string ApiKey { get; set; }
		public string UserToken { get; set; }
		public string PosKey { get; set; }
		public int PayLifetimeInSecond { get; set; }
		public bool? TipsActivated { get; set; }
	}

	public class Staff
	{
		public string Name { get; set; }
	}

	public class PosModel
	{
		public string PosName { get; set; }
		public string PosKey { get; set; }
	}

	public class OrderItem
	{
		public string Title { get; set; }
		public decimal Amount { get; set; }
		public decimal Price { get; set; }
	}

	public class BaseResponse
	{
		public ResponseCode Code { get; set; }
		public ResponseCodeError CodeError { get; set; }
	}

	public class DataSocket
	{
		public string WebWocketServer { get; set; }
	}

	public class CreateSaleResponse : BaseResponse
	{
		public string SaleToken { get; set; }
		public string QrKey { get; set; }
		public DataSocket DataSocket { get; set; }
	}

	/// <summary>Result true: paid. Result false: Status 1 cancelled or expired, Status 0 waiting.</summary>
	public class CheckPaymentResponse : BaseResponse
	{
		public bool? Result { get; set; }
		public int Status { get; set; }
	}

	public class OnPayCallbackResponce
	{
		public string SaleToken { get; set; }
		public bool? Result { get; set; }
	}
}

namespace Clients.NewPay.Payment
{
	public interface IPaymentClient
	{
		RestResponse<CreateSaleResponse> Create(decimal sum, List<OrderItem> items, List<Staff> staff);
		/// <summary>Cancels the sale in progress: the last one this client created.</summary>
		void Cancel();
		RestResponse<BaseResponse> Return(string saleToken);
		RestResponse<CheckPaymentResponse> CheckPayment(string saleToken);
	}
}

namespace Clients.NewPay.WebSocket
{
	public interface INewPayWebSocketClient
	{
		void PaymentWaiting(string server, string saleToken, Action<OnPayCallbackResponce> onPay);
		void CloseConnection();
	}
}

namespace Clients.NewPay.StaffClient
{
	public interface IStaffClient
	{
		RestResponse GetStaff();
	}
}

namespace Clients.NewPay.Pos
{
	public interface IPosClient
	{
		List<PosModel> GetPosList();
	}
}
