/*
 * Supplies light and dark theme resource dictionaries to the WPF resource base. IsDarkTheme reads
 * dark mode from the UI configuration on every access, and the constructor stores that config
 * before calling Load.
 */
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services;

public class SimpleResourceService : ResourceService
{
	private readonly BaseConfigurationService<UiConfig> _config;

	protected override string DarkThemeUri => "/Plugin;component/App/Wpf/Styles/Theme.Colors.Dark.xaml";

	protected override string LightThemeUri => "/Plugin;component/App/Wpf/Styles/Theme.Colors.Light.xaml";

	public SimpleResourceService(BaseConfigurationService<UiConfig> config)
	{
		_config = config;

		Load();
	}

	protected override bool IsDarkTheme => _config.Get().DarkMode;
}
