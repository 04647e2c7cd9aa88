// Stand-in for the POS host program, which can't be had here: it sets the plug-in context, creates the plug-in
// as the host does and reads the cashier's commands from the console.
using Clients.NewPay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading.Tasks;

namespace Host
{
	public class HostStandIn(string configsDirectory, string adminPin) : IPluginIntegrationService, IOperationService, IViewManager
	{
		public string ConfigsDirectory => configsDirectory;
		public List<(string Caption, Action<IViewManager> OnClick)> Buttons { get; } = new();
		public List<IPaymentProcessor> PaymentSystems { get; } = new();

		public IFrontPlugin LoadPlugin(Assembly assembly)
		{
			PluginContext.Integration = this;
			PluginContext.Operations = this;
			return (IFrontPlugin)Activator.CreateInstance(assembly.GetExportedTypes().First(typeof(IFrontPlugin).IsAssignableFrom));
		}

		public IDisposable AddButton(string caption, Action<IViewManager> onClick)
		{
			Buttons.Add((caption, onClick));
			return Disposable.Create(() => Buttons.Remove((caption, onClick)));
		}

		public IDisposable RegisterPaymentSystem(IPaymentProcessor processor)
		{
			PaymentSystems.Add(processor);
			return Disposable.Create(() => PaymentSystems.Remove(processor));
		}

		public bool IsAdminPin(string pin) => pin == adminPin;

		public string ShowInputPin(string caption)
		{
			Console.Write($"{caption}: ");
			return Console.ReadLine();
		}
	}

	public class Product(string name, decimal price) : IProduct
	{
		public string Name => name;
		public decimal Price => price;
	}

	public class ProductItem(IProduct product, decimal amount) : IOrderProductItem
	{
		public IProduct Product => product;
		public decimal Amount => amount;
		public decimal Price => product.Price;
	}

	public class Order(params IOrderRootItem[] items) : IOrder
	{
		public IReadOnlyList<IOrderRootItem> Items => items;
	}

	internal static class Program
	{
		private static void Main()
		{
			var folder = AppDomain.CurrentDomain.BaseDirectory;
			var host = new HostStandIn(Path.Combine(folder, "PluginConfigs"), ConfigurationManager.AppSettings["AdminPin"]);
			using var plugin = host.LoadPlugin(Assembly.LoadFrom(Path.Combine(folder, "Plugin.dll")));
			var processor = host.PaymentSystems.Single();
			Console.WriteLine($"Платёжная система {processor.PaymentSystemKey} зарегистрирована.");
			host.Buttons.ForEach(button => Console.WriteLine($"button {host.Buttons.IndexOf(button) + 1}: {button.Caption}"));
			Console.WriteLine("pay NAME PRICE AMOUNT[; ...] | return | button N | guest pay | guest decline | quit");
			(decimal Sum, PaymentDataContext Context) last = default;
			for (string line; (line = Console.ReadLine()) != null && line != "quit";)
			{
				var words = line.Split(' ');
				Report(() =>
				{
					switch (words[0])
					{
						case "pay":
							var order = new Order(line.Substring(4).Split(';').Select(item => item.Trim().Split(' '))
								.Select(item => new ProductItem(new Product(item[0], decimal.Parse(item[1])), decimal.Parse(item[2]))).ToArray());
							var sum = order.Items.Cast<ProductItem>().Sum(item => item.Price * item.Amount);
							Task.Run(() => Report(() =>
							{
								var context = new PaymentDataContext();
								processor.Pay(sum, order, context);
								last = (sum, context);
								return $"Оплата принята: {context.CustomData}";
							}));
							return "Оплата начата.";
						case "return":
							processor.ReturnPayment(last.Sum, last.Context ?? throw new InvalidOperationException("Нет принятой оплаты."));
							return "Возврат выполнен.";
						case "button":
							host.Buttons[int.Parse(words[1]) - 1].OnClick(host);
							return "Готово.";
						case "guest":
							return NewPayStandIn.GuestAnswer(NewPayStandIn.LastSaleToken, words[1] == "pay") ? "Гость ответил." : "Нет продажи, ждущей гостя.";
						default:
							return "Неизвестная команда.";
					}
				});
			}
		}

		/// <summary>Prints what the action returns, or why it was refused.</summary>
		private static void Report(Func<string> action)
		{
			try
			{
				Console.WriteLine(action());
			}
			catch (PaymentActionCancelledException)
			{
				Console.WriteLine("Оплата прервана.");
			}
			catch (Exception e)
			{
				Console.WriteLine($"Отказ: {e.Message}");
			}
		}
	}
}
