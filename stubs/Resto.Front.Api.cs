// Stand-in for the POS host's plug-in API (Resto.Front.Api), which can't be had here: only the members this
// plug-in calls, written from its callers.
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api
{
	public interface IFrontPlugin : IDisposable
	{
	}

	public static class PluginContext
	{
		public static IPluginIntegrationService Integration { get; set; }
		public static IOperationService Operations { get; set; }
	}

	public interface IPluginIntegrationService
	{
		string ConfigsDirectory { get; }
		IDisposable AddButton(string caption, Action<IViewManager> onClick);
	}

	public interface IOperationService
	{
		IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
		bool IsAdminPin(string pin);
	}

	/// <summary>Data the host stores with one payment; CustomData belongs to the payment system.</summary>
	public class PaymentDataContext
	{
		public string CustomData { get; set; }
	}

	public interface IPaymentProcessor
	{
		string PaymentSystemKey { get; }
		void Pay(decimal sum, IOrder order, PaymentDataContext context);
		void ReturnPayment(decimal sum, PaymentDataContext context);
	}

	public class PaymentActionFailedException(string message) : Exception(message);
	public class PaymentActionCancelledException() : Exception;
}

namespace Resto.Front.Api.UI
{
	public interface IViewManager
	{
		string ShowInputPin(string caption);
	}
}

namespace Resto.Front.Api.Data.Orders
{
	public interface IOrder
	{
		IReadOnlyList<IOrderRootItem> Items { get; }
	}

	public interface IOrderRootItem
	{
	}

	public interface IProduct
	{
		string Name { get; }
		decimal Price { get; }
	}

	public interface IOrderServiceItem : IOrderRootItem
	{
		IProduct Service { get; }
		decimal Price { get; }
	}

	public interface IOrderProductItem : IOrderRootItem
	{
		IProduct Product { get; }
		decimal Amount { get; }
		decimal Price { get; }
	}

	public interface IOrderCompoundItemComponent
	{
		IProduct Product { get; }
		decimal Price { get; }
		IReadOnlyList<IOrderModifierItem> Modifiers { get; }
	}

	public interface IOrderModifierItem
	{
		decimal ResultSum { get; }
	}

	public interface IModifier
	{
		IProduct Product { get; }
	}

	public interface IGroupModifier
	{
		IReadOnlyList<IModifier> Items { get; }
	}

	public interface IOrderCompoundItem : IOrderRootItem
	{
		decimal Amount { get; }
		IOrderCompoundItemComponent PrimaryComponent { get; }
		IOrderCompoundItemComponent SecondaryComponent { get; }
		IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
		IReadOnlyList<IGroupModifier> AvailableCommonGroupModifiers { get; }
		IReadOnlyList<IModifier> AvailableCommonSimpleModifiers { get; }
		IReadOnlyList<IGroupModifier> AvailableComponentGroupModifiers { get; }
		IReadOnlyList<IModifier> AvailableComponentSimpleModifiers { get; }
	}
}
