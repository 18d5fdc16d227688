/*
 * Exercises the purchasing workflow: requisitions with versions and approval steps, orders made
 * directly or from a quotation map, user approval limits, service measurements and transport
 * documents. Each test calls Semeia to reload the COMPRASORDENS database with a company, two
 * users, three suppliers and any extra tables, and gets a session back. It then drives operations
 * through the local Post and Get helpers and checks responses, e-mail files or raw tables. Within
 * a test, later assertions depend on the state left by earlier calls, so the order of steps
 * matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class ComprasOrdensTests
	{
		private const string Banco = "COMPRASORDENS";
		/// <summary>
		/// The address is new on each run, so e-mail counts for it are not inflated by files that
		/// earlier runs wrote to the same folder.
		/// </summary>
		private static readonly string Aprovador = $"aprovador.{Guid.NewGuid():N}@fazenda.local";

		/// <summary>
		/// porAlcada adds the parameter that turns on approval limits. empenho sets the company
		/// flag that the empenho test expects to reject orders without requisition origins. User 1
		/// has a limit of 100000 and the approver address; user 2 has a limit of 100 and an empty
		/// e-mail. Supplier 11 is the only one with a ledger account, 200.
		/// </summary>
		private static string Semeia(bool porAlcada = false, bool empenho = false, params KeyValuePair<string, object[]>[] outras)
		{
			Dictionary<string, object[]> tabelas = new Dictionary<string, object[]>
			{
				["EmpresaBO"] = new object[] { new { Id = 1, Nome = "FAZENDA", ControlarComprasPorEmpenho = empenho } },
				["UsuarioBO"] = new object[] { new { Id = 1, Nome = "ADMIN", Email = Aprovador, ValorAlcadaCompras = 100000m }, new { Id = 2, Nome = "COMPRADOR", Email = "", ValorAlcadaCompras = 100m } },
				["ClienteFornecedorBO"] = new object[] { new { Id = 10, Nome = "AGRO INSUMOS" }, new { Id = 11, Nome = "TRANSPORTES", IdContaContabil = 200 }, new { Id = 12, Nome = "CASA RURAL" } },
				["ParametroDeSistemaBO"] = porAlcada ? new object[] { new { Id = 1, Nome = "APROVACAO_DE_COMPRAS_POR_ALCADA", Valor = "1" } } : new object[0]
			};
			// This uses indexer assignment rather than Add, so a key from outras such as
			// OrdemDeCompraBO replaces the default table instead of throwing.
			foreach (KeyValuePair<string, object[]> tabela in outras) tabelas[tabela.Key] = tabela.Value;
			Servidor.Semeia(Banco, tabelas);
			return Servidor.NovaSessao(Banco);
		}

		private static KeyValuePair<string, object[]> Tabela(string nome, params object[] registros) => new KeyValuePair<string, object[]>(nome, registros);

		/// <summary>
		/// Each order has one item whose id equals the order id: 100 units at 10, for a total of
		/// 1000. It is dated today and has no requisition origins.
		/// </summary>
		private static object Ordem(string situacao = "Aprovada", int id = 1, bool frotas = false, bool agricola = false) => new { Id = id, IdEmpresa = 1, Numero = id, Data = DateTime.Today, IdFornecedor = 10, IdMoeda = 1, Situacao = situacao, IsFrotas = frotas, IsServicoAgricola = agricola, Itens = new[] { new { Id = id, Descricao = "PULVERIZAÇÃO", Quantidade = 100m, ValorUnitario = 10m, Origens = new object[0] } } };

		private static JObject Post(string sessao, string operacao, object corpo) => Servidor.Post("ComprasAPIService", operacao, sessao, corpo);

		private static JToken Ok(JObject resposta)
		{
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			// Unlike the fleet tests' helper, this decodes only a string Dados; any other Dados
			// type yields null.
			return resposta["Dados"]?.Type == JTokenType.String ? Servidor.Dados(resposta) : null;
		}

		/// <summary>
		/// Checks failure and that the message contains the given fragment, so the service may add
		/// text around it.
		/// </summary>
		private static void Falha(JObject resposta, string mensagem)
		{
			Assert.False((bool)resposta["IsSucesso"]);
			Assert.Contains(mensagem, (string)resposta["Mensagem"]);
		}

		/// <summary>
		/// Passes every GET through Ok, so an unsuccessful response fails the test and a successful
		/// one returns the decoded payload directly.
		/// </summary>
		private static JToken Get(string sessao, string operacao, params string[] nomeValor) => Ok(Servidor.Get("ComprasAPIService", operacao, new[] { "sessionId", sessao }.Concat(nomeValor).ToArray()));

		/// <summary>
		/// Returns 0 when the folder does not exist yet. Callers compare counts taken before and
		/// after a step, because the folder keeps files from other tests.
		/// </summary>
		private static int Emails(string endereco) => Directory.Exists("/tmp/backend-emails") ? Directory.GetFiles("/tmp/backend-emails", "*.eml").Count(f => File.ReadAllText(f).Contains(endereco)) : 0;

		/// <summary>
		/// Id 0 creates a requisition, and an existing id saves a new version of it. The single
		/// item always has id 0 and stock item 5.
		/// </summary>
		private static int SalvaRequisicao(string sessao, int id = 0, decimal quantidade = 10) => (int)Ok(Post(sessao, "SalvaRequisicaoDeCompra", new { Id = id, IdEmpresa = 1, Data = DateTime.Today, Solicitante = "JOÃO", Itens = new[] { new { Id = 0, IdItemDeEstoque = 5, Descricao = "ADUBO", Quantidade = quantidade } } }))["Id"];

		private static string Situacao(string sessao, int id) => (string)Get(sessao, "ConsultaRequisicaoDeCompra", "idRequisicao", id.ToString())["SituacaoDaRequisicao"];

		[Fact]
		public void RequisicaoGuardaCadaVersaoEApareceNasListas()
		{
			string sessao = Semeia();
			int id = SalvaRequisicao(sessao);
			// Saving again with the same id returns that id rather than a new one.
			Assert.Equal(id, SalvaRequisicao(sessao, id, 25));

			JToken atual = Get(sessao, "ConsultaRequisicaoDeCompra", "idRequisicao", id.ToString());
			// Two saves give version 2, and version 1 still keeps the original quantity of 10.
			Assert.Equal(2, (int)atual["NumeroDaVersao"]);
			Assert.Equal(25m, (decimal)atual["Itens"][0]["Quantidade"]);
			Assert.Equal(10m, (decimal)Get(sessao, "ConsultaVersaoDeRequisicaoDeCompra", "idRequisicao", id.ToString(), "numeroDaVersao", "1")["Itens"][0]["Quantidade"]);
			Assert.Equal("Aguardando solicitação de pré-aprovação", (string)atual["SituacaoDaRequisicao"]);

			// A new, unapproved requisition matches only the company/date filter. The open and
			// "without map" lists show it only after approval, as the next test confirms.
			Assert.Single(Ok(Post(sessao, "ListaRequisicoesDeCompras", new { IdEmpresa = 1, DataInicial = DateTime.Today }))["Requisicoes"]);
			Assert.Empty(Ok(Post(sessao, "ListaRequisicoesDeCompras", new { SituacaoDaRequisicao = "Aprovada" }))["Requisicoes"]);
			Assert.Empty(Get(sessao, "ListaRequisicoesDeComprasEmAberto", "idEmpresa", "1"));
			Assert.Empty(Get(sessao, "ListaRequisicoesDeComprasSemMapa")["Requisicoes"]);
			// Each save adds one log entry: the first is INCLUSÃO and the second ALTERAÇÃO.
			Assert.Equal(new[] { "INCLUSÃO", "ALTERAÇÃO" }, Servidor.Tabela(Banco, "TransacaoRealizadaBO").Select(t => (string)t["Operacao"]));

			// Aprovar on save approves at once, skipping the request steps, and logs APROVAÇÃO.
			// This body has no items and no Id.
			int aprovada = (int)Ok(Post(sessao, "SalvaRequisicaoDeCompra", new { IdEmpresa = 1, Data = DateTime.Today, Aprovar = true }))["Id"];
			Assert.Equal("Aprovada", Situacao(sessao, aprovada));
			Assert.Equal("APROVAÇÃO", (string)Servidor.Tabela(Banco, "TransacaoRealizadaBO").Last()["Operacao"]);
		}

		[Fact]
		public void RequisicaoPassaPelasSolicitacoesPorEMailEAprovacoes()
		{
			string sessao = Semeia();
			int id = SalvaRequisicao(sessao);
			int emails = Emails(Aprovador);

			// Each step of the sequence (request pre-approval, pre-approve, request approval) is
			// followed by a check of the new situation.
			Ok(Post(sessao, "SolicitaPreAprovacaoDeRequisicaoDeCompra", new { IdRequisicao = id, IdsUsuariosDeDestino = new[] { 1 } }));
			Assert.Equal("Aguardando pré-aprovação", Situacao(sessao, id));
			Ok(Post(sessao, "PreAprovaRequisicoesDeCompras", new[] { id }));
			Assert.Equal("Aguardando providências para aprovação", Situacao(sessao, id));
			Ok(Post(sessao, "SolicitaAprovacaoDeRequisicaoDeCompra", new { IdRequisicao = id, IdsUsuariosDeDestino = new[] { 1, 2 } }));
			Assert.Equal("Aguardando aprovação", Situacao(sessao, id));
			// Two messages reach the approver, one for each request naming user 1. User 2 has an
			// empty address.
			Assert.Equal(emails + 2, Emails(Aprovador));
			// The text of the last log entry is the recipient's address.
			Assert.Equal(Aprovador, (string)Servidor.Tabela(Banco, "TransacaoRealizadaBO").Last()["Texto"]);

			// Steps out of sequence are refused: pre-approving twice, or closing the purchase
			// before approval.
			Falha(Post(sessao, "PreAprovaRequisicoesDeCompras", new[] { id }), "Operação não permitida");
			Falha(Post(sessao, "AtribuiSituacaoDeCompraEncerradaEmRequisicoes", new[] { id }), "não está aprovada");
			Ok(Post(sessao, "AprovaRequisicoesDeCompras", new[] { id }));
			Assert.Equal("Aprovada", Situacao(sessao, id));
			Assert.Single(Get(sessao, "ListaRequisicoesDeComprasEmAberto", "idEmpresa", "1"));
			Assert.Single(Get(sessao, "ListaRequisicoesDeComprasSemMapa")["Requisicoes"]);
			Falha(Post(sessao, "SolicitaPreAprovacaoDeRequisicaoDeCompra", new { IdRequisicao = id, IdsUsuariosDeDestino = new[] { 1 } }), "Operação não permitida");

			// The unknown id 99 fails the whole batch, and the check below shows the requisition
			// is still Aprovada.
			Falha(Post(sessao, "AtribuiSituacaoDeCompraEncerradaEmRequisicoes", new[] { id, 99 }), "Requisição não encontrada!");
			Assert.Equal("Aprovada", Situacao(sessao, id));
			Ok(Post(sessao, "AtribuiSituacaoDeCompraEncerradaEmRequisicoes", new[] { id }));
			Assert.Equal("Compra encerrada", Situacao(sessao, id));
			Ok(Post(sessao, "DesfazSituacaoDeCompraEncerradaEmRequisicoes", new[] { id }));
			Assert.Equal("Aprovada", Situacao(sessao, id));
		}

		[Fact]
		public void OrdemFeitaDaRequisicaoEAprovadaListadaComSaldoEExcluida()
		{
			string sessao = Semeia();
			int idRequisicao = SalvaRequisicao(sessao);
			Ok(Post(sessao, "AprovaRequisicoesDeCompras", new[] { idRequisicao }));
			// The item id is read back because the order's origin must refer to the saved
			// requisition item.
			int idItemDeRequisicao = (int)Get(sessao, "ConsultaRequisicaoDeCompra", "idRequisicao", idRequisicao.ToString())["Itens"][0]["Id"];
			var origem = new { IdRequisicao = idRequisicao, IdItemDeRequisicao = idItemDeRequisicao, QuantidadeRequisitada = 12m };
			// The order uses currency 2 at a rate of 5, and 12 units at 100 give 1200.
			JToken salva = Ok(Post(sessao, "SalvaOrdemDeCompra", new { IdOrdem = 0, IdEmpresa = 1, Data = DateTime.Today, IdFornecedor = 10, IdMoeda = 2, Cotacao = 5m, Itens = new[] { new { Id = 0, IdItemDeEstoque = 5, Descricao = "ADUBO", Quantidade = 12m, ValorUnitario = 100m, Origens = new[] { origem } } } }));
			string id = (string)salva["Id"];
			// Saving the order changes the requisition item's quantity from 10 to the 12 requested
			// by the origin.
			Assert.Equal(12m, (decimal)Get(sessao, "ConsultaRequisicaoDeCompra", "idRequisicao", idRequisicao.ToString())["Itens"][0]["Quantidade"]);
			// The foreign-currency document holds 1200, which is 12 × 100 and not multiplied by
			// the rate of 5.
			Assert.Equal(1200m, (decimal)Servidor.Tabela(Banco, "DocumentoEmMoedaEstrangeiraBO").Single()["Valor"]);

			JToken ordem = Get(sessao, "ConsultaOrdemDeCompra", "idOrdem", id);
			Assert.Equal(new object[] { 1, "Aguardando aprovação", "AGRO INSUMOS", 1200m }, new object[] { (int)ordem["Numero"], (string)ordem["Situacao"], (string)ordem["NomeDoFornecedor"], (decimal)ordem["ValorLiquido"] });
			Assert.Equal(id, (string)Get(sessao, "ConsultaUltimaOrdemDeCompraDaEmpresa", "idEmpresa", "1")["IdOrdem"]);
			Assert.Single(Get(sessao, "ListaOrdensDeComprasDoPeriodo", "dataInicial", DateTime.Today.ToString("dd/MM/yyyy"), "dataFinal", DateTime.Today.ToString("dd/MM/yyyy"))["Ordens"]);
			Assert.Single(Get(sessao, "ListaItensDeOrdensDeComprasDoFornecedor", "idFornecedor", "10")["Ordens"]);
			// An order that is still awaiting approval has no balance to receive.
			Assert.Empty(Get(sessao, "ListaOrdensDeCompraComSaldoAReceber", "idFornecedor", "10", "idEmpresa", "1"));

			int emails = Emails(Aprovador);
			Ok(Post(sessao, "SolicitaAprovacaoDeOrdemDeCompra", new { IdOrdem = int.Parse(id), IdsUsuariosDeDestino = new[] { 1 } }));
			Assert.Equal(emails + 1, Emails(Aprovador));
			// Approval returns one result per order, and its Dados holds the new situation.
			Assert.Equal("Aprovada", (string)Ok(Post(sessao, "AprovaOrdensDeCompras", new[] { int.Parse(id) }))[0]["Dados"]);
			// Even with an empty idEmpresa, the approved order is listed with the whole 1200 still
			// to receive. Its item has all 12 units pending and no deliveries.
			Assert.Equal(1200m, (decimal)Get(sessao, "ListaOrdensDeCompraComSaldoAReceber", "idFornecedor", "10", "idEmpresa", "")[0]["ValorAReceber"]);
			JToken item = Get(sessao, "ListaItensDeOrdensDeComprasComSaldoAReceber", "idFornecedor", "10", "idItemDeEstoque", "5", "idEmpresa", "1")["Itens"].Single();
			Assert.Equal(12m, (decimal)item["SaldoAReceber"]);
			Assert.Empty(Get(sessao, "ListaEntregasDeItemDeOrdem", "idItemDeOrdemDeCompra", (string)item["IdItemDeOrdemDeCompra"])["Entregas"]);

			// Deleting the order also removes its foreign-currency document, and a second delete
			// reports the order as not found.
			Ok(Post(sessao, "ExcluiOrdemDeCompra", int.Parse(id)));
			Assert.Empty(Servidor.Tabela(Banco, "OrdemDeCompraBO"));
			Assert.Empty(Servidor.Tabela(Banco, "DocumentoEmMoedaEstrangeiraBO"));
			Falha(Post(sessao, "ExcluiOrdemDeCompra", int.Parse(id)), "Ordem não encontrada!");
		}

		[Fact]
		public void AlcadaDoUsuarioLimitaAprovacaoEEmpenhoExigeRequisicaoAprovada()
		{
			// Limits are turned on, and order 1, worth 100 × 10 = 1000, is awaiting approval.
			string sessao = Semeia(porAlcada: true, outras: Tabela("OrdemDeCompraBO", Ordem("Aguardando aprovação")));
			// Opens a session as user 2, whose limit is 100.
			string comprador = Servidor.NovaSessao(Banco, 2, "COMPRADOR");
			// 1000 is over 100. Saving a new order with Aprovar at 1 × 500 also goes over it, and
			// the next check shows no row was created.
			Falha(Post(comprador, "AprovaOrdensDeCompras", new[] { 1 }), "Alçada insuficiente!");
			Falha(Post(comprador, "SalvaOrdemDeCompra", new { IdOrdem = 0, IdEmpresa = 1, IdFornecedor = 10, Aprovar = true, Itens = new[] { new { Descricao = "X", Quantidade = 1m, ValorUnitario = 500m } } }), "Alçada insuficiente!");
			Assert.Single(Servidor.Tabela(Banco, "OrdemDeCompraBO"));
			Ok(Post(sessao, "AprovaOrdensDeCompras", new[] { 1 }));
			// As user 2, saving again the approved order as returned by ConsultaOrdemDeCompra is
			// also refused because of the limit.
			Falha(Post(comprador, "SalvaOrdemDeCompra", Get(sessao, "ConsultaOrdemDeCompra", "idOrdem", "1")), "Alçada insuficiente!");
			// A single unknown id, 7, fails the whole batch.
			Falha(Post(sessao, "AprovaOrdensDeCompras", new[] { 1, 7 }), "Ordem não encontrada!");

			// Reseeds with empenho on and with no OrdemDeCompraBO table. The check below expects
			// that table to be empty.
			sessao = Semeia(empenho: true);
			// Items with no requisition origins are rejected as not committed, and no order is
			// stored.
			Falha(Post(sessao, "SalvaOrdemDeCompra", new { IdOrdem = 0, IdEmpresa = 1, IdFornecedor = 10, Itens = new[] { new { Descricao = "ADUBO", Quantidade = 1m, ValorUnitario = 5m } } }), "não está empenhado");
			Assert.Empty(Servidor.Tabela(Banco, "OrdemDeCompraBO"));
		}

		[Fact]
		public void OrdensDeFrotasAVincularEDeServicosAgricolasSaoAsAprovadas()
		{
			// Orders 1 and 2 are approved, and 3 and 4 are awaiting approval. Orders 1 and 3 are
			// fleet orders; 2 and 4 are agricultural.
			string sessao = Semeia(outras: Tabela("OrdemDeCompraBO", Ordem(id: 1, frotas: true), Ordem(id: 2, agricola: true), Ordem("Aguardando aprovação", 3, frotas: true), Ordem("Aguardando aprovação", 4, agricola: true)));
			// Only approved orders are listed, so order 2 is the only agricultural one.
			Assert.Equal(new[] { 2 }, Get(sessao, "ListaOrdensDeComprasDeServicosAgricolas")["Ordens"].Select(o => (int)o["IdOrdem"]));
			// FORNECEDOR searches by supplier name, and the lower-case "agro" matches AGRO
			// INSUMOS. "casa" finds nothing because every order is for supplier 10. NUMERO "1"
			// finds order 1 by its number.
			Assert.Equal(new[] { 1 }, Get(sessao, "ListaOrdensDeComprasFrotasAVincular", "opcaoDeBusca", "FORNECEDOR", "argumentoBusca", "agro").Select(o => (int)o["IdOrdem"]));
			Assert.Empty(Get(sessao, "ListaOrdensDeComprasFrotasAVincular", "opcaoDeBusca", "FORNECEDOR", "argumentoBusca", "casa"));
			Assert.Equal(new[] { 1 }, Get(sessao, "ListaOrdensDeComprasFrotasAVincular", "opcaoDeBusca", "NUMERO", "argumentoBusca", "1").Select(o => (int)o["IdOrdem"]));
		}

		[Fact]
		public void MapaComDoisFornecedoresViraOrdemDoEscolhido()
		{
			string sessao = Semeia();
			// The IdItemDeRequisicao of 1 used below relies on the first requisition item in a
			// fresh seed getting id 1.
			int idRequisicao = SalvaRequisicao(sessao, quantidade: 8);
			Ok(Post(sessao, "AprovaRequisicoesDeCompras", new[] { idRequisicao }));
			// Builds one quotation for requisition item 1. Only supplier 10's quotation is marked
			// as chosen.
			var cotacao = new Func<decimal, bool, object>((valor, escolhida) => new { IdItemDeRequisicao = 1, ValorUnitario = valor, IsEscolhida = escolhida });
			int id = (int)Ok(Post(sessao, "SalvaMapaDeCotacoes", new { Id = 0, IdEmpresa = 1, Data = new DateTime(2024, 3, 15), Descricao = "ADUBOS", Itens = new[] { new { IdRequisicao = idRequisicao, IdItemDeRequisicao = 1, IdItemDeEstoque = 5, Descricao = "ADUBO", Quantidade = 8m } }, Fornecedores = new[] { new { IdFornecedor = 10, Cotacoes = new[] { cotacao(90m, true) } }, new { IdFornecedor = 12, Cotacoes = new[] { cotacao(95m, false) } } } }))["Id"];

			// The tree groups maps by the year and month of Data: one in March 2024 and none in
			// April.
			Assert.Equal(1, (int)Get(sessao, "ListaArvoreDeMapasDeCotacoes")["Anos"].Single(a => (int)a["Ano"] == 2024)["Meses"].Single(m => (int)m["Mes"] == 3)["Quantidade"]);
			Assert.Single(Get(sessao, "ListaMapasDeCotacoesDoAno", "ano", "2024")["Mapas"]);
			Assert.Single(Get(sessao, "ListaMapasDeCotacoesDoMes", "ano", "2024", "mes", "3")["Mapas"]);
			Assert.Empty(Get(sessao, "ListaMapasDeCotacoesDoMes", "ano", "2024", "mes", "4")["Mapas"]);
			JToken mapa = Get(sessao, "ConsultaMapaDeCotacoes", "idMapa", id.ToString());
			Assert.Equal(new[] { "AGRO INSUMOS", "CASA RURAL" }, mapa["Fornecedores"].Select(f => (string)f["NomeDoFornecedor"]));
			// Once a requisition is placed in a map, it no longer appears in the "without map"
			// list.
			Assert.Empty(Get(sessao, "ListaRequisicoesDeComprasSemMapa")["Requisicoes"]);

			// Supplier 12 has no chosen quotation, so the order generated for it has no items.
			Assert.Empty(Ok(Post(sessao, "GeraOrdemDeCompra", new { IdMapa = id, IdFornecedor = 12 }))["Itens"]);
			JToken ordem = Ok(Post(sessao, "GeraOrdemDeCompra", new { IdMapa = id, IdFornecedor = 10 }));
			// 8 units at the chosen 90 give 720. The order is only returned and is not stored
			// until SalvaOrdemDeCompra.
			Assert.Equal(720m, (decimal)ordem["ValorLiquido"]);
			Assert.Empty(Servidor.Tabela(Banco, "OrdemDeCompraBO"));
			Ok(Post(sessao, "SalvaOrdemDeCompra", ordem));
			Assert.Equal(10, (int)Servidor.Tabela(Banco, "OrdemDeCompraBO").Single()["IdFornecedor"]);

			Ok(Post(sessao, "ExcluiMapaDeCotacoes", id));
			Assert.Empty(Servidor.Tabela(Banco, "MapaDeCotacoesBO"));
		}

		[Fact]
		public void MedicaoAcimaDaContratadaPedeAprovacaoEMedicaoComNotaNaoSaiExcluida()
		{
			// Measurement 5, for 10 units, is already tied to an invoice item, which later blocks
			// its deletion.
			var comNota = new { Id = 5, IdOrdemDeCompra = 1, IdItemDeOrdemDeCompra = 1, Quantidade = 10m, ItensDeNotasFiscais = new[] { new { IdNotaFiscal = 3, IdItemDeNotaFiscal = 1, Quantidade = 10m } } };
			string sessao = Semeia(outras: new[] { Tabela("OrdemDeCompraBO", Ordem()), Tabela("MedicaoDeServicoBO", comNota) });
			// Builds new measurements against item 1 of order 1, which is contracted at 100 units.
			object Medicao(decimal quantidade) => new { Id = 0, IdOrdemDeCompra = 1, IdItemDeOrdemDeCompra = 1, Data = DateTime.Today, Quantidade = quantidade };

			// 10 + 80 = 90, which is within the 100 contracted, so no approval row is created.
			int dentro = (int)Ok(Post(sessao, "SalvaMedicaoDeServico", Medicao(80m)))["Id"];
			Assert.Empty(Servidor.Tabela(Banco, "AprovacaoBO"));
			// 90 + 30 = 120, which exceeds 100, so a pending MEDICAO_ACIMA_DA_CONTRATADA approval
			// is opened for this measurement, requested by user 1.
			int acima = (int)Ok(Post(sessao, "SalvaMedicaoDeServico", Medicao(30m)))["Id"];
			JToken aprovacao = Servidor.Tabela(Banco, "AprovacaoBO").Single();
			Assert.Equal(new object[] { "MEDICAO_ACIMA_DA_CONTRATADA", acima, "Pendente", 1 }, new object[] { (string)aprovacao["CodigoDaOperacao"], (int)aprovacao["IdDocumento"], (string)aprovacao["Situacao"], (int)aprovacao["IdUsuarioSolicitante"] });
			Assert.Equal("INCLUSÃO", (string)Servidor.Tabela(Banco, "TransacaoRealizadaBO").Last()["Operacao"]);

			JToken medicao = Get(sessao, "ConsultaMedicaoDeServico", "idMedicao", acima.ToString());
			// QuantidadeMedida is the sum of all measurements of the item: 10 + 80 + 30 = 120.
			Assert.Equal(new[] { 30m, 100m, 120m }, new[] { (decimal)medicao["Quantidade"], (decimal)medicao["QuantidadeContratada"], (decimal)medicao["QuantidadeMedida"] });

			// Both failing batches leave "dentro" in place, as the later successful delete of it
			// shows.
			Falha(Post(sessao, "ExcluiMedicoes", new[] { dentro, 5 }), "notas fiscais de entrada");
			Falha(Post(sessao, "ExcluiMedicoes", new[] { dentro, 77 }), "Medição não encontrada!");
			Ok(Post(sessao, "ExcluiMedicoes", new[] { dentro, acima }));
			Assert.Equal(5, (int)Servidor.Tabela(Banco, "MedicaoDeServicoBO").Single()["Id"]);
		}

		[Fact]
		public void ConhecimentoContabilizaEEntregaSemDobrarAoSalvarDeNovo()
		{
			string sessao = Semeia(outras: Tabela("OrdemDeCompraBO", Ordem()));
			// Carrier 11 has ledger account 200, the classification is 300, and the document
			// carries 60 of the order's 100 units.
			var conhecimento = new { Id = 0, IdEmpresa = 1, IdTransportadora = 11, Numero = 321, Serie = "1", DataDeEmissao = DateTime.Today, Valor = 450m, IdOrdemDeCompra = 1, IdItemDeOrdemDeCompra = 1, QuantidadeTransportada = 60m, ClassificacaoContabil = 300 };
			int id = (int)Ok(Post(sessao, "SalvaConhecimentoDeTransporte", conhecimento))["Id"];
			// Saves again with the returned id, changing the value to 500 and the quantity to 70.
			Ok(Post(sessao, "SalvaConhecimentoDeTransporte", new { Id = id, conhecimento.IdEmpresa, conhecimento.IdTransportadora, conhecimento.Numero, conhecimento.Serie, conhecimento.DataDeEmissao, Valor = 500m, conhecimento.IdOrdemDeCompra, conhecimento.IdItemDeOrdemDeCompra, QuantidadeTransportada = 70m, conhecimento.ClassificacaoContabil }));

			// After two saves there is still a single ledger entry. It carries the new 500 across
			// accounts 300 and 200, with balanced debits and credits.
			JToken lancamento = Servidor.Tabela(Banco, "LancamentoContabilBO").Single();
			Assert.Equal("FreteDeVenda", (string)lancamento["Origem"]);
			Assert.Equal(new[] { 300, 200 }, lancamento["Partidas"].Select(p => (int)p["IdContaContabil"]));
			Assert.Equal(500m, lancamento["Partidas"].Sum(p => (decimal)p["Debito"]));
			Assert.Equal(500m, lancamento["Partidas"].Sum(p => (decimal)p["Credito"]));
			JToken entregas = Get(sessao, "ListaEntregasDeItemDeOrdem", "idItemDeOrdemDeCompra", "1");
			// A single delivery of 70 replaces the earlier 60, leaving 30 of the 100 to receive.
			Assert.Equal(new[] { 70m, 30m }, new[] { (decimal)entregas["QuantidadeEntregue"], (decimal)entregas["SaldoAReceber"] });
			Assert.Single(entregas["Entregas"]);

			// 31 more units would exceed the remaining 30.
			Falha(Post(sessao, "SalvaConhecimentoDeTransporte", new { Id = 0, IdEmpresa = 1, IdTransportadora = 11, Numero = 322, DataDeEmissao = DateTime.Today, Valor = 10m, IdOrdemDeCompra = 1, IdItemDeOrdemDeCompra = 1, QuantidadeTransportada = 31m, ClassificacaoContabil = 300 }), "passa a quantidade da ordem");
			// Carrier 10 has no ledger account and no order is given, so the save fails for lack
			// of an account.
			Falha(Post(sessao, "SalvaConhecimentoDeTransporte", new { Id = 0, IdEmpresa = 1, IdTransportadora = 10, Numero = 323, DataDeEmissao = DateTime.Today, Valor = 10m, ClassificacaoContabil = 300 }), "Conta contábil não informada");
			// Neither failed save left a document or a delivery behind.
			Assert.Single(Servidor.Tabela(Banco, "ConhecimentoDeTransporteBO"));
			Assert.Single(Servidor.Tabela(Banco, "EntregaDeCompraBO"));
		}
	}
}
