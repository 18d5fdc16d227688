/*
 * Exercises the fleet and invoice-integration operations of the purchasing service from end to
 * end. Every test first calls Semeia, which loads one fixed set of rows into the FROTAS database
 * and returns a session. The test then drives operations through the ComprasAPI helpers and checks
 * either the decoded response data or the table contents read back with Servidor.Tabela. The seed
 * rows are chosen so that each filter has rows on both sides of its bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BackEnd.Tests.ComprasAPI;

namespace BackEnd.Tests
{
	public class ComprasFrotasTests
	{
		private const string Banco = "FROTAS";
		/// <summary>
		/// The address is new on each run, so counting the e-mail files that contain it ignores
		/// messages that earlier runs left in the shared folder.
		/// </summary>
		private static readonly string EmailDaOficina = "oficina-" + Guid.NewGuid().ToString("N") + "@teste.com";

		/// <summary>
		/// In the seed, IdObjeto points at a ContaAPagarBO row for CONTA A PAGAR integrations and
		/// at an AdiantamentoAFornecedorBO row for the BAIXA DE ADIANTAMENTO one, which is how the
		/// exclusion test links them.
		/// </summary>
		private static object Integracao(int id, int idNota, string tipo, int idObjeto) => new { Id = id, IdNotaFiscal = idNota, TipoDeIntegracao = tipo, IdObjeto = idObjeto };

		/// <summary>
		/// Payables differ only by id and Pagamentos. Passing any payment, as payable 3 does, makes
		/// the title paid, and the exclusion test expects that to block its removal.
		/// </summary>
		private static object Conta(int id, params object[] pagamentos) => new { Id = id, IdFornecedor = 2, DataEmissao = "2024-03-05", DataVencimento = "2024-04-05", NumeroDocumento = "D" + id, ValorPrincipal = 300m, Pagamentos = pagamentos };

		/// <summary>
		/// Orders 1 and 2 are open March orders, and only order 1 has a rebate; order 3 is already
		/// Faturada. Invoice 1 is the only March invoice with a CONTA A PAGAR integration. Rows 4
		/// to 7 are receipts dated by emission, and 5 and 6 are covered by invoices 2 and 1.
		/// Integrations 2 and 3 both point at payable 2, and payable 3 has a payment. Equivalence
		/// rows 2 to 4 each miss on one of value, class or supplier.
		/// </summary>
		private static string Semeia()
		{
			Servidor.Semeia(Banco, new Dictionary<string, object[]>
			{
				["ClienteFornecedorBO"] = new object[] { new { Id = 1, Nome = "CLIENTE" }, new { Id = 2, Nome = "OFICINA", EmailNFe = EmailDaOficina } },
				["OrdemDeServicoFrotasBO"] = new object[]
				{
					new { Id = 1, Numero = "OS-1", Data = "2024-03-01", IdEmpresa = 1, IdCliente = 1, IdFornecedor = 2, Placa = "ABC1D23", Valor = 1000m, ValorDoRebate = 50m, Situacao = "Aberta" },
					new { Id = 2, Numero = "OS-2", Data = "2024-03-10", IdEmpresa = 1, IdCliente = 1, IdFornecedor = 2, Placa = "XYZ9K87", Valor = 500m, Situacao = "Aberta" },
					new { Id = 3, Numero = "OS-3", Data = "2024-05-01", IdEmpresa = 1, IdCliente = 1, IdFornecedor = 2, Placa = "ABC1D23", Valor = 80m, Situacao = "Faturada" }
				},
				["NotaFiscalDeFornecedorBO"] = new object[]
				{
					new { Id = 1, IdEmpresa = 1, IdFornecedor = 2, NumeroNotaFiscal = "100", DataDeEntrada = "2024-03-05", Valor = 300m },
					new { Id = 2, IdEmpresa = 1, IdFornecedor = 2, NumeroNotaFiscal = "200", DataDeEntrada = "2024-03-06", Valor = 200m, Observacoes = "Peças do trator" },
					new { Id = 3, IdEmpresa = 1, IdFornecedor = 2, NumeroNotaFiscal = "300", DataDeEntrada = "2024-04-10", Valor = 100m },
					new { Id = 4, IdEmpresa = 1, IdFornecedor = 2, IsCupomFiscal = true, DataDeEmissao = "2024-03-01" },
					new { Id = 5, IdEmpresa = 1, IdFornecedor = 2, IsCupomFiscal = true, DataDeEmissao = "2024-03-02", IdNotaFiscalDeAcobertamento = 2 },
					new { Id = 6, IdEmpresa = 1, IdFornecedor = 2, IsCupomFiscal = true, DataDeEmissao = "2024-03-03", IdNotaFiscalDeAcobertamento = 1 },
					new { Id = 7, IdEmpresa = 1, IdFornecedor = 2, IsCupomFiscal = true, DataDeEmissao = "2024-03-20" }
				},
				["IntegracaoDeNotaFiscalDeFornecedorBO"] = new[] { Integracao(1, 1, "CONTA A PAGAR", 1), Integracao(2, 8, "CONTA A PAGAR", 2), Integracao(3, 11, "CONTA A PAGAR", 2), Integracao(4, 9, "CONTA A PAGAR", 3), Integracao(5, 10, "BAIXA DE ADIANTAMENTO", 1) },
				["ContaAPagarBO"] = new[] { Conta(1), Conta(2), Conta(3, new { Id = 1 }) },
				["AdiantamentoAFornecedorBO"] = new object[] { new { Id = 1 } },
				["LancamentoContabilBO"] = new object[] { new { Id = 1, Origem = "Adiantamento", IdOrigem = 1 }, new { Id = 2, Origem = "ContaAPagar", IdOrigem = 1 } },
				["FreteDeCompraBO"] = new object[] { new { Id = 1, Data = "2024-03-01", IdTransportadora = 1, Valor = 70m }, new { Id = 2, Data = "2024-03-02", IdTransportadora = 1, Valor = 30m, DataDeLiquidacao = "2024-03-10" } },
				["EquivalenciaFornecedorBO"] = new object[] { new { Id = 1, IdFornecedor = 2, Classe = "ITEM", Valor = "A1", ValorEquivalente = "10" }, new { Id = 2, IdFornecedor = 2, Classe = "ITEM", Valor = "B2" }, new { Id = 3, IdFornecedor = 2, Classe = "UNIDADE", Valor = "A1" }, new { Id = 4, IdFornecedor = 1, Classe = "ITEM", Valor = "A1" } },
				["CompraFrotasBO"] = new object[] { new { Id = 1, Data = "2024-03-05", IdFornecedor = 2, Valor = 40m }, new { Id = 2, Data = "2024-04-05", IdFornecedor = 2, Valor = 60m } }
			});
			return Servidor.NovaSessao(Banco);
		}

		/// <summary>
		/// Reads an integer field from each element, "Id" by default, so a response can be compared
		/// with an expected id array in response order.
		/// </summary>
		private static int[] Ids(JToken lista, string campo = "Id") => lista.Select(t => (int)t[campo]).ToArray();

		[Fact]
		public void OrdensSaoListadasFaturadasENotificadas()
		{
			string sessao = Semeia();
			// The March filter keeps order 1, dated on the first day of the range, and order 2.
			// Order 3, dated in May, falls outside.
			JToken ordens = Ok(Post("ListaOrdensDeServicosFrotas", sessao, new { DataInicial = "2024-03-01", DataFinal = "2024-03-31" }))["Ordens"];
			Assert.Equal(new[] { 1, 2 }, Ids(ordens));
			Assert.Equal("OFICINA", (string)ordens[0]["Fornecedor"]);

			// A batch with the unknown id 99 fails as a whole. The next assertion expects no
			// FaturavelBO row, so order 1 was not billed either.
			Assert.False((bool)Post("AtribuiSituacaoFaturadaAOrdensDeServicosFrotas", sessao, new[] { 1, 99 })["IsSucesso"]);
			Assert.Empty(Servidor.Tabela(Banco, "FaturavelBO"));
			Ok(Post("AtribuiSituacaoFaturadaAOrdensDeServicosFrotas", sessao, new[] { 1, 2 }));
			JArray faturaveis = Servidor.Tabela(Banco, "FaturavelBO");
			// Order 1 yields 1000 for client 1 plus its rebate of 50 for supplier 2. Order 2 has
			// no rebate, so it yields only 500 for client 1, giving values 1000, 50, 500 and party
			// ids 1, 2, 1.
			Assert.Equal(new[] { 1000m, 50m, 500m }, faturaveis.Select(f => (decimal)f["Valor"]));
			Assert.Equal(new[] { 1, 2, 1 }, Ids(faturaveis, "IdClienteFornecedor"));
			Assert.Equal(new[] { 1, 2 }, Ids(Servidor.Tabela(Banco, "EventoDeIntegracaoFrotasBO"), "IdOrdemDeServico"));
			// Order 3 was seeded as Faturada, so all three rows end up Faturada.
			Assert.All(Servidor.Tabela(Banco, "OrdemDeServicoFrotasBO"), o => Assert.Equal("Faturada", (string)o["Situacao"]));
			// Billing an order that is already billed is refused with this message.
			Assert.Contains("já faturada", (string)Post("AtribuiSituacaoFaturadaAOrdensDeServicosFrotas", sessao, new[] { 2 })["Mensagem"]);

			string pasta = "/tmp/backend-emails";
			Ok(Post("EnviaEmailsDeNotificacaoDeOrdensDeServicosFrotas", sessao, new[] { 1, 2 }));
			// One notification is expected per order, each sent to the workshop's EmailNFe
			// address.
			Assert.Equal(2, Directory.GetFiles(pasta, "*.eml").Count(f => File.ReadAllText(f).Contains(EmailDaOficina)));
		}

		[Fact]
		public void NotasFiscaisDeEntradaSaoFiltradas()
		{
			string sessao = Semeia();
			string[] marco = { "dataDeEntradaInicial", "01/03/2024", "dataDeEntradaFinal", "31/03/2024" };
			// Dates are passed as dd/MM/yyyy. Invoices 1 and 2 are the March entries. Integrations
			// 2 to 4 refer to invoice ids that are not seeded, so only invoice 1 counts as
			// launched: "launched only" gives 1 and "not launched only" gives 2.
			Assert.Equal(new[] { 1 }, Ids(Ok(Get("ListaNotasFiscaisDeEntrada", sessao, marco.Concat(new[] { "lancadasEmContasAPagar", "true", "naoLancadasEmContasAPagar", "false" }).ToArray()))["Notas"]));
			Assert.Equal(new[] { 2 }, Ids(Ok(Get("ListaNotasFiscaisDeEntrada", sessao, marco.Concat(new[] { "lancadasEmContasAPagar", "false", "naoLancadasEmContasAPagar", "true" }).ToArray()))["Notas"]));
			// The upper-case "TRATOR" finds invoice 2 through its Observacoes "Peças do trator",
			// so the search is expected to ignore case.
			Assert.Equal(new[] { 2 }, Ids(Ok(Post("ListaNotasFiscaisDeEntradaContendo", sessao, new { Texto = "TRATOR" }))["Notas"]));
			// Receipt 4 is uncovered and is listed. Receipt 5 is covered by invoice 2, which is
			// the idNota passed, so it is still listed. Receipt 6 is covered by invoice 1 and is
			// dropped, and receipt 7 is dated after the 15/03 limit.
			Assert.Equal(new[] { 4, 5 }, Ids(Ok(Get("ListaCuponsFiscaisNaoAcobertados", sessao, "idEmpresa", "1", "idFornecedor", "2", "dataLimite", "15/03/2024", "idNota", "2"))["Notas"]));
		}

		[Fact]
		public void FretesSaoFiltradosPelaLiquidacaoEPelosIds()
		{
			string sessao = Semeia();
			// Freight 1 has no DataDeLiquidacao and so counts as pending, while freight 2 is
			// settled.
			Assert.Equal(new[] { 1 }, Ids(Ok(Get("ListaFretesDeCompras", sessao, "incluirFretesALiquidar", "true", "incluirFretesLiquidados", "false"))["Fretes"]));
			Assert.Equal(new[] { 2 }, Ids(Ok(Get("ListaFretesDeCompras", sessao, "incluirFretesALiquidar", "false", "incluirFretesLiquidados", "true"))["Fretes"]));
			// The unknown id 5 is just absent from the result and does not cause a failure.
			Assert.Equal(new[] { 2 }, Ids(Ok(Post("ListaFretesDeComprasIdentificados", sessao, new[] { 2, 5 }))["Fretes"]));
		}

		[Fact]
		public void EquivalenciasSaoDoFornecedorClasseEValores()
		{
			string sessao = Semeia();
			// Only row 1 matches supplier 2, class ITEM and a listed value. "C3" has no row, so it
			// adds nothing.
			JToken equivalencias = Ok(Post("ListaEquivalenciasDeFornecedorPorClasseEValor", sessao, new { IdFornecedor = 2, Classe = "ITEM", Valores = new[] { "A1", "C3" } }));
			Assert.Equal("10", (string)equivalencias.Single()["ValorEquivalente"]);
		}

		[Fact]
		public void ComprasFrotasSaoDoPeriodo()
		{
			string sessao = Semeia();
			// Purchase 2 is in April and falls outside the range. The response carries the
			// supplier name resolved from IdFornecedor.
			JToken compras = Ok(Get("ListaComprasFrotas", sessao, "dataInicial", "01/03/2024", "dataFinal", "31/03/2024"));
			Assert.Equal(new[] { 1 }, Ids(compras));
			Assert.Equal("OFICINA", (string)compras[0]["Fornecedor"]);
		}

		[Fact]
		public void ExclusaoDeIntegracaoSegueAContaEOAdiantamento()
		{
			string sessao = Semeia();
			// Deleting integration 1 removes payable 1 and its ContaAPagar ledger entry, and
			// records the justification in the transaction log.
			Ok(Post("ExcluiIntegracaoDeNotaFiscalDeEntrada", sessao, new { Ids = new[] { 1 }, Justificativa = new { Texto = "LANÇADA ERRADA" } }));
			// Integration 2 is removed, but payable 2 survives because integration 3 still points
			// at it.
			Ok(Post("ExcluiIntegracaoDeNotaFiscalDeEntrada", sessao, new { Ids = new[] { 2 } }));
			// The BAIXA DE ADIANTAMENTO integration takes advance 1 and its Adiantamento ledger
			// entry with it.
			Ok(Post("ExcluiIntegracaoDeNotaFiscalDeEntrada", sessao, new { Ids = new[] { 5 } }));
			// Payable 3 has a payment, so deleting integration 4 is refused and both rows remain.
			Assert.Equal("Operação não permitida para títulos pagos!", (string)Post("ExcluiIntegracaoDeNotaFiscalDeEntrada", sessao, new { Ids = new[] { 4 } })["Mensagem"]);

			Assert.Equal(new[] { 2, 3 }, Ids(Servidor.Tabela(Banco, "ContaAPagarBO")));
			Assert.Equal(new[] { 3, 4 }, Ids(Servidor.Tabela(Banco, "IntegracaoDeNotaFiscalDeFornecedorBO")));
			Assert.Empty(Servidor.Tabela(Banco, "AdiantamentoAFornecedorBO"));
			Assert.Empty(Servidor.Tabela(Banco, "LancamentoContabilBO"));
			// The CONTAS A PAGAR log entry names the supplier and the justification sent in the
			// first call.
			string texto = (string)Servidor.Tabela(Banco, "TransacaoRealizadaBO").First(t => (string)t["Area"] == "CONTAS A PAGAR")["Texto"];
			Assert.Contains("Fornecedor: OFICINA", texto);
			Assert.Contains("Justificativa: LANÇADA ERRADA", texto);
		}
	}

	/// <summary>Calls to the purchasing service shared by the DF-e and fleet tests.</summary>
	internal static class ComprasAPI
	{
		/// <summary>
		/// Query parameters are flat name/value pairs, and the session is sent first as the
		/// sessionId pair.
		/// </summary>
		internal static JObject Get(string operacao, string sessao, params string[] nomeValor) => Servidor.Get("ComprasAPIService", operacao, new[] { "sessionId", sessao }.Concat(nomeValor).ToArray());

		internal static JObject Post(string operacao, string sessao, object corpo) => Servidor.Post("ComprasAPIService", operacao, sessao, corpo);

		/// <summary>
		/// Fails the test with the service's Mensagem when IsSucesso is false. Returns null when
		/// Dados is absent or null, and otherwise the payload decoded by Servidor.Dados.
		/// </summary>
		internal static JToken Ok(JObject resposta)
		{
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			return (string)resposta["Dados"] == null ? null : Servidor.Dados(resposta);
		}
	}
}
