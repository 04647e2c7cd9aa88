/*
 * Payment method stored with a NewPay payment; only Qr exists.
 */
namespace Plugin.App.Enums;

public enum PayType
{
	Qr
}
