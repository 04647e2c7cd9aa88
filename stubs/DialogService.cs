// Stand-in for the SDK's dialog service (Plugin.Sdk), which is not served anywhere: each dialog gets a window on an
// STA thread of its own, showing the view of its Router's current view model.
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Screen = System.Windows.Forms.Screen;

namespace Plugin.Sdk.Wpf.Interfaces
{
	public interface IDialogService
	{
		void ShowDialog<T>(params Parameter[] parameters) where T : class, IRoutableViewModel;

		T Show<T>(ProcessAttachingType processType, Screen screen, params Parameter[] parameters) where T : class, IRoutableViewModel;

		void ShowNotification(string title, string text, string buttonText);
	}

	public class DialogService(ILifetimeScope scope, ResourceService resourceService) : IDialogService
	{
		public void ShowDialog<T>(params Parameter[] parameters) where T : class, IRoutableViewModel => Open<T>(null, parameters).Wait();

		public T Show<T>(ProcessAttachingType processType, Screen screen, params Parameter[] parameters) where T : class, IRoutableViewModel =>
			Open<T>(screen, parameters).ViewModel;

		public void ShowNotification(string title, string text, string buttonText)
		{
			RunOnStaThread(() =>
			{
				var window = NewWindow();
				var button = new Button { Content = buttonText, IsDefault = true };
				button.Click += (_, _) => window.Close();
				window.Content = new StackPanel { Margin = new Thickness(24), Children = { new TextBlock { Text = title, FontSize = 18 }, new TextBlock { Text = text }, button } };
				window.ShowDialog();
			}, null)();
		}

		private (T ViewModel, Action Wait) Open<T>(Screen screen, Parameter[] parameters) where T : class, IRoutableViewModel
		{
			T viewModel = null;
			var ready = new ManualResetEventSlim();
			var wait = RunOnStaThread(() => ShowWindow<T>(screen, parameters, created =>
			{
				viewModel = created;
				ready.Set();
			}), ready);
			ready.Wait();
			if (viewModel == null)
			{
				wait();
			}

			return (viewModel, wait);
		}

		private void ShowWindow<T>(Screen screen, Parameter[] parameters, Action<T> created) where T : class, IRoutableViewModel
		{
			using var lifetimeScope = scope.BeginLifetimeScope();
			var window = NewWindow();
			var routerScreen = new AppRouterScreen { View = window };
			if (screen != null)
			{
				window.WindowStartupLocation = WindowStartupLocation.Manual;
				window.Left = screen.Bounds.Left;
				window.Top = screen.Bounds.Top;
				window.WindowState = WindowState.Maximized;
			}

			routerScreen.Router.CurrentViewModel.Subscribe(viewModel => window.Dispatcher.Invoke(() => window.Content = ViewFor(viewModel)));
			var viewModel = lifetimeScope.Resolve<T>(parameters.Append(new TypedParameter(typeof(IScreen), routerScreen)));
			routerScreen.Router.Navigate.Execute(viewModel).Subscribe();
			created(viewModel);
			window.ShowDialog();
		}

		private Window NewWindow()
		{
			var window = new Window
			{
				WindowStyle = WindowStyle.None,
				SizeToContent = SizeToContent.WidthAndHeight,
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				Topmost = true,
			};
			window.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(resourceService.ThemeUri));
			window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
			window.SetResourceReference(Control.ForegroundProperty, "ForegroundBrush");
			return window;
		}

		/// <summary>
		/// The view of A.ViewModels.XViewModel is A/Views/XView.xaml in its assembly, A starting below the assembly's
		/// name. The view model's Load or LoadConfig command runs when its view opens.
		/// </summary>
		private static FrameworkElement ViewFor(IRoutableViewModel viewModel)
		{
			if (viewModel == null)
			{
				return null;
			}

			var type = viewModel.GetType();
			var assemblyName = type.Assembly.GetName().Name;
			var path = type.FullName.Substring(assemblyName.Length + 1).Replace("ViewModel", "View").Replace('.', '/');
			var view = (FrameworkElement)Application.LoadComponent(new Uri($"/{assemblyName};component/{path}.xaml", UriKind.Relative));
			view.DataContext = viewModel;
			foreach (var command in new[] { "LoadCommand", "LoadConfigCommand" })
			{
				(type.GetProperty(command)?.GetValue(viewModel) as ICommand)?.Execute(null);
			}

			return view;
		}

		private static Action RunOnStaThread(Action action, ManualResetEventSlim ready)
		{
			Exception error = null;
			var thread = new Thread(() =>
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					error = e;
				}
				finally
				{
					ready?.Set();
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			return () =>
			{
				thread.Join();
				if (error != null)
				{
					throw error;
				}
			};
		}
	}
}
