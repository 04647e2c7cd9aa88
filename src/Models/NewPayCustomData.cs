/*
 * Holds a sale token, pay link and pay type together.
 */
using Plugin.App.Enums;

namespace Plugin.App.Models;

public class NewPayCustomData
{
	public string SaleToken { get; set; }

	public string PayLink { get; set; }

	public PayType PayType { get; set; }
}
