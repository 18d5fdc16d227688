/*
 * Tests the CTe and MDFe life cycle in VendasAPIService. It covers numbering per state
 * registration, the receivables and ledger entries a CTe creates, linking CTes to an MDFe,
 * transmission, authorization, rejection, closing, cancellation and deletion, and the audit rows
 * each step writes. Semeia fills the MDFECTE database with two registrations, three CTes and the
 * given MDFes, and applies the environment to both document kinds of registration 1. Post asserts
 * success through Ok, so calls expected to fail go through Recusa. Ids sorts its result, so list
 * order does not matter.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class VendasMDFeCTeTests
	{
		private const string Banco = "MDFECTE";

		/// <summary>
		/// A seeded CTe is dated 2024-03-01, inside Periodo. It defaults to registration 1 and
		/// Autorizado and has no installments.
		/// </summary>
		private static object CTe(int id, string numero, int idIE = 1, string situacao = "Autorizado") => new { Id = id, IdInscricaoEstadual = idIE, Situacao = situacao, Identificacao = new { NumeroDoCTe = numero, DataDeEmissao = "2024-03-01" }, Cobranca = new { Duplicatas = new object[0] } };

		private static object MDFe(int id, string numero, string situacao) => new { Id = id, IdInscricaoEstadual = 1, NumeroDoManifesto = numero, DataDeEmissao = "2024-03-01", Situacao = situacao };

		/// <summary>
		/// Registration 1 numbers automatically and takes ambiente for both MDFe and CTe.
		/// Registration 2 holds only CTe 3, number 99. CTe numbers 41 and 40 on registration 1 make
		/// the next one 42: the highest plus one, not the last seeded plus one.
		/// </summary>
		private static string Semeia(string ambiente = "Produção", params object[] mdfes)
		{
			Servidor.Semeia(Banco, new Dictionary<string, object[]>
			{
				["InscricaoEstadualBO"] = new object[]
				{
					new { Id = 1, IdEmpresa = 1, IsNumeracaoAutomatica = true, IsNumeracaoAutomaticaCTe = true, IsNumeracaoAutomaticaMDFe = true, AmbienteMDFe = ambiente, AmbienteCTe = ambiente },
					new { Id = 2, IdEmpresa = 1 }
				},
				["CTeBO"] = new[] { CTe(1, "41"), CTe(2, "40"), CTe(3, "99", 2) },
				["MDFeBO"] = mdfes
			});
			return Servidor.NovaSessao(Banco);
		}

		private static JToken Get(string operacao, string sessao, params string[] nomeValor) => Ok(Servidor.Get("VendasAPIService", operacao, new[] { "sessionId", sessao }.Concat(nomeValor).ToArray()));

		/// <summary>
		/// Fails the test on any refusal, so every Post in these tests also asserts success.
		/// </summary>
		private static JToken Post(string operacao, string sessao, object corpo) => Ok(Servidor.Post("VendasAPIService", operacao, sessao, corpo));

		private static JToken Ok(JObject resposta)
		{
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			return (string)resposta["Dados"] == null ? null : Servidor.Dados(resposta);
		}

		/// <summary>
		/// Requires a refusal and returns its message for comparison.
		/// </summary>
		private static string Recusa(string operacao, string sessao, object corpo)
		{
			JObject resposta = Servidor.Post("VendasAPIService", operacao, sessao, corpo);
			Assert.False((bool)resposta["IsSucesso"]);
			return (string)resposta["Mensagem"];
		}

		/// <summary>
		/// Sorted ascending, so tests compare Id sets regardless of reply order.
		/// </summary>
		private static int[] Ids(JToken lista) => lista.Select(i => (int)i["Id"]).OrderBy(i => i).ToArray();

		/// <summary>
		/// March 2024 on registration 1 covers the seeded documents and those the tests save, and
		/// leaves CTe 3 out.
		/// </summary>
		private static readonly object Periodo = new { IdInscricaoEstadual = 1, DataInicial = "2024-03-01", DataFinal = "2024-03-31" };

		/// <summary>
		/// Audit operations of one area, in the order the table holds them.
		/// </summary>
		private static string[] Auditoria(string area) => Servidor.Tabela(Banco, "TransacaoRealizadaBO").Where(t => (string)t["Area"] == area).Select(t => (string)t["Operacao"]).ToArray();

		/// <summary>
		/// A new CTe of 300 whose installments, 100 and 200, add up to the service value. The
		/// sender's ledger account is optional, so the test can save with and without it.
		/// </summary>
		private static object NovoCTe(int? contaDoRemetente) => new
		{
			Id = 0, IdInscricaoEstadual = 1, ValorDaPrestacao = 300m, IdContaDeReceita = 20,
			Identificacao = new { DataDeEmissao = "2024-03-05", Tomador = 0 },
			Remetente = new { Nome = "REMETENTE", Cnpj = "11.222.333/0001-81", InscricaoEstadual = "123", IdContaContabil = contaDoRemetente },
			Destinatario = new { Nome = "DESTINATARIO", Cpf = "123.456.789-09" },
			Cobranca = new { Duplicatas = new[] { new { NumeroDaParcela = "1", DataDeVencimento = "2024-04-05", Valor = 100m }, new { NumeroDaParcela = "2", DataDeVencimento = "2024-05-05", Valor = 200m } } }
		};

		[Fact]
		public void CTeSalvoNumeradoContabilizadoListadoConsultadoTransmitidoEAutorizado()
		{
			string s = Semeia();
			JToken primeiro = Post("SalvaCTe", s, NovoCTe(10));
			// 42 follows 41, the highest CTe number of registration 1.
			Assert.Equal("42", (string)primeiro["Dados"]);
			// A null sender account is accepted, and number 43 follows.
			Assert.Equal("43", (string)Post("SalvaCTe", s, NovoCTe(null))["Dados"]);
			// Both saves name the same sender and recipient, yet only two party rows exist
			// afterwards.
			Assert.Equal(2, Servidor.Tabela(Banco, "ClienteFornecedorBO").Count);
			Assert.Equal(43, (int)Get("ConsultaNumeroDoUltimoCTe", s, "idInscricaoEstadual", "1"));

			int id = (int)primeiro["Id"];
			// Ids are consecutive, so the second new CTe is id + 1. CTe 3 is on registration 2 and
			// stays out.
			Assert.Equal(new[] { 1, 2, id, id + 1 }, Ids(Post("ListaCTes", s, Periodo)["CTes"]));
			JToken cte = Get("ConsultaCTe", s, "idCTe", id.ToString());
			// A saved CTe starts as Digitado.
			Assert.Equal(new[] { "REMETENTE", "Digitado" }, new[] { (string)cte["Remetente"]["Nome"], (string)cte["Situacao"] });
			int[] contas = cte["Cobranca"]["Duplicatas"].Select(d => (int)d["IdContaAReceber"]).ToArray();
			// Each of the two installments points to its own receivable.
			Assert.Equal(2, contas.Distinct().Count(c => c > 0));
			// Two receivables per saved CTe.
			Assert.Equal(4, Servidor.Tabela(Banco, "ContaAReceberBO").Count);
			JToken partidas = Servidor.Tabela(Banco, "LancamentoContabilBO").First()["Partidas"];
			// The first ledger entry uses the sender's account 10, then revenue account 20, with
			// debits equal to credits.
			Assert.Equal(new[] { 10, 20 }, partidas.Select(p => (int)p["IdContaContabil"]));
			Assert.Equal(partidas.Sum(p => (decimal)p["Debito"]), partidas.Sum(p => (decimal)p["Credito"]));

			// An edit that drops an installment deletes its receivable and updates the kept one.
			cte["Cobranca"]["Duplicatas"][1].Remove();
			// The remaining installment takes the full 300, so the installments still match the
			// service value.
			cte["Cobranca"]["Duplicatas"][0]["Valor"] = 300m;
			Post("SalvaCTe", s, cte);
			// One receivable of CTe 42 remains. It keeps the first installment's receivable id, so
			// it was updated in place to 300.
			JToken receber = Servidor.Tabela(Banco, "ContaAReceberBO").Single(c => ((string)c["Descricao"]).StartsWith("CTe 42 "));
			Assert.Equal(new[] { contas[0], 300 }, new[] { (int)receber["Id"], (int)(decimal)receber["ValorPrincipal"] });

			Post("RegistraTransmissaoDeCTe", s, new { IdCTe = id, ChaveDeAcesso = "3524" });
			// Authorization moves the CTe to Autorizado and stores the protocol number.
			Post("RegistraAutorizacaoDeUsoDeCTe", s, new { IdCTe = id, ChaveDeAcesso = "3524", NumeroProtocoloAutorizacao = "135", ArquivoXml = "<cteProc/>" });
			cte = Get("ConsultaCTe", s, "idCTe", id.ToString());
			Assert.Equal(new[] { "Autorizado", "135" }, new[] { (string)cte["Situacao"], (string)cte["NumeroDoProtocolo"] });
			Assert.Single(Post("ListaCTesIdentificados", s, new[] { id }));
			// The two saves are audited as INCLUSÃO and the edit as ALTERAÇÃO, followed by one row
			// per status step.
			Assert.Equal(new[] { "INCLUSÃO", "INCLUSÃO", "ALTERAÇÃO", "TRANSMISSÃO", "AUTORIZAÇÃO DE USO" }, Auditoria("CTes"));
			Assert.Equal(5, Auditoria("CONTAS A RECEBER").Length);
		}

		[Fact]
		public void MDFeSalvoAutorizadoEncerradoECanceladoLiberaSeusCTes()
		{
			// Seeded MDFe number 87 makes the new one 88.
			string s = Semeia("Produção", MDFe(1, "87", "Encerrado"));
			JToken mdfe = Post("SalvaMDFe", s, new { Id = 0, IdInscricaoEstadual = 1, DataDeEmissao = "2024-03-05", IdsDosCTes = new[] { 1 } });
			Assert.Equal("88", (string)mdfe["Dados"]);
			int id = (int)mdfe["Id"];
			// CTe 1 is now linked to the new MDFe and CTe 3 is on registration 2, leaving only CTe
			// 2.
			Assert.Equal(new[] { 2 }, Ids(Post("ListaCTesSemMDFe", s, Periodo)["CTes"]));

			Post("RegistraTransmissaoDeMDFe", s, new { IdMDFe = id, NumeroReciboSefaz = "R1" });
			Post("RegistraAutorizacaoDeUsoDeMDFe", s, new { IdMDFe = id, DataDeEmissao = "2024-03-06", ChaveDeAcesso = "3524", NumeroProtocoloAutorizacao = "P1", ArquivoXml = "<mdfeProc/>" });
			Post("RegistraAdicaoDeCondutorDeMDFe", s, new { IdMDFe = id, IdCondutor = 3, XmlDaAutorizacao = "<evento/>" });
			// Closing takes the bare id as its body.
			Post("RegistraEncerramentoDeMDFe", s, id);
			JToken consultado = Get("ConsultaMDFe", s, "idMDFe", id.ToString());
			// The receipt and protocol recorded earlier survive the later steps.
			Assert.Equal(new[] { "Encerrado", "R1", "P1" }, new[] { (string)consultado["Situacao"], (string)consultado["NumeroDoRecibo"], (string)consultado["NumeroDoProtocolo"] });
			Assert.Equal(new[] { 3 }, consultado["IdsDosCondutores"].Select(c => (int)c));

			int outro = (int)Post("SalvaMDFe", s, new { Id = 0, IdInscricaoEstadual = 1, DataDeEmissao = "2024-03-07", IdsDosCTes = new[] { 2 } })["Id"];
			// With CTe 2 on the second MDFe, no CTe of the period is free.
			Assert.Empty(Post("ListaCTesSemMDFe", s, Periodo)["CTes"]);
			// Cancellation is refused while the MDFe is not authorized.
			Assert.Equal("Operação não permitida para MDFe não autorizado!", Recusa("RegistraCancelamentoDeMDFe", s, outro));
			// Authorization without a protocol number or XML is enough to allow cancellation.
			Post("RegistraAutorizacaoDeUsoDeMDFe", s, new { IdMDFe = outro, DataDeEmissao = "2024-03-07", ChaveDeAcesso = "3525" });
			Post("RegistraCancelamentoDeMDFe", s, outro);
			// Cancelling frees CTe 2 again, while CTe 1 stays bound to the closed MDFe.
			Assert.Equal(new[] { 2 }, Ids(Post("ListaCTesSemMDFe", s, Periodo)["CTes"]));
			Assert.Equal(new[] { 1, id, outro }, Ids(Post("ListaMDFes", s, Periodo)["MDFes"]));
			// The refused cancellation leaves no audit row.
			Assert.Equal(new[] { "INCLUSÃO", "TRANSMISSÃO", "AUTORIZAÇÃO DE USO", "ADIÇÃO DE CONDUTOR", "ENCERRAMENTO", "INCLUSÃO", "AUTORIZAÇÃO DE USO", "CANCELAMENTO" }, Auditoria("MDFes"));
		}

		[Fact]
		public void RejeicoesCancelamentoEncerramentoEAvisosFicamRegistrados()
		{
			string s = Semeia("Produção", MDFe(1, "5", "Transmitido"));
			// A rejection moves MDFe 1 from Transmitido to Rejeitado.
			Post("RegistraRejeicaoDeMDFe", s, new { IdMDFe = 1, Motivo = "Placa inválida" });
			// Event rejections are audited under the event name given, as the audit assertions
			// below show.
			Post("RegistraRejeicaoDeEventoDeMDFe", s, new { IdMDFe = 1, Evento = "INCLUSÃO DE CONDUTOR", Motivo = "CPF inválido" });
			Post("RegistraRejeicaoDeCTe", s, new { IdCTe = 3, ChaveDeAcesso = "3599", ArquivoXml = "<cte/>", Motivo = "Tomador inválido" });
			Post("RegistraRejeicaoDeEventoDeCTe", s, new { IdMDFe = 3, Evento = "CARTA DE CORREÇÃO", Motivo = "Campo inválido" });
			Post("RegistraCancelamentoDeCTe", s, 1);
			Post("RegistraEncerramentoDeCTe", s, 2);
			Post("RegistraEnvioDeCTePorEmail", s, new { IdCTe = 2, Email = "cliente@exemplo.com" });
			Assert.Equal("Rejeitado", (string)Get("ConsultaMDFe", s, "idMDFe", "1")["Situacao"]);
			// The three calls above leave CTes 1, 2 and 3 as Cancelado, Encerrado and Rejeitado.
			Assert.Equal(new[] { "Cancelado", "Encerrado", "Rejeitado" }, new[] { 1, 2, 3 }.Select(id => (string)Get("ConsultaCTe", s, "idCTe", id.ToString())["Situacao"]));
			Assert.Equal(new[] { "REJEIÇÃO", "INCLUSÃO DE CONDUTOR" }, Auditoria("MDFes"));
			Assert.Equal(new[] { "REJEIÇÃO", "CARTA DE CORREÇÃO", "CANCELAMENTO", "ENCERRAMENTO", "ENVIO POR E-MAIL" }, Auditoria("CTes"));
		}

		[Fact]
		public void ExclusoesRecusadasEmProducaoPelaSituacaoOuPelaSequenciaELivresEmHomologacao()
		{
			// One MDFe per situation in production. MDFe 5, number 9, has the highest number.
			string s = Semeia("Produção", MDFe(1, "5", "Autorizado"), MDFe(2, "6", "Cancelado"), MDFe(3, "7", "Encerrado"), MDFe(4, "8", "Rejeitado"), MDFe(5, "9", "Digitado"));
			Assert.Equal("Operação não permitida para MDFe autorizado!", Recusa("ExcluiMDFe", s, 1));
			Assert.Equal("Operação não permitida para MDFe cancelado!", Recusa("ExcluiMDFe", s, 2));
			Assert.Equal("Operação não permitida para MDFe encerrado!", Recusa("ExcluiMDFe", s, 3));
			// Number 8 lies below number 9, so removing it would leave a gap in the numbering.
			Assert.Equal("Exclusão não permitida para impedir quebra de sequência da numeração!", Recusa("ExcluiMDFe", s, 4));
			Assert.Equal("Operação não permitida para CTe autorizado!", Recusa("ExcluiCTe", s, 1));
			// MDFe 5 is Digitado and has the highest number, so deletion is allowed.
			Post("ExcluiMDFe", s, 5);
			Assert.Equal(new[] { 1, 2, 3, 4 }, Ids(Servidor.Tabela(Banco, "MDFeBO")));

			// In Homologação, the situations that blocked deletion above do not block it.
			s = Semeia("Homologação", MDFe(1, "5", "Autorizado"));
			int idCTe = (int)Post("SalvaCTe", s, NovoCTe(10))["Id"];
			// The CTe is authorized first, so the deletion below removes an authorized document.
			Post("RegistraAutorizacaoDeUsoDeCTe", s, new { IdCTe = idCTe, ChaveDeAcesso = "3524" });
			Post("ExcluiMDFe", s, 1);
			Post("ExcluiCTe", s, idCTe);
			// Deleting the CTe also removed its receivables and ledger entry.
			Assert.Empty(Servidor.Tabela(Banco, "ContaAReceberBO"));
			Assert.Empty(Servidor.Tabela(Banco, "LancamentoContabilBO"));
			Assert.Equal(new[] { "EXCLUSÃO" }, Auditoria("MDFes"));
		}
	}
}
