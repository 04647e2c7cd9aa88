using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Plugin.App.Models;

/// <summary>
/// Selected notifies, so CashRegisterSelectionViewModel sees the cashier's choice.
/// </summary>
public partial class PosItem : ReactiveObject
{
	public string Name { get; set; }

	public string Key { get; set; }

	[Reactive]
	public partial bool Selected { get; set; }
}
