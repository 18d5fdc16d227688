/*
 * Tests saving outgoing notes through VendasAPIService on the VENDAS_NOTAS database, and what a
 * save does besides store the note: stock exits from the silo, ledger entries, settlement of
 * receivable forecasts, approval requests and reports. Semeia seeds one company, client and
 * nature, two items with stock, cost and revenue accounts, a crop, opening stock and three
 * receivables. Nota builds a two-item note worth 750 with one installment. Salva returns the raw
 * reply so refusals can be checked, while SalvaComSucesso asserts success and returns the saved
 * note. Saldo and MovimentosDaNota read the stock table directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class VendasNotasTests
	{
		private const string Banco = "VENDAS_NOTAS";
		private const string Servico = "VendasAPIService";
		/// <summary>
		/// Origem value that marks the note's stock movements and its sale ledger entry.
		/// </summary>
		private const string Origem = "Nota Fiscal de Saída";

		/// <summary>
		/// Opening stock ten days back, with Valor as the total value. 100 SOJA at 5000 costs 50
		/// each, and 50 MILHO at 1000 costs 20 each.
		/// </summary>
		private static object Entrada(int id, int item, decimal quantidade, decimal valor) => new { Id = id, IdItemDeEstoque = item, IdLocalDeArmazenagem = 1, Data = DateTime.Today.AddDays(-10), IsEntrada = true, Quantidade = quantidade, Valor = valor, Origem = "Saldo inicial" };

		private static string Semeia()
		{
			// Accounts are client 11, stock 21/22, cost 31/32 and revenue 41/42 for SOJA/MILHO,
			// and crop cost 51. Receivables 1 and 2 are forecasts of 1000 and 300, and receivable
			// 3 is already a title.
			Servidor.Semeia(Banco, new Dictionary<string, object[]>
			{
				["EmpresaBO"] = new object[] { new { Id = 1, Nome = "FAZENDA", CnpjCpf = "11222333000181", CodigoRegimeTributario = 3 } },
				["InscricaoEstadualBO"] = new object[] { new { Id = 1, IdEmpresa = 1, Numero = "123", IsNumeracaoAutomatica = true } },
				["ClienteFornecedorBO"] = new object[] { new { Id = 1, Nome = "CLIENTE", IdContaContabil = 11 } },
				["NaturezaDeOperacaoBO"] = new object[] { new { Id = 1, Descricao = "VENDA", IsContabilizavel = true } },
				["ItemDeEstoqueBO"] = new object[] { new { Id = 1, Nome = "SOJA", IdContaDeEstoque = 21, IdContaDeCusto = 31, IdContaDeReceita = 41 }, new { Id = 2, Nome = "MILHO", IdContaDeEstoque = 22, IdContaDeCusto = 32, IdContaDeReceita = 42 } },
				["LocalDeArmazenagemBO"] = new object[] { new { Id = 1, Nome = "SILO", IdEmpresa = 1 } },
				["LavouraBO"] = new object[] { new { Id = 1, IdContaDeCusto = 51 } },
				["MovimentoDeEstoqueBO"] = new[] { Entrada(1, 1, 100, 5000), Entrada(2, 2, 50, 1000) },
				["ContaAReceberBO"] = new object[] { new { Id = 1, Tipo = "Previsao", IdCliente = 1, ValorPrincipal = 1000m }, new { Id = 2, Tipo = "Previsao", IdCliente = 1, ValorPrincipal = 300m }, new { Id = 3, Tipo = "Titulo", IdCliente = 1, ValorPrincipal = 500m } },
				["UsuarioBO"] = new object[] { new { Id = 1, Nome = "ADMIN" } }
			});
			return Servidor.NovaSessao(Banco);
		}

		// Two items from the silo: 10 SOJA x 60 (cost 50) and 5 MILHO x 30 (cost 20); net value 750.
		private static JObject Nota(int id = 0, decimal quantidadeDeSoja = 10, object[] duplicatas = null, object alteracao = null) => JObject.FromObject(new
		{
			Id = id, NumeroNotaFiscal = id == 0 ? null : id.ToString(), IdEmpresa = 1, IdInscricaoEstadual = 1, IdCliente = 1, IdNaturezaDeOperacao = 1, SerieNotaFiscal = "1", TipoDeNotaFiscal = 1, Finalidade = 1, DataDeEmissao = DateTime.Today, DataDeSaida = DateTime.Today,
			Itens = new[] { new { IdItemDeEstoque = 1, Quantidade = quantidadeDeSoja, ValorUnitario = 60m, ValorTotal = quantidadeDeSoja * 60, IdLocalDeArmazenagem = 1 }, new { IdItemDeEstoque = 2, Quantidade = 5m, ValorUnitario = 30m, ValorTotal = 150m, IdLocalDeArmazenagem = 1 } },
			Duplicatas = duplicatas ?? new object[] { new { NumeroParcela = "1", DataVencimento = DateTime.Today.AddDays(30), ValorPrincipal = 750m } },
			AlteracaoDeDuplicatas = alteracao
		});

		private static JObject Salva(string sessao, JObject nota) => Servidor.Post(Servico, "SalvaNotaFiscalDeSaida", sessao, nota);

		private static JObject SalvaComSucesso(string sessao, JObject nota)
		{
			JObject resposta = Salva(sessao, nota);
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			return (JObject)Servidor.Dados(resposta);
		}

		/// <summary>
		/// Filtering by Origem leaves the seeded opening movements out.
		/// </summary>
		private static List<JToken> MovimentosDaNota() => Servidor.Tabela(Banco, "MovimentoDeEstoqueBO").Where(m => (string)m["Origem"] == Origem).ToList();

		/// <summary>
		/// Entries add and exits subtract, e.g. 100 in and 10 out give 90.
		/// </summary>
		private static decimal Saldo(int item) => Servidor.Tabela(Banco, "MovimentoDeEstoqueBO").Where(m => (int)m["IdItemDeEstoque"] == item).Sum(m => (bool)m["IsEntrada"] ? (decimal)m["Quantidade"] : -(decimal)m["Quantidade"]);

		[Fact]
		public void NotaComDoisItensESalvaListadaConsultadaBaixaEstoqueEContabilizaSemDobrarAoSalvarDeNovo()
		{
			string sessao = Semeia();
			// Numbering is automatic and a new note sends no number, so the first note gets "1".
			JObject salva = SalvaComSucesso(sessao, Nota());
			Assert.Equal("1", (string)salva["NumeroNotaFiscal"]);
			int id = (int)salva["Id"];

			JObject lista = Servidor.Post(Servico, "ListaNotasFiscaisDeSaida", sessao, new { IdEmpresa = 1 });
			JToken nota = Servidor.Dados(lista)["Notas"].Single();
			Assert.Equal(id, (int)nota["Id"]);
			Assert.Equal("CLIENTE", (string)nota["Cliente"]);
			// 10 × 60 + 5 × 30 = 750.
			Assert.Equal(750m, (decimal)nota["ValorLiquido"]);

			JToken consulta = Servidor.Dados(Servidor.Get(Servico, "ConsultaNotaFiscalDeSaida", "sessionId", sessao, "idNota", id.ToString()));
			Assert.Equal(new[] { 1, 2 }, consulta["Itens"].Select(i => (int)i["IdItemDeEstoque"]));
			Assert.Equal(750m, (decimal)consulta["Duplicatas"].Single()["ValorPrincipal"]);
			// An unknown note id fails.
			Assert.False((bool)Servidor.Get(Servico, "ConsultaNotaFiscalDeSaida", "sessionId", sessao, "idNota", "99")["IsSucesso"]);

			// The checks run before and after saving the consulted note back, so a re-save must
			// replace movements and entries rather than add to them.
			for (int vez = 0; vez < 2; vez++)
			{
				Assert.Equal(90m, Saldo(1));
				Assert.Equal(45m, Saldo(2));
				// Exits are valued at cost, 10 × 50 = 500 and 5 × 20 = 100, not at sale prices.
				Assert.Equal(new[] { 500m, 100m }, MovimentosDaNota().Select(m => (decimal)m["Valor"]));
				JArray lancamentos = Servidor.Tabela(Banco, "LancamentoContabilBO");
				// Exactly one stock write-off entry and one sale entry.
				Assert.Equal(new[] { "Baixa de Estoque NF Saída", Origem }, lancamentos.Select(l => (string)l["Origem"]).OrderBy(o => o));
				foreach (JToken lancamento in lancamentos) Assert.Equal(lancamento["Partidas"].Sum(p => (decimal)p["Debito"]), lancamento["Partidas"].Sum(p => (decimal)p["Credito"]));
				// The sale entry debits the full 750.
				Assert.Equal(750m, lancamentos.Single(l => (string)l["Origem"] == Origem)["Partidas"].Sum(p => (decimal)p["Debito"]));

				// Setting the Id makes the save update the stored note.
				consulta["Id"] = id;
				SalvaComSucesso(sessao, (JObject)consulta);
			}
			Assert.Single(Servidor.Tabela(Banco, "NotaFiscalDeSaidaBO"));
		}

		[Fact]
		public void NotaQueDeixariaOEstoqueNegativoERecusadaENaoDeixaNada()
		{
			string sessao = Semeia();
			// 101 units exceed the 100 SOJA in stock.
			JObject resposta = Salva(sessao, Nota(quantidadeDeSoja: 101));
			Assert.False((bool)resposta["IsSucesso"]);
			Assert.Contains("Saldo insuficiente de SOJA", (string)resposta["Mensagem"]);
			// Nothing is stored, not even for the MILHO item, which had enough stock.
			Assert.Empty(Servidor.Tabela(Banco, "NotaFiscalDeSaidaBO"));
			Assert.Empty(MovimentosDaNota());
			Assert.Empty(Servidor.Tabela(Banco, "LancamentoContabilBO"));
			Assert.Equal(100m, Saldo(1));
		}

		[Fact]
		public void AlteracaoDeVencimentoGeraUmaAprovacaoPendenteEUmaSegundaERecusada()
		{
			string sessao = Semeia();
			int id = (int)SalvaComSucesso(sessao, Nota())["Id"];
			object alteracao = new { IdNotaFiscal = id, Justificativa = "Prorrogação", Duplicatas = new[] { new { NumeroParcela = "1", DataVencimento = DateTime.Today.AddDays(60), ValorPrincipal = 750m } } };

			// A change of due dates on a stored note creates a pending approval for it, requested
			// by user 1, the only user seeded.
			SalvaComSucesso(sessao, Nota(id, alteracao: alteracao));
			JToken aprovacao = Servidor.Tabela(Banco, "AprovacaoBO").Single();
			Assert.Equal("Pendente", (string)aprovacao["Situacao"]);
			Assert.Equal(id, (int)aprovacao["IdDocumento"]);
			Assert.Equal(1, (int)aprovacao["IdUsuarioSolicitante"]);

			// The same change while the first is pending is refused and adds no approval.
			JObject segunda = Salva(sessao, Nota(id, alteracao: alteracao));
			Assert.False((bool)segunda["IsSucesso"]);
			Assert.Contains("outra solicitação pendente", (string)segunda["Mensagem"]);
			Assert.Single(Servidor.Tabela(Banco, "AprovacaoBO"));
		}

		[Fact]
		public void PrevisoesSaoBaixadasUmaSoVezETituloNaoPodeSerBaixado()
		{
			string sessao = Semeia();
			// Ties an installment to forecast receivable previsao, with the way that forecast is
			// to be settled.
			object Parcela(string numero, decimal valor, int previsao, string forma) => new { NumeroParcela = numero, DataVencimento = DateTime.Today.AddDays(30), ValorPrincipal = valor, IdPrevisao = previsao, FormaDeBaixaDaPrevisao = forma };

			// Installment 1 of 450 lowers forecast 1 from 1000 to 550, and installment 2 of 300
			// deletes forecast 2.
			int id = (int)SalvaComSucesso(sessao, Nota(duplicatas: new[] { Parcela("1", 450, 1, "Atualizar o valor"), Parcela("2", 300, 2, "Excluir") }))["Id"];
			JObject consulta = (JObject)Servidor.Dados(Servidor.Get(Servico, "ConsultaNotaFiscalDeSaida", "sessionId", sessao, "idNota", id.ToString()));
			// Re-saving the unchanged note must not settle again, so forecast 1 stays at 550.
			SalvaComSucesso(sessao, consulta);
			JToken previsao = Servidor.Tabela(Banco, "ContaAReceberBO").Single(c => (int)c["Id"] == 1);
			Assert.Equal(550m, (decimal)previsao["ValorPrincipal"]);
			Assert.DoesNotContain(Servidor.Tabela(Banco, "ContaAReceberBO"), c => (int)c["Id"] == 2);

			// A new note putting 750 on forecast 1, now 550, leaves no forecast 1.
			SalvaComSucesso(sessao, Nota(duplicatas: new[] { Parcela("1", 750, 1, "Atualizar o valor") }));
			Assert.DoesNotContain(Servidor.Tabela(Banco, "ContaAReceberBO"), c => (int)c["Id"] == 1);

			// Receivable 3 is a title, not a forecast, so the save is refused.
			JObject titulo = Salva(sessao, Nota(duplicatas: new[] { Parcela("1", 750, 3, "Excluir") }));
			Assert.False((bool)titulo["IsSucesso"]);
			Assert.Contains("convertida em título", (string)titulo["Mensagem"]);
			// Only the two accepted notes are stored.
			Assert.Equal(2, Servidor.Tabela(Banco, "NotaFiscalDeSaidaBO").Count);
		}

		[Fact]
		public void EmbarqueDiretoPassaOCustoDaLavouraDeOrigemAoCustoDoItem()
		{
			string sessao = Semeia();
			JObject nota = Nota();
			// A single item shipped from crop 1, with no storage location.
			nota["Itens"] = JArray.FromObject(new[] { new { IdItemDeEstoque = 1, Quantidade = 10m, ValorUnitario = 75m, ValorTotal = 750m, IdLavouraDeOrigem = 1 } });
			SalvaComSucesso(sessao, nota);
			JToken embarque = Servidor.Tabela(Banco, "LancamentoContabilBO").Single(l => (string)l["Origem"] == "Embarque Direto NF Saída");
			// Debits item cost account 31 and credits crop account 51 by 500, which is 10 × 50 at
			// SOJA's seeded cost, not the sale value of 750.
			Assert.Equal(new[] { "31 500 0", "51 0 500" }, embarque["Partidas"].Select(p => string.Format("{0} {1:0} {2:0}", (int)p["IdContaContabil"], (decimal)p["Debito"], (decimal)p["Credito"])));
			// Direct shipment leaves silo stock at 100.
			Assert.Equal(100m, Saldo(1));
		}

		[Fact]
		public void RelatoriosDeItensEDeVendasMostramANota()
		{
			string sessao = Semeia();
			SalvaComSucesso(sessao, Nota());

			JToken itens = Servidor.Dados(Servidor.Post(Servico, "RelatorioDeItens", sessao, new { IdItemDeEstoque = 1 }));
			Assert.Equal("SOJA", (string)itens["Itens"].Single()["ItemDeEstoque"]);
			// Only this note's 10 SOJA are counted.
			Assert.Equal(10m, (decimal)itens["QuantidadeTotal"]);

			// The report takes its dates as dd/MM/yyyy.
			string hoje = DateTime.Today.ToString("dd/MM/yyyy");
			JToken vendas = Servidor.Dados(Servidor.Get(Servico, "RelatorioDeVendas", "sessionId", sessao, "dataInicial", hoje, "dataFinal", hoje));
			Assert.Equal("1", (string)vendas["Vendas"].Single()["NumeroNotaFiscal"]);
			Assert.Equal(750m, (decimal)vendas["ValorTotal"]);
			string amanha = DateTime.Today.AddDays(1).ToString("dd/MM/yyyy");
			// A day with no notes yields an empty list.
			Assert.Empty(Servidor.Dados(Servidor.Get(Servico, "RelatorioDeVendas", "sessionId", sessao, "dataInicial", amanha, "dataFinal", amanha))["Vendas"]);
		}

		[Fact]
		public void VendaAInadimplenteGeraSuaAprovacaoUmaVez()
		{
			string sessao = Semeia();
			// IdOrigem becomes the approval's IdDocumento.
			object pedido = new { IdOrigem = 7, IdEmpresa = 1, IdCliente = 1, Valor = 900m, Justificativa = "Cliente antigo" };
			JObject primeira = Servidor.Post(Servico, "SalvaSolicitacaoDeVendaAInadimplente", sessao, pedido);
			Assert.True((bool)primeira["IsSucesso"], (string)primeira["Mensagem"]);
			// A repeated request for the same origin is refused, leaving one approval.
			JObject segunda = Servidor.Post(Servico, "SalvaSolicitacaoDeVendaAInadimplente", sessao, pedido);
			Assert.False((bool)segunda["IsSucesso"]);
			JToken aprovacao = Servidor.Tabela(Banco, "AprovacaoBO").Single();
			Assert.Equal(7, (int)aprovacao["IdDocumento"]);
			Assert.Equal("VENDA_A_INADIMPLENTE", (string)aprovacao["CodigoDaOperacao"]);
		}
	}
}
