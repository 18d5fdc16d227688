/*
 * Drives the mobile service's stock and service-order operations against a seeded farm database
 * and checks the stock movements, accounting entries and audit rows they leave in the database
 * file. xUnit builds a new instance for each test, so the constructor rewrites the file and opens
 * a fresh session before every test. Balances are recomputed from the movement table, and
 * accounting entries are read back as debit legs after each is checked to balance. The expected
 * values follow from the seeded average costs, such as 10 a litre for herbicide in the depot and 6
 * for diesel.
 */
using System.Collections.Generic;
using System.Linq;
using Domain.Estoques;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class MobileTests
	{
		private const string Banco = "MOBILE";
		private const string Ficha = "Ficha de Aplicação de Insumos";
		private const string Origem = "Aplicação de Insumos";
		private readonly string sessao;

		/// <summary>
		/// Builds an opening stock input; the date defaults to a fixed early date unless a later
		/// one is given.
		/// </summary>
		private static object Entrada(int id, int item, int local, decimal quantidade, decimal valor, string data = "2024-01-01") => new { Id = id, IdItemDeEstoque = item, IdLocalDeArmazenagem = local, Data = data, IsEntrada = true, Quantidade = quantidade, Valor = valor, Origem = "Saldo inicial" };

		/// <summary>Herbicide (1): 100 L worth 1000 in the depot (1), 50 L worth 600 in the shed (2); diesel (2) and petrol (3) in the depot, fungicide (4) in the shed; order 1 on the field, order 2 bought from a third party.</summary>
		public MobileTests()
		{
			Servidor.Semeia(Banco, new Dictionary<string, object[]>
			{
				["UsuarioBO"] = new object[] { new { Id = 1, Nome = "ADMIN" }, new { Id = 2, Nome = "JOAO" }, new { Id = 3, Nome = "MARIA" } },
				["ParametroDeSistemaBO"] = new object[] { new { Id = 1, Nome = "QUANTIDADE_DE_APROVACOES_PARA_OS", Valor = "2" } },
				["LocalDeArmazenagemBO"] = new object[] { new { Id = 1, Nome = "DEPÓSITO", IdEmpresa = 1 }, new { Id = 2, Nome = "GALPÃO", IdEmpresa = 1 } },
				["ItemDeEstoqueBO"] = new object[] { new { Id = 1, Nome = "HERBICIDA", IdContaDeEstoque = 11, IdContaDeCusto = 21 }, new { Id = 2, Nome = "DIESEL", IdContaDeEstoque = 12, IdContaDeCusto = 22 }, new { Id = 3, Nome = "GASOLINA", IdContaDeEstoque = 13, IdContaDeCusto = 23 }, new { Id = 4, Nome = "FUNGICIDA", IdContaDeEstoque = 14, IdContaDeCusto = 24 } },
				["LavouraBO"] = new object[] { new { Id = 1, IdAnoAgricola = 1, IdFazenda = 1, IdContaDeCusto = 30 } },
				["MovimentoDeEstoqueBO"] = new[] { Entrada(1, 1, 1, 100, 1000), Entrada(2, 1, 2, 50, 600), Entrada(3, 2, 1, 1000, 6000), Entrada(4, 3, 1, 200, 1400), Entrada(5, 4, 2, 50, 500), Entrada(6, 4, 2, 50, 1500, "2024-03-01") },
				["OrdemDeServicoBO"] = new object[] { new { Id = 1, Data = "2024-03-01", Descricao = "PULVERIZAÇÃO", IdLavoura = 1 }, new { Id = 2, Data = "2024-03-01", Descricao = "COLHEITA", IdOrdemDeCompra = 5 } }
			});
			// The default session belongs to user 1, ADMIN; the approval test opens sessions for
			// the other seeded users.
			sessao = Servidor.NovaSessao(Banco);
		}

		/// <summary>
		/// Falls back to the test's ADMIN session when no session id is given.
		/// </summary>
		private JObject Post(string operacao, object corpo, string sessionId = null) => Servidor.Post("MobileAPIService", operacao, sessionId ?? sessao, corpo);

		/// <summary>
		/// Asserts success, showing the service's message on failure, and returns the answer so
		/// callers can read Mensagem, which carries the new record's id for some operations.
		/// </summary>
		private static JObject Ok(JObject resposta)
		{
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			return resposta;
		}

		private static void Falha(JObject resposta, string mensagem)
		{
			Assert.False((bool)resposta["IsSucesso"]);
			Assert.Contains(mensagem, (string)resposta["Mensagem"]);
		}

		private static JArray Tabela(string nome) => Servidor.Tabela(Banco, nome);

		/// <summary>
		/// Inputs minus outputs for one item at one place, summed from the file, so it reflects
		/// only what was saved; for example 100 in, 20 out and 5 back give 85.
		/// </summary>
		private static decimal Saldo(int item, int local) => Tabela("MovimentoDeEstoqueBO").Where(m => (int)m["IdItemDeEstoque"] == item && (int)m["IdLocalDeArmazenagem"] == local).Sum(m => (bool)m["IsEntrada"] ? (decimal)m["Quantidade"] : -(decimal)m["Quantidade"]);

		private static List<JToken> Movimentos(string origem) => Tabela("MovimentoDeEstoqueBO").Where(m => (string)m["Origem"] == origem).ToList();

		/// <summary>The entries of the origin, each checked to balance, as (debited account, value).</summary>
		private static List<(int conta, decimal valor)> Lancamentos(string origem)
		{
			List<JToken> lancamentos = Tabela("LancamentoContabilBO").Where(l => (string)l["Origem"] == origem).ToList();
			foreach (JToken l in lancamentos) Assert.Equal(l["Partidas"].Sum(p => (decimal)p["Debito"]), l["Partidas"].Sum(p => (decimal)p["Credito"]));
			// Only debit legs are kept, so each balanced entry shows up as the account charged and
			// its value.
			return lancamentos.SelectMany(l => l["Partidas"]).Where(p => (decimal)p["Debito"] > 0).Select(p => ((int)p["IdContaContabil"], (decimal)p["Debito"])).ToList();
		}

		/// <summary>
		/// Area 10 with a dose of a tenth of the quantity keeps dose times area equal to
		/// QuantidadeTotal.
		/// </summary>
		private static object Aplicacao(string uid, string data, int local, decimal quantidade, int item = 1) => new { UidAplicacao = uid, Data = data, IdLavoura = 1, IdLocalDeArmazenagem = local, IdItemDeEstoque = item, Area = 10m, Dose = quantidade / 10, QuantidadeTotal = quantidade };

		/// <summary>
		/// A full day's work on order 1 by a fixed machine, fuelling from the depot (1).
		/// </summary>
		private static object Apontamento(int id, int combustivel, decimal litros) => new { IdApontamento = id, IdOrdem = 1, IdMaquina = 7, DataEHoraInicio = "2024-03-05T07:00:00", DataEHoraTermino = "2024-03-05T17:00:00", IdCombustivel = combustivel, IdLocalDeAbastecimento = 1, QuantidadeDeCombustivel = litros };

		[Fact]
		public void AplicacaoIncluidaAlteradaEExcluida()
		{
			Ok(Post("IncluiAplicacaoDeInsumo", Aplicacao("A1", "2024-03-10", 1, 10)));
			Assert.Equal(90, Saldo(1, 1));
			// 10 L at the depot's 1000/100 = 10 a litre cost 100, charged to the field's cost
			// account 30.
			Assert.Equal(new[] { (30, 100m) }, Lancamentos(Ficha));

			// Moving the application to the shed with 5 L gives the depot its 10 L back and costs
			// 5 × 600/50 = 60, and only one movement of that origin is left.
			Ok(Post("AlteraAplicacaoDeInsumo", Aplicacao("A1", "2024-03-12", 2, 5)));
			Assert.Equal(100, Saldo(1, 1));
			Assert.Equal(45, Saldo(1, 2));
			Assert.Equal(60m, (decimal)Movimentos(Origem).Single()["Valor"]);
			Assert.Equal(new[] { (30, 60m) }, Lancamentos(Ficha));
			Assert.Equal(new[] { "ALTERAÇÃO 1", "INCLUSÃO 2" }, Tabela("TransacaoRealizadaBO").Skip(1).Select(t => t["Operacao"] + " " + t["IdsDosRegistros"][0]));

			Ok(Post("ExcluiAplicacaoDeInsumo", new { UidAplicacao = "A1" }));
			Assert.Equal(50, Saldo(1, 2));
			Assert.Empty(Movimentos(Origem));
			Assert.Empty(Lancamentos(Ficha));
			// A second exclusion of the same uid finds nothing and fails.
			Falha(Post("ExcluiAplicacaoDeInsumo", new { UidAplicacao = "A1" }), "Aplicação não encontrada.");
		}

		[Fact]
		public void RetiradaEDevolucaoComSeusLancamentos()
		{
			// Mensagem carries the id of each created movement, and the accounting entries must
			// reference those ids as IdOrigem in the same order.
			int retirada = (int)Ok(Post("SalvaRetiradaDeInsumo", new { IdOrdem = 1, Data = "2024-03-05", IdLocalDeArmazenagem = 1, IdItemDeEstoque = 1, Quantidade = 20m }))["Mensagem"];
			int devolucao = (int)Ok(Post("SalvaDevolucaoDeInsumo", new { IdOrdem = 1, Data = "2024-03-06", IdLocalDeArmazenagem = 1, IdItemDeEstoque = 1, Quantidade = 5m }))["Mensagem"];
			Assert.Equal(85, Saldo(1, 1));
			// The 20 L withdrawn at 10 charge 200 to the field's account 30; the 5 L returned go
			// back to the herbicide's stock account 11 at 50.
			Assert.Equal(new[] { (30, 200m), (11, 50m) }, Lancamentos("MovimentoDeEstoque"));
			Assert.Equal(new[] { retirada, devolucao }, Tabela("LancamentoContabilBO").Select(l => (int)l["IdOrigem"]));

			// 500 L exceed the 85 left and are refused.
			Falha(Post("SalvaRetiradaDeInsumo", new { IdOrdem = 1, Data = "2024-03-07", IdLocalDeArmazenagem = 1, IdItemDeEstoque = 1, Quantidade = 500m }), "Saldo insuficiente");
			Ok(Post("ExcluiRetiradaDeInsumo", new { IdOrdem = 1, IdMovimento = retirada }));
			Ok(Post("ExcluiDevolucaoDeInsumo", new { IdOrdem = 1, IdMovimento = devolucao }));
			Assert.Equal(100, Saldo(1, 1));
			Assert.Empty(Lancamentos("MovimentoDeEstoque"));
		}

		[Fact]
		public void ApontamentoComCombustivelTrocadoEExcluido()
		{
			// 5000 L exceed the 1000 of diesel in the depot.
			Falha(Post("SalvaApontamentoDeOrdemDeServico", Apontamento(0, 2, 5000)), "Saldo insuficiente de DIESEL");
			Ok(Post("SalvaApontamentoDeOrdemDeServico", Apontamento(0, 2, 50)));
			int id = (int)Tabela("ApontamentoBO").Single()["Id"];
			Assert.Equal(950, Saldo(2, 1));
			// 50 L of diesel at 6000/1000 = 6 cost 300.
			Assert.Equal(new[] { (30, 300m) }, Lancamentos("Apontamento de OS"));

			// Resaving the same record with petrol returns the diesel and takes 20 L of petrol at
			// 1400/200 = 7, so the single entry becomes 140 instead of a second entry being added.
			Ok(Post("SalvaApontamentoDeOrdemDeServico", Apontamento(id, 3, 20)));
			Assert.Equal(1000, Saldo(2, 1));
			Assert.Equal(180, Saldo(3, 1));
			Assert.Equal(new[] { (30, 140m) }, Lancamentos("Apontamento de OS"));
			// This body has no end time, machine or filling place and is refused with the message
			// shown.
			Falha(Post("SalvaApontamentoDeOrdemDeServico", new { IdApontamento = 0, IdOrdem = 1, DataEHoraInicio = "2024-03-05T07:00:00", IdCombustivel = 3, QuantidadeDeCombustivel = 5m }), "Informe o combustível");

			Ok(Post("ExcluiApontamentoDeOrdemDeServico", new { IdOrdem = 1, IdApontamento = id }));
			Assert.Equal(200, Saldo(3, 1));
			Assert.Empty(Tabela("ApontamentoBO"));
			Assert.Empty(Lancamentos("Apontamento de OS"));
		}

		[Fact]
		public void OrdemAprovadaPorUsuarioEEncerrada()
		{
			// A withdrawal the user recorded on the order is no approval.
			Ok(Post("SalvaRetiradaDeInsumo", new { IdOrdem = 1, Data = "2024-03-05", IdLocalDeArmazenagem = 1, IdItemDeEstoque = 1, Quantidade = 20m }));
			// The seeded parameter asks for two approvals; ADMIN gives the first and may not give
			// another.
			Ok(Post("AprovaOrdemDeServico", new { IdOrdem = 1 }));
			Falha(Post("AprovaOrdemDeServico", new { IdOrdem = 1 }), "Um usuário só pode aprovar cada OS uma única vez!");
			Ok(Post("AprovaOrdemDeServico", new { IdOrdem = 1 }, Servidor.NovaSessao(Banco, 2, "JOAO")));
			// JOAO's approval reached two, so a third user is refused.
			Falha(Post("AprovaOrdemDeServico", new { IdOrdem = 1 }, Servidor.NovaSessao(Banco, 3, "MARIA")), "A ordem já contém as aprovações necessárias!");

			Ok(Post("EncerraOrdemDeServico", new { IdOrdem = 1 }));
			Falha(Post("EncerraOrdemDeServico", new { IdOrdem = 1 }), "Ordem de serviço encerrada!");
			// Order 2 points at a purchase order, so it cannot be closed through this service.
			Falha(Post("EncerraOrdemDeServico", new { IdOrdem = 2 }), "O encerramento de ordens de serviços terceirizadas deve ser realizado através do Gerente Rural desktop!");
			// The seeded order 1 is the first row and must hold both approvals and a closing date.
			JToken ordem = Tabela("OrdemDeServicoBO").First();
			Assert.Equal(2, (int)ordem["NumeroDeAprovacoes"]);
			Assert.NotNull(ordem["DataDeEncerramento"]);
		}

		[Fact]
		public void ListasMostramOQueFoiGravado()
		{
			Ok(Post("IncluiAplicacaoDeInsumo", Aplicacao("A1", "2024-03-10", 1, 10)));
			Ok(Post("SalvaRetiradaDeInsumo", new { IdOrdem = 1, Data = "2024-03-05", IdLocalDeArmazenagem = 1, IdItemDeEstoque = 1, Quantidade = 20m }));
			Ok(Post("SalvaApontamentoDeOrdemDeServico", Apontamento(0, 2, 50)));

			// Lists are read back through the service to confirm they show what the posts saved.
			JToken aplicacao = Servidor.Get("MobileAPIService", "ListaAplicacoesDeInsumos", "sessionId", sessao)["Aplicacoes"].Single();
			Assert.Equal(("A1", 10m, 1), ((string)aplicacao["UidAplicacao"], (decimal)aplicacao["QuantidadeTotal"], (int)aplicacao["IdLocalDeArmazenagem"]));

			JObject lista = Servidor.Get("MobileAPIService", "ListaOrdensDeServicos", "sessionId", sessao);
			JToken ordem = lista["Ordens"].Single(o => (int)o["Id"] == 1);
			Assert.Equal(2, lista["Ordens"].Count());
			Assert.Equal(20m, (decimal)ordem["Movimentos"].Single()["Quantidade"]);
			Assert.Equal(50m, (decimal)ordem["Apontamentos"].Single()["QuantidadeDeCombustivel"]);
			// An unknown session id makes this list answer with status 500 rather than an empty
			// list.
			Assert.Equal(500, (int)Servidor.Get("MobileAPIService", "ListaOrdensDeServicos", "sessionId", "x")["HttpStatus"]);
		}

		[Fact]
		public void FichaDeEstoqueReavaliaRecusaSaldoNegativoEBloqueia()
		{
			// Fungicide in the shed: 50 L worth 500 on 1 January and 50 L worth 1500 on 1 March.
			Ok(Post("IncluiAplicacaoDeInsumo", Aplicacao("F1", "2024-03-10", 2, 50, 4)));
			// 50 L at that date's average of (500 + 1500)/100 = 20 cost 1000.
			Assert.Equal(new[] { (30, 1000m) }, Lancamentos(Ficha));

			// Written off back on 1 February at 10 a litre: 10 L worth 100 are left before March, so F1 becomes 50/60 of 1600.
			Ok(Post("IncluiAplicacaoDeInsumo", Aplicacao("F2", "2024-02-01", 2, 40, 4)));
			// F2 costs 40 × 500/50 = 400; F1 is revalued to 50/60 × 1600 = 1333.33, rounded to two
			// places, and its movement keeps its place ahead of F2's.
			Assert.Equal(new[] { 1333.33m, 400m }, Movimentos(Origem).Select(m => (decimal)m["Valor"]));
			JToken evento = Tabela("EventoBO").Single();
			// The revaluation is recorded as one event holding F1's new value, already marked
			// processed.
			Assert.Equal((1333.33m, true), ((decimal)evento["Valor"], (bool)evento["Processado"]));
			// F1's entry now follows F2's in the table, carrying the revalued amount.
			Assert.Equal(new[] { (30, 400m), (30, 1333.33m) }, Lancamentos(Ficha));

			// 20 L on 5 March leave 40 L for the 50 L of 10 March: refused, nothing kept.
			Falha(Post("IncluiAplicacaoDeInsumo", Aplicacao("F3", "2024-03-05", 2, 20, 4)), "Saldo insuficiente de FUNGICIDA em GALPÃO no dia 10/03/2024!");
			// Only F1 and F2 remain, and the shed keeps 100 − 50 − 40 = 10 L.
			Assert.Equal(2, Tabela("FichaDeAplicacaoDeInsumosBO").Count);
			Assert.Equal(10, Saldo(4, 2));

			// The host runs in this process, so a lock taken here with the shed's and the
			// fungicide's ids is the one the service checks; taking it must succeed.
			FichaDeEstoqueLockControl bloqueio = new FichaDeEstoqueLockControl();
			Assert.True(bloqueio.BloqueiaFicha(2, 4));
			Falha(Post("IncluiAplicacaoDeInsumo", Aplicacao("F4", "2024-03-11", 2, 5, 4)), "Ficha de estoque em uso. Tente novamente mais tarde.");
			// While the lock is held, both inclusion and exclusion are refused without touching
			// stock.
			Falha(Post("ExcluiAplicacaoDeInsumo", new { UidAplicacao = "F1" }), "Ficha de estoque em uso. Tente novamente mais tarde.");
			bloqueio.DesbloqueiaFicha(2, 4);
			// After unlocking, the same inclusion succeeds and leaves 10 − 5 = 5 L.
			Ok(Post("IncluiAplicacaoDeInsumo", Aplicacao("F4", "2024-03-11", 2, 5, 4)));
			Assert.Equal(5, Saldo(4, 2));
		}
	}
}
