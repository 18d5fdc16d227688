/*
 * Exercises the running host end to end over HTTP: the service version, a login stopped at the
 * licence check, an unknown session, and whether a confirmed write reaches the database file while
 * a failed one leaves no audit row. Each test seeds its database file through Servidor and reads
 * results back either from the HTTP answer or straight from the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataAccess.Context;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class InfraestruturaTests
	{
		private const string Banco = "INFRA";

		private static void SemeiaNaturezas()
		{
			// Seeds an empty operation-nature table and one active user, so the write test can
			// count exactly what a save adds.
			Servidor.Semeia(Banco, new Dictionary<string, object[]> { ["NaturezaDeOperacaoBO"] = new object[0], ["UsuarioBO"] = new object[] { new { Id = 1, Nome = "ADMIN", Senha = "x", Ativo = true } } });
		}

		[Fact]
		public void VersaoDoServicoEAssemblyDoPrograma()
		{
			JObject resposta = Servidor.Get("MobileAPIService", "ConsultaVersaoDoServico");
			// The version arrives as a bare JSON value, which Servidor.Responde wraps under Valor;
			// it must equal the version of the program's assembly.
			Assert.Equal(typeof(GerenteRuralDataServices.Program).Assembly.GetName().Version.ToString(), (string)resposta["Valor"]);
		}

		[Fact]
		public void LoginTerminaNaLicencaSemAbrirSessao()
		{
			// The stored password is the MD5 of the posted one, so the refusal, which must mention
			// the licence, does not come from the credentials; user 7 must then hold no mobile
			// session.
			Servidor.Semeia("LICENCA", new Dictionary<string, object[]> { ["UsuarioBO"] = new object[] { new { Id = 7, Nome = "ADMIN", Senha = BusinessObjects.service.CryptografyProvider.asMD5("x"), Ativo = true } } });
			JObject resposta = Servidor.Post("MobileAPIService", "Login", null, new { DatabaseName = "licenca", DeviceName = "CELULAR", UserName = "admin", Password = "x" });
			Assert.False((bool)resposta["IsSucesso"]);
			Assert.Contains("Licença", (string)resposta["Mensagem"]);
			Assert.Empty(SessionController.GetMobileSessions("LICENCA", 7));
		}

		[Fact]
		public void SessaoDesconhecidaERecusada()
		{
			JObject resposta = Servidor.Get("VendasAPIService", "ListaNaturezasDeOperacoes", "sessionId", "desconhecida");
			Assert.NotEqual(200, (int)resposta["HttpStatus"]);
			Assert.Null(resposta["Dados"]);
		}

		[Fact]
		public void EscritaConfirmadaFicaNoArquivoEEscritaQueFalhaNaoDeixaRastro()
		{
			SemeiaNaturezas();
			string sessao = Servidor.NovaSessao(Banco);
			JObject salva = Servidor.Post("VendasAPIService", "SalvaNaturezaDeOperacao", sessao, new { Id = 0, Descricao = "VENDA" });
			Assert.True((bool)salva["IsSucesso"], (string)salva["Mensagem"]);
			Assert.Single(Servidor.Tabela(Banco, "NaturezaDeOperacaoBO"));
			Assert.Single(Servidor.Tabela(Banco, "TransacaoRealizadaBO"));

			// Id 99 matches no seeded record and is refused; the audit table still holding a
			// single row shows the failed save wrote nothing.
			JObject falha = Servidor.Post("VendasAPIService", "SalvaNaturezaDeOperacao", sessao, new { Id = 99, Descricao = "OUTRA" });
			Assert.False((bool)falha["IsSucesso"]);
			Assert.Single(Servidor.Tabela(Banco, "TransacaoRealizadaBO"));

			// Closing the cached database makes the next request read the file again, proving the
			// saved record was persisted and not just held in memory.
			BancoDeDados.Fecha(Banco);
			JObject lista = Servidor.Get("VendasAPIService", "ListaNaturezasDeOperacoes", "sessionId", sessao);
			// Take(1) followed by Single passes whenever at least one positive Id is listed.
			Assert.Single(Servidor.Dados(lista).SelectTokens("$..Id").Where(t => (int)t > 0).Take(1));
		}
	}
}
