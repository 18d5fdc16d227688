using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using GerenteRuralDataServices.services;

namespace GerenteRuralDataServices
{
	/// <summary>
	/// Starts one WebServiceHost per service, each under its own path below the base address
	/// (appSettings "EnderecoBase"), and waits.
	/// </summary>
	public static class Program
	{
		private const long TamanhoMaximoDaMensagem = 64L * 1024 * 1024;

		public static void Main()
		{
			var enderecoBase = ConfigurationManager.AppSettings["EnderecoBase"];
			var hosts = Inicia(enderecoBase);

			foreach (var host in hosts)
			{
				foreach (var endereco in host.BaseAddresses)
				{
					Console.WriteLine("Serviço disponível em " + endereco);
				}
			}

			// Without stdin Console.ReadLine returns at once; wait for the process to be stopped.
			Thread.Sleep(Timeout.Infinite);
		}

		public static List<WebServiceHost> Inicia(string enderecoBase)
		{
			// The services read and write numbers in the Brazilian format (decimal comma).
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pt-BR");

			if (!enderecoBase.EndsWith("/"))
			{
				enderecoBase += "/";
			}

			var hosts = new List<WebServiceHost>();
			hosts.Add(AbreHost(typeof(ComprasAPIService), typeof(IComprasAPIService), enderecoBase));
			hosts.Add(AbreHost(typeof(VendasAPIService), typeof(IVendasAPIService), enderecoBase));
			hosts.Add(AbreHost(typeof(PackingAPIService), typeof(IPackingAPIService), enderecoBase));
			hosts.Add(AbreHost(typeof(MobileAPIService), typeof(IMobileAPIService), enderecoBase));
			return hosts;
		}

		private static WebServiceHost AbreHost(Type servico, Type contrato, string enderecoBase)
		{
			var host = new WebServiceHost(servico, new Uri(enderecoBase + servico.Name + "/"));
			var endpoint = host.AddServiceEndpoint(contrato, CriaBinding(), "");
			endpoint.Behaviors.Add(new WebHttpBehavior());
			host.Open();
			return host;
		}

		private static WebHttpBinding CriaBinding()
		{
			var binding = new WebHttpBinding();
			binding.MaxReceivedMessageSize = TamanhoMaximoDaMensagem;
			binding.MaxBufferSize = (int)TamanhoMaximoDaMensagem;
			binding.MaxBufferPoolSize = TamanhoMaximoDaMensagem;
			binding.ContentTypeMapper = new MapeadorRaw();
			return binding;
		}

		/// <summary>
		/// Every body is read raw, so the Stream parameters receive the JSON as sent
		/// (without it Mono tries to read a JSON body as a message and the process dies).
		/// </summary>
		private class MapeadorRaw : WebContentTypeMapper
		{
			public override WebContentFormat GetMessageFormatForContentType(string contentType)
			{
				return WebContentFormat.Raw;
			}
		}
	}
}
