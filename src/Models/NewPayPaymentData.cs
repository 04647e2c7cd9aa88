/*
 * Result of a payment call: sale token, pay link, success flag and error message.
 */
namespace Plugin.App.Models;

public class NewPayPaymentData
{
	public string SaleToken { get; set; }

	public string PayLink { get; set; }

	public bool Success { get; set; }

	public string ErrorMessage { get; set; }
}
