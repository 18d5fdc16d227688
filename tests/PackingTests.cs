/*
 * Drives the packing service through its whole flow: registering packers, technical sheets and
 * production orders, bringing raw material in, filling pallets with boxes that consume raw
 * material and packaging, shipping, delivery confirmations, discards and invoices. Each test gets
 * a freshly seeded database and session from the constructor, and most build their order through
 * Prepara and their pallets through SalvaPallet, which first asks the service for new box ids.
 * Results are checked through the service's own queries and by reading stock balances and
 * accounting entries straight from the database file. The seeded stock sets unit costs of 2 a box
 * and 0.1 a label, and the intake in Prepara sets 2.5 a kilo of raw material.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class PackingTests
	{
		private const string Banco = "PACKING";
		private string sessao;

		/// <summary>
		/// Each item gets stock account 10 + id and cost account 20 + id, so accounts in entries
		/// can be traced back to their items.
		/// </summary>
		private static object Item(int id, string nome) => new { Id = id, Nome = nome, IdContaDeEstoque = 10 + id, IdContaDeCusto = 20 + id };

		/// <summary>
		/// Every opening entry is an input at storage place 1 with origin id 0.
		/// </summary>
		private static object Estoque(int id, int item, decimal quantidade, decimal valor) => new { Id = id, IdItemDeEstoque = item, IdLocalDeArmazenagem = 1, Data = "2024-01-01", IsEntrada = true, Quantidade = quantidade, Valor = valor, Origem = "Saldo inicial", IdOrigem = 0 };

		/// <summary>Raw material (1), box (2), label (3), product (4); 100 boxes and 200 labels in stock.</summary>
		public PackingTests()
		{
			Servidor.Semeia(Banco, new Dictionary<string, object[]>
			{
				["UsuarioBO"] = new object[] { new { Id = 1, Nome = "ADMIN", Senha = "x", Ativo = true } },
				["PackingHouseBO"] = new object[] { new { Id = 1, Nome = "PACKING NORTE", IdEmpresa = 1, IdLocalDeArmazenagem = 1 }, new { Id = 2, Nome = "PACKING SUL", IdEmpresa = 1, IdLocalDeArmazenagem = 2 } },
				["LocalDeArmazenagemBO"] = new object[] { new { Id = 1, Nome = "CÂMARA", IdEmpresa = 1 } },
				["ItemDeEstoqueBO"] = new[] { Item(1, "MANGA"), Item(2, "CAIXA"), Item(3, "ETIQUETA"), Item(4, "MANGA 4KG") },
				["MovimentoDeEstoqueBO"] = new[] { Estoque(1, 2, 100, 200), Estoque(2, 3, 200, 20) },
				["ParametroDeSistemaBO"] = new object[] { new { Id = 1, Nome = "IRPF_ATIVADO", Valor = "1" } },
				["LancamentoIRPFBO"] = new object[] { new { Id = 1, IdLancamentoContabil = 1 }, new { Id = 2, IdLancamentoContabil = 2 } },
				["EmbaladeiraBO"] = new object[] { new { Id = 1, Descricao = "EMBALADEIRA 1", IdPackingHouse = 1 }, new { Id = 2, Descricao = "EMBALADEIRA 2", IdPackingHouse = 1 } }
			});
			sessao = Servidor.NovaSessao(Banco);
		}

		/// <summary>
		/// Prepends the session id to the query's name/value pairs and unwraps the answer through
		/// Ok, so callers get the parsed data or null.
		/// </summary>
		private JToken Get(string operacao, params string[] nomeValor) => Ok(Servidor.Get("PackingAPIService", operacao, new[] { "sessionId", sessao }.Concat(nomeValor).ToArray()));

		private JObject Post(string operacao, object corpo) => Servidor.Post("PackingAPIService", operacao, sessao, corpo);

		private static JToken Ok(JObject resposta)
		{
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			// Dados arrives as a JSON string inside the answer and is parsed only then; otherwise
			// null is returned, so callers that read fields must expect data to be sent.
			return resposta["Dados"]?.Type == JTokenType.String ? Servidor.Dados(resposta) : null;
		}

		private static void Falha(JObject resposta, string mensagem)
		{
			Assert.False((bool)resposta["IsSucesso"]);
			Assert.Contains(mensagem, (string)resposta["Mensagem"]);
		}

		private static JArray Tabela(string nome) => Servidor.Tabela(Banco, nome);
		/// <summary>
		/// Sums the item across every storage place, inputs minus outputs.
		/// </summary>
		private static decimal Saldo(int item) => Tabela("MovimentoDeEstoqueBO").Where(m => (int)m["IdItemDeEstoque"] == item).Sum(m => (bool)m["IsEntrada"] ? (decimal)m["Quantidade"] : -(decimal)m["Quantidade"]);

		/// <summary>
		/// Rows of a table whose Origem matches, used for both stock movements and accounting
		/// entries.
		/// </summary>
		private static List<JToken> Postagens(string tabela, string origem) => Tabela(tabela).Where(m => (string)m["Origem"] == origem).ToList();

		/// <summary>A sheet (4 kg of raw material, 1 box and 2 labels per box), an order using it and an intake of 100 kg worth 250.</summary>
		private (int ficha, int ordem) Prepara()
		{
			// The new sheet's and order's ids come back in the parsed Dados.
			int ficha = (int)Ok(Post("SalvaFichaTecnica", new { Descricao = "MANGA 4KG", IdProduto = 4, IdMateriaPrima = 1, Peso = 4m, Embalagens = new[] { new { IdEmbalagem = 2, Quantidade = 1m }, new { IdEmbalagem = 3, Quantidade = 2m } } }))["Id"];
			int ordem = (int)Ok(Post("SalvaOrdemDeProducao", new { IdPackingHouse = 1, Numero = 7, Data = "2024-03-10", Descricao = "MANGA PALMER", IdsDasFichasTecnicas = new[] { ficha } }))["Id"];
			// 100 kg worth 250 make the raw material cost 2.5 a kilo.
			Ok(Post("SalvaEntrada", new { IdOrdemDeProducao = ordem, Data = "2024-03-10", IdMateriaPrima = 1, Quantidade = 100m, Valor = 250m }));
			return (ficha, ordem);
		}

		private JObject SalvaPallet(int id, int ordem, int ficha, int caixas, int embaladeira = 1, int numero = 1)
		{
			// One box id is reserved from the service per box before the pallet is posted; all
			// boxes share the same packer and time.
			List<int> ids = Get("GeraIdsDeNovasCaixas", "numeroDeIds", caixas.ToString()).ToObject<List<int>>();
			return Post("SalvaPalletDaProducao", new { Id = id, IdOrdemDeProducao = ordem, Numero = numero, Data = "2024-03-11", IdFichaTecnica = ficha, PesoDaFichaTecnica = 4m, CaixasDetalhadas = ids.Select(c => new { Id = c, IdEmbaladeira = embaladeira, DataEHora = "2024-03-11T10:00:00" }) });
		}

		[Fact]
		public void PackingHousesEEmbaladeiras()
		{
			Assert.Equal(new[] { "PACKING NORTE", "PACKING SUL" }, Get("ListaPackingHouses").Select(p => (string)p["Nome"]));
			// Packing house 2 reports the storage place it was seeded with.
			Assert.Equal(2, (int)Get("ConsultaPackingHouse", "idPacking", "2")["IdLocalDeArmazenagem"]);

			// Id 0 creates a new packer, which takes id 3 as the consult below expects; Id 1
			// renames the seeded one.
			Ok(Post("SalvaEmbaladeira", new { Id = 0, Descricao = "EMBALADEIRA 3", IdPackingHouse = 1 }));
			Ok(Post("SalvaEmbaladeira", new { Id = 1, Descricao = "EMBALADEIRA UM", IdPackingHouse = 1 }));
			// The expected order follows the descriptions, not the ids.
			Assert.Equal(new[] { "EMBALADEIRA 2", "EMBALADEIRA 3", "EMBALADEIRA UM" }, Get("ListaEmbaladeiras").Select(e => (string)e["Descricao"]));
			Assert.Equal("EMBALADEIRA 3", (string)Get("ConsultaEmbaladeira", "idEmbaladeira", "3")["Descricao"]);

			// One unknown id fails the whole exclusion: packer 2 is still found by the exclusion
			// that follows.
			Falha(Post("ExcluiEmbaladeiras", new[] { 2, 9 }), "Embaladeiras não encontradas!");
			Ok(Post("ExcluiEmbaladeiras", new[] { 2, 3 }));
			Assert.Single(Tabela("EmbaladeiraBO"));
			// After these saves and the exclusion, only one audit row exists, under the packer
			// register area.
			Assert.Equal("CADASTRO DE EMBALADEIRAS", (string)Tabela("TransacaoRealizadaBO").Single()["Area"]);
		}

		[Fact]
		public void FichasTecnicasEOrdensDeProducao()
		{
			(int ficha, int ordem) = Prepara();
			// A second sheet for another product, with no packaging, gives the lists something to
			// filter out.
			Ok(Post("SalvaFichaTecnica", new { Descricao = "MANGA 6KG", IdProduto = 5, IdMateriaPrima = 1, Peso = 6m }));
			Assert.Equal(2, Get("ListaFichasTecnicas").Count());
			Assert.Equal("MANGA 6KG", (string)Get("ListaFichasTecnicasPeloProduto", "idProduto", "5").Single()["Descricao"]);
			Assert.Equal(ficha, (int)Get("ListaFichasTecnicasDaOrdem", "idOrdem", ordem.ToString()).Single()["Id"]);
			Assert.Equal(2, (int)Get("ConsultaFichaTecnica", "idFicha", ficha.ToString())["Embalagens"].Count());
			// The description lookup matches regardless of letter case.
			Assert.Equal(ficha, (int)Get("ConsultaFichaTecnicaPelaDescricao", "descricao", "manga 4kg")["Id"]);

			// An order in the following year, so the tree shows two years for packing house 1.
			Ok(Post("SalvaOrdemDeProducao", new { IdPackingHouse = 1, Numero = 8, Data = "2025-01-05" }));
			JToken arvore = Get("ListaArvoreDeOrdensDeProducaoPacking").First(p => (int)p["IdPackingHouse"] == 1);
			Assert.Equal(new[] { 2024, 2025 }, arvore["Anos"].Select(a => (int)a["Ano"]));
			Assert.Equal(2, Get("ListaOrdensDeProducaoPacking", "idPacking", "1").Count());
			Assert.Equal(7, (int)Get("ListaOrdensDeProducaoAno", "idPacking", "1", "ano", "2024").Single()["Numero"]);
			// No order falls in the month asked here.
			Assert.Empty(Get("ListaOrdensDeProducaoMes", "idPacking", "1", "ano", "2024", "mes", "4"));
			JToken consultada = Get("ConsultaOrdemDeProducao", "idOrdem", ordem.ToString());
			Assert.Equal("MANGA PALMER", (string)consultada["Descricao"]);
			Assert.Equal(100m, (decimal)consultada["Entradas"].Single()["Quantidade"]);

			// A sheet used by an order cannot be excluded.
			Falha(Post("ExcluiFichasTecnicas", new[] { ficha }), "já utilizadas em ordens de produção");
			// One unknown id fails the whole order exclusion.
			Falha(Post("ExcluiOrdensDeProducao", new[] { ordem, 99 }), "não encontradas");
			// Once its order is gone, the sheet can be excluded, leaving only the second sheet.
			Ok(Post("ExcluiOrdensDeProducao", new[] { ordem }));
			Ok(Post("ExcluiFichasTecnicas", new[] { ficha }));
			Assert.Single(Tabela("FichaTecnicaPackingBO"));
		}

		[Fact]
		public void EntradaPoeMateriaPrimaEmEstoqueEExclusaoTiraTudo()
		{
			Prepara();
			Assert.Equal(100m, Saldo(1));
			JToken lancamento = Postagens("LancamentoContabilBO", "Entrada de matéria prima packing").Single();
			// The intake posts one balanced entry of 250, a debit leg followed by a credit leg.
			Assert.Equal(new[] { 250m, 0m }, lancamento["Partidas"].Select(p => (decimal)p["Debito"]));
			Assert.Equal(new[] { 0m, 250m }, lancamento["Partidas"].Select(p => (decimal)p["Credito"]));

			int entrada = (int)Tabela("EntradaDeMateriaPrimaPackingBO").Single()["Id"];
			// The intake id is posted as a bare JSON number.
			Ok(Post("ExcluiEntrada", entrada));
			Assert.Equal(0m, Saldo(1));
			Assert.Empty(Tabela("EntradaDeMateriaPrimaPackingBO"));
			Assert.Empty(Postagens("LancamentoContabilBO", "Entrada de matéria prima packing"));
			// The IRPF row pointing at accounting entry 1 goes with the intake, while the one
			// pointing at entry 2 stays.
			Assert.Equal(2, (int)Tabela("LancamentoIRPFBO").Single()["Id"]);
		}

		[Fact]
		public void PalletConsomeEstoqueProduzEContabilizaSemDobrarAoSalvarDeNovo()
		{
			(int ficha, int ordem) = Prepara();
			// Five boxes of 4 kg use 20 kg of raw material, 5 boxes and 10 labels, and produce 5
			// units.
			int pallet = (int)Ok(SalvaPallet(0, ordem, ficha, 5))["Id"];
			// The second pass runs after the pallet is saved again exactly as consulted, proving
			// that a resave replaces its stock and accounting rather than adding to them.
			for (int vez = 0; vez < 2; vez++)
			{
				Assert.Equal(80m, Saldo(1));
				Assert.Equal(95m, Saldo(2));
				Assert.Equal(190m, Saldo(3));
				Assert.Equal(5m, Saldo(4));
				JToken lancamento = Postagens("LancamentoContabilBO", "Pallet de produção packing").Single();
				// Debit 61 = 20 kg × 2.5 + 5 boxes × 2 + 10 labels × 0.1, against credits of 50,
				// 10 and 1.
				Assert.Equal(new[] { 61m, 0m, 0m, 0m }, lancamento["Partidas"].Select(p => (decimal)p["Debito"]));
				Assert.Equal(new[] { 0m, 50m, 10m, 1m }, lancamento["Partidas"].Select(p => (decimal)p["Credito"]));
				if (vez == 0) Ok(Post("SalvaPalletDaProducao", Get("ConsultaPalletDaProducao", "idPallet", pallet.ToString())));
			}

			JToken consultado = Get("ConsultaPalletDaProducao", "idPallet", pallet.ToString());
			// Volume is the weight: 5 boxes × 4 kg.
			Assert.Equal(20m, (decimal)consultado["Volume"]);
			Assert.Equal(pallet, (int)Get("ListaPalletsDaProducao", "idOrdem", ordem.ToString()).Single()["Id"]);
			Assert.Equal(1, (int)Get("ConsultaMaiorNumeroDoPallet", "idPackingHouse", "1"));
			// The next box id handed out is 6, after the five already reserved.
			Assert.Equal(6, (int)Get("GeraIdsDeNovasCaixas", "numeroDeIds", "1").Single());

			// Saving through the batch endpoint with header fields only changes the pallet number
			// and leaves its five boxes in place.
			Ok(Post("SalvaPalletsDaProducao", new[] { new { Id = pallet, IdOrdemDeProducao = ordem, Numero = 3, Data = "2024-03-11", IdFichaTecnica = ficha } }));
			Assert.Equal(3, (int)Get("ConsultaMaiorNumeroDoPallet", "idPackingHouse", "1"));
			consultado = Get("ConsultaPalletDaProducao", "idPallet", pallet.ToString());
			Assert.Equal(5, (int)consultado["Caixas"]);

			// Posted as consulted, boxes included: the pallet still keeps none.
			Ok(Post("LimpaPalletsDaProducao", new[] { consultado }));
			// Clearing removes the pallet's movements, accounting entry and boxes but keeps the
			// pallet, which still answers its consult.
			Assert.Empty(Postagens("MovimentoDeEstoqueBO", "Pallet de produção packing"));
			Assert.Empty(Postagens("LancamentoContabilBO", "Pallet de produção packing"));
			Assert.Empty(Tabela("CaixaDaProducaoPackingBO"));
			Assert.Equal(0, (int)Get("ConsultaPalletDaProducao", "idPallet", pallet.ToString())["Caixas"]);
		}

		[Fact]
		public void ProducaoPorEmbaladeiraEConciliada()
		{
			(int ficha, int ordem) = Prepara();
			// Packer 2 fills one pallet of 3 boxes and a second pallet, number 2, of 2 boxes; only
			// the first gets a delivery confirmation.
			int pallet = (int)Ok(SalvaPallet(0, ordem, ficha, 3, 2))["Id"];
			Ok(SalvaPallet(0, ordem, ficha, 2, 2, 2));
			Ok(Post("SalvaConfirmacoesDeEntrega", new[] { new { IdPalletDaProducao = pallet, DataEHora = "2024-03-12T08:00:00" } }));
			var filtro = new { IdPackingHouse = 1, DataInicial = "2024-03-11", DataFinal = "2024-03-11" };
			JToken producao = Ok(Post("ListaProducaoPorEmbaladeira", filtro)).Single(p => (int)p["IdEmbaladeira"] == 2);
			Assert.Equal(5, (int)producao["Caixas"]);
			// Peso is 5 boxes × 4 kg.
			Assert.Equal(20m, (decimal)producao["Peso"]);
			JToken conciliada = Ok(Post("ListaProducaoConciliadaPorEmbaladeira", filtro)).Single(p => (int)p["IdEmbaladeira"] == 2);
			Assert.Equal(3, (int)conciliada["CaixasConfirmadas"]);
			Assert.Equal(2, (int)conciliada["CaixasNaoConfirmadas"]);
			// Production is dated by the boxes' time and not by the confirmation, so the following
			// day shows no boxes even though the confirmation falls then.
			Assert.Equal(0, (int)Ok(Post("ListaProducaoPorEmbaladeira", new { IdPackingHouse = 1, DataInicial = "2024-03-12", DataFinal = "2024-03-12" })).Sum(p => (int)p["Caixas"]));
			// Every seeded packer belongs to packing house 1, so house 2 lists nothing.
			Assert.Empty(Ok(Post("ListaProducaoPorEmbaladeira", new { IdPackingHouse = 2, DataInicial = "2024-03-11", DataFinal = "2024-03-11" })));
		}

		[Fact]
		public void ExpedicaoConfirmacoesDescartesENota()
		{
			(int ficha, int ordem) = Prepara();
			int pallet = (int)Ok(SalvaPallet(0, ordem, ficha, 2))["Id"];

			int expedicao = (int)Ok(Post("SalvaExpedicao", new { Data = "2024-03-12", IdCliente = 9, Placa = "ABC1D23", IdsDosPallets = new[] { pallet } }))["Id"];
			Assert.Equal("ABC1D23", (string)Get("ConsultaExpedicao", "idExpedicao", expedicao.ToString())["Placa"]);

			// The later-timed confirmation is posted first; the pallet's last event is the one
			// with the highest id, the second posted, so its confirmation date comes from that
			// post even though its time is earlier.
			Ok(Post("SalvaConfirmacoesDeEntrega", new[] { new { IdPalletDaProducao = pallet, DataEHora = "2024-03-13T09:00:00" }, new { IdPalletDaProducao = pallet, DataEHora = "2024-03-12T09:00:00" } }));
			JToken eventos = Get("ListaConfirmacoesDeEntrega", "idOrdem", ordem.ToString());
			Assert.Equal(2, eventos.Count());
			JToken consultado = Get("ConsultaPalletDaProducao", "idPallet", pallet.ToString());
			Assert.Equal(eventos.Max(e => (int)e["Id"]), (int)consultado["IdUltimoEvento"]);
			Assert.Equal(12, ((System.DateTime)consultado["DataDaConfirmacao"]).Day);

			Ok(Post("SalvaDescartes", new { IdOrdemDeProducao = ordem, Data = "2024-03-12", Quantidade = 3m, Motivo = "PODRIDÃO" }));
			Assert.Equal("PODRIDÃO", (string)Get("ConsultaDescartes", "idOrdem", ordem.ToString()).Single()["Motivo"]);

			JToken ordemConsultada = Get("ConsultaOrdemDeProducao", "idOrdem", ordem.ToString());
			Assert.Equal(pallet, (int)ordemConsultada["PalletsConfirmados"].Single()["Id"]);
			// The note records invoice 40 on the order and links it as the remittance invoice of
			// the confirmed pallet.
			Ok(Post("SalvaNota", new { Id = ordem, IdPackingHouse = 1, Numero = 7, Data = "2024-03-10", IdsDasNotasFiscaisDeSaida = new[] { 40 }, PalletsConfirmados = new[] { new { Id = pallet, NotaFiscalDeRemessa = new { Id = 40 } } } }));
			Assert.Equal(40, (int)Get("ConsultaPalletDaProducao", "idPallet", pallet.ToString())["NotaFiscalDeRemessa"]["Id"]);
			Assert.Equal(40, (int)Get("ConsultaOrdemDeProducao", "idOrdem", ordem.ToString())["IdsDasNotasFiscaisDeSaida"].Single());
			// An unknown pallet id makes the note fail.
			Falha(Post("SalvaNota", new { Id = ordem, PalletsConfirmados = new[] { new { Id = 99 } } }), "Pallet da produção não encontrado!");
		}

		[Fact]
		public void RegrasDeEstoque()
		{
			(int ficha, int ordem) = Prepara();
			// 30 boxes need 120 kg of the 100 in stock; the refusal leaves no pallet and every
			// balance as seeded.
			Falha(SalvaPallet(0, ordem, ficha, 30), "Saldo insuficiente de MANGA");
			Assert.Empty(Tabela("PalletDaProducaoPackingBO"));
			Assert.Equal(new[] { 100m, 100m, 200m, 0m }, new[] { 1, 2, 3, 4 }.Select(Saldo));

			// 20 boxes use 80 kg, leaving 20.
			Ok(SalvaPallet(0, ordem, ficha, 20));
			int entrada = (int)Tabela("EntradaDeMateriaPrimaPackingBO").Single()["Id"];
			// Excluding the 100 kg intake would take the raw material to 20 − 100 = −80, so it is
			// refused and the intake is kept.
			Falha(Post("ExcluiEntrada", entrada), "Saldo insuficiente de MANGA");
			Assert.Single(Tabela("EntradaDeMateriaPrimaPackingBO"));
			Assert.Equal(20m, Saldo(1));
		}

		[Fact]
		public void RegrasDeExclusaoEAlteracao()
		{
			(int ficha, int ordem) = Prepara();
			int pallet = (int)Ok(SalvaPallet(0, ordem, ficha, 2))["Id"];
			// Once packer 1 is on a pallet's boxes, it can be neither renamed nor excluded.
			Falha(Post("SalvaEmbaladeira", new { Id = 1, Descricao = "OUTRA", IdPackingHouse = 1 }), "associada(s) a uma ordem de produção");
			Falha(Post("ExcluiEmbaladeiras", new[] { 1 }), "associada(s) a uma ordem de produção");

			// A new pallet reusing the first pallet's consulted boxes is refused, and no second
			// pallet is kept.
			JObject outro = Post("SalvaPalletDaProducao", new { IdOrdemDeProducao = ordem, Numero = 2, Data = "2024-03-11", IdFichaTecnica = ficha, PesoDaFichaTecnica = 4m, CaixasDetalhadas = Get("ConsultaPalletDaProducao", "idPallet", pallet.ToString())["CaixasDetalhadas"] });
			Falha(outro, "Há caixas de outros pallets!");
			Assert.Single(Tabela("PalletDaProducaoPackingBO"));
		}
	}
}
