/*
 * Fetches the staff list from the staff client and caches it under a single key for one minute. A
 * failed request or any exception yields an empty list that expires at once, so the next call asks
 * the server again.
 */
using Clients.NewPay.Models;
using Clients.NewPay.StaffClient;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Services.NewPay
{
	public class TipsService : ITipsService
	{
		private const string StaffCacheKey = "StaffList";

		private readonly IStaffClient _staffClient;
		private readonly IAppCache _appCache;
		private readonly ILogger _logger;

		public TipsService(IStaffClient staffClient, IAppCache appCache, ILogger logger)
		{
			_staffClient = staffClient;
			_appCache = appCache;
			_logger = logger;
		}

		public List<Staff> GetStaffList()
		{
			return _appCache.GetOrAdd(
				key: StaffCacheKey,
				addItemFactory: cacheEntry =>
				{
					// Expiry starts at now, so an empty list from a failure or exception is not
					// kept. Only a parsed response extends it to one minute, and that includes an
					// empty parsed list.
					cacheEntry.AbsoluteExpiration = DateTimeOffset.Now;

					try
					{
						var response = _staffClient.GetStaff();
						if (!response.IsSuccessful)
						{
							return new List<Staff>();
						}

						var staffList = JsonConvert.DeserializeObject<List<Staff>>(response.Content);
						if (!staffList.Any())
						{
							_logger.Information("Список стафа пришел пустой");
						}

						cacheEntry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
						return staffList;
					}
					catch (Exception e)
					{
						_logger.Error(e, "Произошла ошибка при получении списка сотрудников", e.Message);
						return new List<Staff>();
					}
				});

		}
	}
}
