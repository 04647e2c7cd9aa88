/*
 * Loads the payment service settings through the shared configuration base, which works from the
 * base and user XML files named below. Load first fills in a missing API key based on the release
 * type. If the tips flag was never set, it then turns tips on and saves. GetDefaultConfig supplies
 * the starting values.
 */
using Clients.NewPay.Models;
using LazyCache;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using System;

namespace Plugin.App.Services.Configs;

public sealed class NewPayConfigurationService : BaseConfigurationService<NewPayConfig>
{
	private readonly IGeneralConstantsService _constantsService;

	public NewPayConfigurationService(IGeneralConstantsService constantsService, IPluginIntegrationService integrationService, IAppCache appCache)
		: base(integrationService, appCache, null)
	{
		_constantsService = constantsService;
	}

	protected override string BaseConfigFileName => "base.newpay_config.xml";

	protected override string ConfigFileName => "newpay_config.xml";

	public override NewPayConfig Load()
	{
		// The key is filled before the tips check, so the Save below also stores any key that
		// SetApiKey added.
		var config = SetApiKey(base.Load());
		if (!config.TipsActivated.HasValue)
		{
			config.TipsActivated = true;
			Save(config);
		}

		return config;
	}

	protected override NewPayConfig GetDefaultConfig()
	{
		// The payment lifetime defaults to 10 minutes, which is 600 seconds.
		return new NewPayConfig
		{
			Server = "https://newpayb2b.pro",
			ApiKey = string.Empty,
			UserToken = string.Empty,
			PosKey = string.Empty,
			PayLifetimeInSecond = (int)TimeSpan.FromMinutes(10).TotalSeconds,
			TipsActivated = true
		};
	}

	private NewPayConfig SetApiKey(NewPayConfig config)
	{
		// Without a user token, no key is filled in.
		if (string.IsNullOrWhiteSpace(config.UserToken))
		{
			return config;
		}

		// An existing key is never replaced. Release types are matched case-insensitively, and any
		// type other than these three leaves the key blank.
		if (string.IsNullOrWhiteSpace(config.ApiKey))
		{
			if (_constantsService.ReleaseType.Equals("dev", StringComparison.OrdinalIgnoreCase))
			{
				config.ApiKey = "<DEV_API_KEY>";
			}
			else if (_constantsService.ReleaseType.Equals("market", StringComparison.OrdinalIgnoreCase))
			{
				config.ApiKey = "<MARKET_API_KEY>";
			}
			else if (_constantsService.ReleaseType.Equals("official", StringComparison.OrdinalIgnoreCase))
			{
				config.ApiKey = "<OFFICIAL_API_KEY>";
			}
		}

		return config;
	}
}
