/*
 * Tests VendasAPIService lookup and registration operations by seeding the VENDASCAD database
 * through Servidor, opening a session on it and calling operations as GET with name/value pairs or
 * as POST with a body. Get unwraps the reply through Ok, which fails the test with the server's
 * Mensagem when IsSucesso is false. Post returns the raw reply, so a test can inspect a refusal.
 * Most assertions compare the Ids of returned rows. The seeded fields are chosen so that most
 * filters leave out at least one row.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class VendasCadastrosTests
	{
		private const string Banco = "VENDASCAD";

		/// <summary>
		/// Rows differ in only a few fields. Contract 2 differs from contract 1 by item and
		/// delivery authorization, and contract 3 by company, client and year. Confirmation 2 and
		/// invoice 2 fall in April. Freight 2 alone has a settlement date. Both orders share number
		/// P1 but belong to different companies.
		/// </summary>
		private static string Semeia() => Semeia(new Dictionary<string, object[]>
		{
			["ContratoDeVendaDeGraosBO"] = new object[]
			{
				new { Id = 1, Numero = "C1", Data = "2024-03-01", IdEmpresa = 1, IdCliente = 5, IdAnoAgricola = 1, IdItemDeEstoque = 7, Quantidade = 100m, PrecoUnitario = 2m, IsEntregaAutorizada = true },
				new { Id = 2, Numero = "C2", Data = "2024-03-02", IdEmpresa = 1, IdCliente = 5, IdAnoAgricola = 1, IdItemDeEstoque = 8, Quantidade = 50m, PrecoUnitario = 1m, IsEntregaAutorizada = false },
				new { Id = 3, Numero = "C3", Data = "2024-03-03", IdEmpresa = 2, IdCliente = 6, IdAnoAgricola = 2, IdItemDeEstoque = 7, Quantidade = 10m, PrecoUnitario = 1m, IsEntregaAutorizada = true }
			},
			["ConfirmacaoDeEntregaBO"] = new object[]
			{
				new { Id = 1, Data = "2024-03-05", IdEmpresa = 1, IdCliente = 5, NumeroDaNotaFiscal = "10", Quantidade = 3m },
				new { Id = 2, Data = "2024-04-05", IdEmpresa = 1, IdCliente = 5, NumeroDaNotaFiscal = "11", Quantidade = 4m },
				new { Id = 3, Data = "2024-03-06", IdEmpresa = 2, IdCliente = 6, NumeroDaNotaFiscal = "12", Quantidade = 5m }
			},
			["FreteDeVendaBO"] = new object[]
			{
				new { Id = 1, Data = "2024-03-05", IdEmpresa = 1, Valor = 30m },
				new { Id = 2, Data = "2024-03-06", IdEmpresa = 1, Valor = 40m, DataDeLiquidacao = "2024-04-01" }
			},
			["PedidoDeVendaBO"] = new object[]
			{
				new { Id = 1, NumeroDoPedido = "P1", Data = "2024-03-05", IdEmpresa = 1, IdCliente = 5, Itens = new[] { new { Id = 1, IdItemDeEstoque = 7, Quantidade = 2m, PrecoUnitario = 10m }, new { Id = 2, IdItemDeEstoque = 8, Quantidade = 1m, PrecoUnitario = 4m } } },
				new { Id = 2, NumeroDoPedido = "P1", Data = "2024-03-06", IdEmpresa = 2, IdCliente = 6, Itens = new[] { new { Id = 3, IdItemDeEstoque = 7, Quantidade = 5m, PrecoUnitario = 1m } } }
			},
			["FaturaDeVendaBO"] = new object[]
			{
				new { Id = 1, Numero = "F1", DataDeEmissao = "2024-03-05", IdEmpresa = 1, IdCliente = 5, Valor = 100m },
				new { Id = 2, Numero = "F2", DataDeEmissao = "2024-04-05", IdEmpresa = 1, IdCliente = 5, Valor = 200m }
			},
			["SituacaoTributariaBO"] = new object[] { new { Id = 1, Cst = "200", Descricao = "Alíquota reduzida" }, new { Id = 2, Cst = "000", Descricao = "Tributação integral" } },
			["ClasseTributariaBO"] = new object[] { new { Id = 1, Codigo = "200001", Descricao = "Redução" }, new { Id = 2, Codigo = "000001", Descricao = "Integral" } }
		});

		/// <summary>
		/// The returned session id is sent as sessionId by every call in the test.
		/// </summary>
		private static string Semeia(Dictionary<string, object[]> tabelas)
		{
			Servidor.Semeia(Banco, tabelas);
			return Servidor.NovaSessao(Banco);
		}

		/// <summary>
		/// The session id is prepended as the first pair, so nomeValor must alternate names and
		/// values, e.g. "idEmpresa", "1".
		/// </summary>
		private static JToken Get(string operacao, string sessao, params string[] nomeValor) => Ok(Servidor.Get("VendasAPIService", operacao, new[] { "sessionId", sessao }.Concat(nomeValor).ToArray()));

		/// <summary>
		/// Unlike Get, this is not unwrapped, so callers that expect success wrap it in Ok.
		/// </summary>
		private static JObject Post(string operacao, string sessao, object corpo) => Servidor.Post("VendasAPIService", operacao, sessao, corpo);

		private static JToken Ok(JObject resposta)
		{
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			// A reply without Dados yields null. Otherwise the payload comes from Servidor.Dados.
			return (string)resposta["Dados"] == null ? null : Servidor.Dados(resposta);
		}

		/// <summary>
		/// Keeps the reply's order, so these assertions also check listing order.
		/// </summary>
		private static int[] Ids(JToken lista) => lista.Select(i => (int)i["Id"]).ToArray();

		[Fact]
		public void ContratosDeVendaDeGraosSaoFiltradosPorAnoClienteItemEmpresaEEntregaAutorizada()
		{
			string s = Semeia();
			// Year 1 matches contracts 1 and 2, since contract 3 is in year 2. This listing alone
			// wraps its rows in Contratos.
			Assert.Equal(new[] { 1, 2 }, Ids(Get("ListaContratosDoAno", s, "idAnoAgricola", "1")["Contratos"]));
			// Company 1, client 5 and year 1 fit contracts 1 and 2. Item 8 narrows the result to
			// contract 2.
			Assert.Equal(new[] { 2 }, Ids(Get("ListaContratosDoCliente", s, "idEmpresa", "1", "idCliente", "5", "idAnoAgricola", "1", "idItemDeEstoque", "8")));
			// Contract 2 is not authorized, and contract 3 is for client 6 in year 2, so only
			// contract 1 remains.
			Assert.Equal(new[] { 1 }, Ids(Get("ListaContratosComEntregaAutorizada", s, "idItemDeEstoque", "7", "idCliente", "5", "idAnoAgricola", "1")));
			Assert.Equal(new[] { 3 }, Ids(Get("ListaContratosDaEmpresaECliente", s, "idEmpresa", "2", "idCliente", "6")));
		}

		[Fact]
		public void ConfirmacoesDeEntregaDoPeriodoEDaEmpresa()
		{
			string s = Semeia();
			// Confirmation 2 is dated April and confirmation 3 belongs to company 2.
			Assert.Equal(new[] { 1 }, Ids(Ok(Post("ListaConfirmacoesDeEntrega", s, new { IdEmpresa = 1, DataInicial = "2024-03-01", DataFinal = "2024-03-31" }))["Confirmacoes"]));
			// With IdEmpresa omitted, company is not filtered, so both March confirmations return.
			Assert.Equal(new[] { 1, 3 }, Ids(Ok(Post("ListaConfirmacoesDeEntrega", s, new { DataInicial = "2024-03-01", DataFinal = "2024-03-31" }))["Confirmacoes"]));
		}

		[Fact]
		public void NaturezaDeOperacaoESalvaListadaConsultadaAlteradaEExcluida()
		{
			string s = Semeia(new Dictionary<string, object[]> { ["NaturezaDeOperacaoBO"] = new object[] { new { Id = 1, Descricao = "REMESSA" } } });
			// Id 0 asks for an insert, and the reply's data carries the new Id.
			int id = (int)Ok(Post("SalvaNaturezaDeOperacao", s, new { Id = 0, Descricao = "VENDA", Cfop = "5101", IsContabilizavel = true }))["Id"];
			Assert.Equal(new[] { 1, id }, Ids(Get("ListaNaturezasDeOperacoes", s)).OrderBy(i => i));
			Assert.True((bool)Get("ConsultaNaturezaDeOperacao", s, "idNatureza", id.ToString())["IsContabilizavel"]);

			// Sending the existing Id updates the row. This reply's data holds the saved
			// description in its own Dados field.
			Assert.Equal("VENDA DE PRODUÇÃO", (string)Ok(Post("SalvaNaturezaDeOperacao", s, new { Id = id, Descricao = "VENDA DE PRODUÇÃO", IsContabilizavel = false }))["Dados"]);
			Assert.False((bool)Get("ConsultaNaturezaDeOperacao", s, "idNatureza", id.ToString())["IsContabilizavel"]);

			Ok(Post("ExcluiNaturezaDeOperacao", s, id));
			Assert.Equal(new[] { 1 }, Ids(Get("ListaNaturezasDeOperacoes", s)));
			// An id that was never stored fails with a message.
			JObject desconhecida = Post("ExcluiNaturezaDeOperacao", s, 99);
			Assert.False((bool)desconhecida["IsSucesso"]);
			Assert.Equal("Natureza de operação não encontrada!", (string)desconhecida["Mensagem"]);
			// One audit row per successful insert, update and delete, in that order. The refused
			// delete of id 99 adds none.
			Assert.Equal(new[] { "INCLUSÃO", "ALTERAÇÃO", "EXCLUSÃO" }, Servidor.Tabela(Banco, "TransacaoRealizadaBO").Select(t => (string)t["Operacao"]));
		}

		[Fact]
		public void FretesDeVendasPorSituacaoEPorIds()
		{
			string s = Semeia();
			// Freight 1 has no DataDeLiquidacao, so it is the one still to settle.
			Assert.Equal(new[] { 1 }, Ids(Get("ListaFretesDeVendas", s, "incluirFretesALiquidar", "true", "incluirFretesLiquidados", "false")["Fretes"]));
			Assert.Equal(new[] { 2 }, Ids(Get("ListaFretesDeVendas", s, "incluirFretesALiquidar", "false", "incluirFretesLiquidados", "true")["Fretes"]));
			// Id 9 does not exist and is dropped without failing the call.
			Assert.Equal(new[] { 2 }, Ids(Ok(Post("ListaFretesDeVendasIdentificados", s, new[] { 2, 9 }))["Fretes"]));
		}

		[Fact]
		public void PedidosDeVendaListadosVendasPorPedidoEConsultas()
		{
			string s = Semeia();
			Assert.Equal(new[] { 1 }, Ids(Ok(Post("ListaPedidosDeVenda", s, new { IdEmpresa = 1, DataInicial = "2024-03-01", DataFinal = "2024-03-31" }))["Pedidos"]));

			// One line per order holding item 7. Order 1 gives 2 × 10 = 20 and order 2 gives 5 × 1
			// = 5. Order 1's item 8 is not counted.
			JToken vendas = Ok(Post("ListaVendasPorPedido", s, new { IdItemDeEstoque = 7, DataInicial = "2024-03-01", DataFinal = "2024-03-31" }))["Vendas"];
			Assert.Equal(new[] { 1, 2 }, vendas.Select(v => (int)v["IdPedido"]));
			Assert.Equal(new[] { 20m, 5m }, vendas.Select(v => (decimal)v["Valor"]));

			Assert.Equal(2, Get("ConsultaPedidoDeVenda", s, "idPedido", "1")["Itens"].Count());
			// Both orders carry number P1, so the company decides the result: company 2 gives
			// order 2.
			Assert.Equal(2, (int)Get("ConsultaPedidoDeVendaDaEmpresaENumero", s, "idEmpresa", "2", "numeroDoPedido", "P1")["Id"]);
		}

		[Fact]
		public void FaturasDoAnoEMes()
		{
			string s = Semeia();
			// Invoice 1 is from March, so month 4 picks only invoice 2.
			Assert.Equal(new[] { 2 }, Ids(Get("ListaFaturas", s, "ano", "2024", "mes", "4")["Faturas"]));
		}

		[Fact]
		public void SituacoesEClassesTributarias()
		{
			string s = Semeia();
			// CST 000 comes before 200, the reverse of seeding order, matching an ascending sort.
			Assert.Equal(new[] { "000", "200" }, Get("ListaSituacoesTributarias", s).Select(t => (string)t["Cst"]));
			Assert.Equal(new[] { "Integral", "Redução" }, Get("ListaClassesTributarias", s).Select(t => (string)t["Descricao"]));
		}
	}
}
