/*
 * States a sale check reports; the wait dialog keeps waiting on NotPaid.
 */
namespace Plugin.App.Enums;

public enum PayStatus
{
	NotPaid,
	Paid,
	Cancelled,
	NoConnection
}
