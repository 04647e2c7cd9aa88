// Stand-in for the SDK's dialog service (Plugin.Sdk), which is not served anywhere.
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
}
