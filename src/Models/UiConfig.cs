/*
 * Interface settings the interface configurator loads and saves.
 */
namespace Plugin.App.Models;

public class UiConfig
{
	public bool DarkMode { get; set; }

	public bool EnableSpeechTemplate { get; set; }
}
