/*
 * Persists UI settings through the shared configuration base using a base and a user XML file. In
 * the defaults, dark mode and the speech template start switched on.
 */
using LazyCache;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services.Configs;

public sealed class UiConfigurationService : BaseConfigurationService<UiConfig>
{
	public UiConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
		: base(integrationService, appCache, logger)
	{
	}

	protected override string BaseConfigFileName => "base.ui_config.xml";

	protected override string ConfigFileName => "ui_config.xml";

	protected override UiConfig GetDefaultConfig()
	{
		return new UiConfig
		{
			DarkMode = true,
			EnableSpeechTemplate = true
		};
	}
}
