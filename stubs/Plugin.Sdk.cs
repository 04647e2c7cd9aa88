// Stand-in for the plug-in maker's SDK (Plugin.Sdk), which is not served anywhere: only the members this plug-in
// calls, written from its callers. DialogService.cs holds the rest.
using LazyCache;
using Plugin.Sdk.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Plugin.Sdk.Interfaces
{
	public interface IGeneralConstantsService
	{
		string ReleaseType { get; }
	}
}

namespace Plugin.Sdk.Services
{
	/// <summary>The release type that the build wrote into the plug-in's assembly, dev when it wrote none.</summary>
	public class GeneralConstantsService(Assembly pluginAssembly) : IGeneralConstantsService
	{
		public string ReleaseType { get; } = pluginAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(attribute => attribute.Key == "ReleaseType")?.Value ?? "dev";
	}

	/// <summary>
	/// An XML config: ConfigFileName in the host's folder for the plug-in, else BaseConfigFileName beside the
	/// plug-in, else the default. Get is the cached Load.
	/// </summary>
	public abstract class BaseConfigurationService<T>(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
	{
		private static readonly XmlSerializer Serializer = new(typeof(T));

		protected abstract string BaseConfigFileName { get; }

		protected abstract string ConfigFileName { get; }

		private string ConfigPath => Path.Combine(integrationService.ConfigsDirectory, ConfigFileName);

		protected abstract T GetDefaultConfig();

		public T Get() => appCache.GetOrAdd(typeof(T).FullName, Load);

		public virtual T Load()
		{
			var path = File.Exists(ConfigPath)
				? ConfigPath
				: Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), BaseConfigFileName);
			if (!File.Exists(path))
			{
				return GetDefaultConfig();
			}

			using var stream = File.OpenRead(path);
			return (T)Serializer.Deserialize(stream);
		}

		public void Save(T config)
		{
			Directory.CreateDirectory(integrationService.ConfigsDirectory);
			using (var stream = File.Create(ConfigPath))
			{
				Serializer.Serialize(stream, config);
			}

			appCache.Add(typeof(T).FullName, config);
			logger?.Information("Настройки сохранены в {Path}", ConfigPath);
		}
	}
}

namespace Plugin.Sdk.Wpf.Services
{
	public abstract class ResourceService
	{
		protected abstract string DarkThemeUri { get; }

		protected abstract string LightThemeUri { get; }

		protected abstract bool IsDarkTheme { get; }

		public Uri ThemeUri { get; private set; }

		public void Load()
		{
			ThemeUri = new Uri(IsDarkTheme ? DarkThemeUri : LightThemeUri, UriKind.Relative);
		}
	}
}

namespace Plugin.Sdk.Wpf.Enums
{
	public enum ProcessAttachingType
	{
		LifetimeScope
	}
}

namespace Plugin.Sdk.Wpf.ViewModels
{
	public class AppRouterScreen : IScreen
	{
		public RoutingState Router { get; } = new();

		public Window View { get; set; }
	}
}

namespace Plugin.Sdk.Wpf.Helpers
{
	public static class ScreenHelper
	{
		public static Screen GetScreen(Func<Screen, bool> predicate) => Screen.AllScreens.FirstOrDefault(predicate);
	}
}

namespace Plugin.Sdk.Wpf.Extensions
{
	public static class ViewManagerExtensions
	{
		public static bool CheckAdminPermission(this IViewManager viewManager)
		{
			var pin = viewManager.ShowInputPin("Введите пин-код администратора");
			return !string.IsNullOrEmpty(pin) && PluginContext.Operations.IsAdminPin(pin);
		}
	}
}
