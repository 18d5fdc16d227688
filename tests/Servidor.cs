using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using DataAccess.Context;
using Domain.Administracao;
using GerenteRuralDataServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests
{
	/// <summary>Starts the four hosts in-process, as Program does, and calls them over HTTP.</summary>
	public static class Servidor
	{
		private static readonly HttpClient cliente = new HttpClient();
		private static string enderecoBase;

		public static string Pasta { get; private set; }

		public static void Inicia()
		{
			lock (cliente)
			{
				if (enderecoBase != null) return;
				Pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados-dos-testes");
				if (Directory.Exists(Pasta)) Directory.Delete(Pasta, true);
				AppDataContext.Parameters.PastaDeDados = Path.Combine(Pasta, "dados");
				AppDataContext.Parameters.CaminhoArquivosNFe = Path.Combine(Pasta, "nfe");
				TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
				ouvinte.Start();
				int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
				ouvinte.Stop();
				enderecoBase = $"http://127.0.0.1:{porta}/";
				Program.Inicia(enderecoBase);
			}
		}

		/// <summary>Writes the database file (table = class name) and makes the next request read it.</summary>
		public static void Semeia(string banco, Dictionary<string, object[]> tabelas)
		{
			Inicia();
			Directory.CreateDirectory(AppDataContext.Parameters.PastaDeDados);
			File.WriteAllText(Path.Combine(AppDataContext.Parameters.PastaDeDados, banco + ".json"), JsonConvert.SerializeObject(tabelas));
			BancoDeDados.Fecha(banco);
		}

		/// <summary>Reads a table of the database file as the program left it.</summary>
		public static JArray Tabela(string banco, string tabela)
		{
			JObject tabelas = JObject.Parse(File.ReadAllText(Path.Combine(AppDataContext.Parameters.PastaDeDados, banco + ".json")));
			return tabelas[tabela] as JArray ?? new JArray();
		}

		public static string NovaSessao(string banco, int idUsuario = 1, string nome = "ADMIN")
		{
			Inicia();
			return SessionController.CreateSession(banco, new UsuarioBO { Id = idUsuario, Nome = nome }, null).SessionId;
		}

		public static JObject Post(string servico, string operacao, string sessionId, object corpo)
		{
			Inicia();
			string json = corpo as string ?? JsonConvert.SerializeObject(corpo);
			string uri = $"{enderecoBase}{servico}/{operacao}" + (sessionId == null ? "" : "?sessionId=" + Uri.EscapeDataString(sessionId));
			return Responde(cliente.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json")).Result);
		}

		/// <summary>GET with the query's parameters as name, value, name, value...</summary>
		public static JObject Get(string servico, string operacao, params string[] nomeValor)
		{
			Inicia();
			StringBuilder uri = new StringBuilder($"{enderecoBase}{servico}/{operacao}");
			for (int i = 0; i < nomeValor.Length; i += 2) uri.Append(i == 0 ? '?' : '&').Append(nomeValor[i]).Append('=').Append(Uri.EscapeDataString(nomeValor[i + 1] ?? ""));
			return Responde(cliente.GetAsync(uri.ToString()).Result);
		}

		/// <summary>The answer's body; a body that is not a JSON object comes as { "Valor": ... }; HttpStatus is always added.</summary>
		private static JObject Responde(HttpResponseMessage resposta)
		{
			string corpo = resposta.Content.ReadAsStringAsync().Result;
			JToken token;
			try { token = string.IsNullOrWhiteSpace(corpo) ? null : JToken.Parse(corpo); }
			catch (JsonReaderException) { token = corpo; }
			JObject objeto = token as JObject ?? new JObject { ["Valor"] = token };
			objeto["HttpStatus"] = (int)resposta.StatusCode;
			return objeto;
		}

		/// <summary>The Dados of an ApiResponseDTO, parsed.</summary>
		public static JToken Dados(JObject resposta) => JToken.Parse((string)resposta["Dados"]);
	}
}
