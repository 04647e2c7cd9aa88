/*
 * Operations on a NewPay sale: create it for an order's sum, items and optional staff member,
 * check its payment status, cancel it.
 */
using Clients.NewPay.Models;
using Plugin.App.Enums;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;

namespace Plugin.App.Interfaces;

public interface IPurchaseService
{
	NewPayPaymentData CreateAndGetPayData(decimal cost, IReadOnlyCollection<IOrderRootItem> items, Staff staff = null);

	void CancelPay();

	NewPayPaymentData CancelPay(string saleToken);

	PayStatus IsPaid(string saleToken, bool force);
}
