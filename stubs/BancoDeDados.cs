// Stand-in for the SQL Server database and its LINQ to SQL data context, which cannot run here:
// a small in-process database. Each named database is a set of tables, one per stored class (by
// class name), kept in memory and written as one JSON file per database (<name>.json) in the data
// folder of App.config. Records handed out are copies; Salva / Exclui queue work that
// SubmitChanges applies, giving new records and their new child items fresh Ids and a TimeStamp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace DataAccess.Context
{
	public class BancoDeDados
	{
		private static readonly Dictionary<string, BancoDeDados> bancos = new Dictionary<string, BancoDeDados>();

		public readonly string Nome;
		public readonly SemaphoreSlim Trava = new SemaphoreSlim(1, 1);
		internal JObject Tabelas;

		private BancoDeDados(string nome)
		{
			Nome = nome;
			Tabelas = File.Exists(Caminho) ? JObject.Parse(File.ReadAllText(Caminho)) : new JObject();
		}

		public string Caminho => Path.Combine(AppDataContext.Parameters.PastaDeDados, Nome + ".json");

		public static BancoDeDados Abre(string nome)
		{
			lock (bancos)
			{
				if (!bancos.TryGetValue(nome, out BancoDeDados banco)) bancos[nome] = banco = new BancoDeDados(nome);
				return banco;
			}
		}

		/// <summary>Forgets the database kept in memory, so the next request reads its file again.</summary>
		public static void Fecha(string nome)
		{
			lock (bancos) bancos.Remove(nome);
		}

		internal JArray Tabela(string nome)
		{
			if (!(Tabelas[nome] is JArray tabela)) Tabelas[nome] = tabela = new JArray();
			return tabela;
		}

		internal void Grava()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Caminho));
			File.WriteAllText(Caminho, Tabelas.ToString(Formatting.None));
		}
	}

	public class Conexao
	{
		public string Database { get; set; }
	}

	/// <summary>The request's context: queries read the stored tables, writes wait for SubmitChanges.</summary>
	public class DataContext
	{
		private static readonly JsonSerializer serializador = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new ResolvedorDeRegistros(), NullValueHandling = NullValueHandling.Ignore });
		private readonly List<object> salvos = new List<object>();
		private readonly List<Tuple<string, int>> excluidos = new List<Tuple<string, int>>();
		private JObject copiaDaTransacao;

		public DataContext(BancoDeDados banco)
		{
			Banco = banco;
			Connection = new Conexao { Database = banco.Nome };
		}

		public BancoDeDados Banco { get; }
		public Conexao Connection { get; }

		public IEnumerable<T> Tabela<T>()
		{
			return Banco.Tabela(typeof(T).Name).Select(r => r.ToObject<T>(serializador)).ToList();
		}

		public T Consulta<T>(int id) where T : class
		{
			JToken registro = Banco.Tabela(typeof(T).Name).FirstOrDefault(r => (int)r["Id"] == id);
			return registro?.ToObject<T>(serializador);
		}

		public void Salva(object registro)
		{
			if (!salvos.Contains(registro)) salvos.Add(registro);
		}

		public void Exclui<T>(int id)
		{
			excluidos.Add(Tuple.Create(typeof(T).Name, id));
		}

		public void SubmitChanges()
		{
			foreach (Tuple<string, int> excluido in excluidos)
			{
				JArray tabela = Banco.Tabela(excluido.Item1);
				foreach (JToken registro in tabela.Where(r => (int)r["Id"] == excluido.Item2).ToList()) registro.Remove();
			}
			excluidos.Clear();

			foreach (object registro in salvos)
			{
				string nomeDaTabela = registro.GetType().Name;
				JArray tabela = Banco.Tabela(nomeDaTabela);
				PropertyInfo id = registro.GetType().GetProperty("Id");
				if ((int)id.GetValue(registro) == 0) id.SetValue(registro, tabela.Select(r => (int)r["Id"]).DefaultIfEmpty(0).Max() + 1);
				AtribuiIdsAosItens(registro, tabela, new Dictionary<string, int>());
				registro.GetType().GetProperty("TimeStamp")?.SetValue(registro, BitConverter.GetBytes(DateTime.Now.Ticks));

				JObject json = JObject.FromObject(registro, serializador);
				JToken existente = tabela.FirstOrDefault(r => (int)r["Id"] == (int)json["Id"]);
				if (existente != null) existente.Replace(json);
				else tabela.Add(json);
			}
			salvos.Clear();

			if (copiaDaTransacao == null) Banco.Grava();
		}

		// Child items (lists of records stored inside their record) get the highest Id found under
		// the same property in the table, plus one.
		private static void AtribuiIdsAosItens(object registro, JArray tabela, Dictionary<string, int> ultimos)
		{
			foreach (PropertyInfo propriedade in registro.GetType().GetProperties())
			{
				if (propriedade.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(propriedade.PropertyType) || !propriedade.CanWrite || propriedade.GetIndexParameters().Length > 0 || propriedade.IsDefined(typeof(JsonIgnoreAttribute))) continue;
				if (!(propriedade.GetValue(registro) is IEnumerable itens)) continue;
				foreach (object item in itens)
				{
					PropertyInfo id = item?.GetType().GetProperty("Id");
					if (id == null || id.PropertyType != typeof(int)) continue;
					if ((int)id.GetValue(item) == 0)
					{
						if (!ultimos.ContainsKey(propriedade.Name)) ultimos[propriedade.Name] = tabela.SelectTokens("$.." + propriedade.Name + "[*].Id").Select(t => (int)t).DefaultIfEmpty(0).Max();
						id.SetValue(item, ++ultimos[propriedade.Name]);
					}
					AtribuiIdsAosItens(item, tabela, ultimos);
				}
			}
		}

		public void StartTransaction()
		{
			copiaDaTransacao = (JObject)Banco.Tabelas.DeepClone();
		}

		public void CommitTransaction()
		{
			if (copiaDaTransacao == null) return;
			copiaDaTransacao = null;
			Banco.Grava();
		}

		public void RollbackTransaction()
		{
			salvos.Clear();
			excluidos.Clear();
			if (copiaDaTransacao == null) return;
			Banco.Tabelas = copiaDaTransacao;
			copiaDaTransacao = null;
		}

		// Stores only the writable data of a record: computed and [JsonIgnore] properties and the
		// repository a record is bound to are left out, as the columns of a table would be.
		private class ResolvedorDeRegistros : DefaultContractResolver
		{
			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				JsonProperty propriedade = base.CreateProperty(member, memberSerialization);
				PropertyInfo info = member as PropertyInfo;
				if (info != null && (!info.CanWrite || info.PropertyType == typeof(Repositorio) || info.PropertyType.Namespace == "Domain.interfaces")) propriedade.Ignored = true;
				return propriedade;
			}
		}
	}
}
