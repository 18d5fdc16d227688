using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;
using static BackEnd.Tests.ComprasAPI;

namespace BackEnd.Tests
{
	public class ComprasDFeTests
	{
		private const string Banco = "DFE";
		private const string Dest = "99888777000166";

		private static string Nsu(int n) => n.ToString("D15");

		private static string Chave(int n) => "3524031122233300018155001" + n.ToString("D19");

		private static object Resumo(int nsu, int chave, string razao = "FORNECEDOR", string evento = null, string schema = "resNFe") => new
		{
			Nsu = Nsu(nsu), ChaveDeAcesso = Chave(chave), TipoDeSchema = evento == null ? schema : "resEvento", TipoDeEvento = evento, CnpjCpfDestinatario = Dest,
			Cnpj = "11222333000181", RazaoSocial = razao, DataDeEmissao = "2024-03-05", Valor = 100m, SituacaoNFe = 1
		};

		private static string Semeia(params object[] resumos)
		{
			Servidor.Semeia(Banco, new Dictionary<string, object[]>
			{
				["EmpresaBO"] = new object[] { new { Id = 1, CnpjCpf = Dest } },
				["ResumoNFeBO"] = resumos,
				["NotaFiscalDeSaidaBO"] = new object[] { new { Id = 1, ChaveDeAcesso = Chave(90) } }
			});
			return Servidor.NovaSessao(Banco);
		}

		[Fact]
		public void LoteComLacunasESalvoListadoConsultadoEAsLacunasSaoNomeadas()
		{
			string sessao = Semeia();
			Assert.True((bool)Ok(Get("AutorizaDownloadDeDFes", sessao)));

			JToken contagem = Ok(Post("SalvaResumosDeDFes", sessao, new { MaxNSU = 9, Resumos = new[] { Resumo(3, 1), Resumo(5, 2), Resumo(8, 1, evento: "110111") } }));
			Assert.Equal(new[] { 3, 0 }, contagem.ToObject<int[]>());
			Assert.False((bool)Ok(Get("AutorizaDownloadDeDFes", sessao)));

			JArray resumos = (JArray)Ok(Post("ListaResumosDeDFes", sessao, new { CnpjCpfDestinatario = Dest }));
			Assert.Equal(2, resumos.Count);
			JToken cancelado = resumos.Single(r => (string)r["ChaveDeAcesso"] == Chave(1));
			Assert.Equal(3, (int)cancelado["SituacaoNFe"]);
			Assert.Equal(Nsu(8), (string)cancelado["Nsu"]);
			Assert.Empty((JArray)Ok(Post("ListaResumosDeDFes", sessao, new { CnpjCpfDestinatario = "11111111000111" })));

			Assert.Equal(Chave(2), (string)Ok(Get("ConsultaResumoDeDFe", sessao, "idResumo", (string)resumos.Single(r => (string)r["ChaveDeAcesso"] == Chave(2))["Id"]))["ChaveDeAcesso"]);
			Assert.Equal(new[] { Nsu(4), Nsu(6), Nsu(7) }, Ok(Get("ListaNsusAusentes", sessao, "idEmpresa", "1")).ToObject<string[]>());
			Assert.Equal(Nsu(9), (string)Ok(Get("ConsultaUltimoNsu", sessao, "cnpjCpfDoDestinatario", Dest)));
			Assert.Equal(new string('0', 15), (string)Ok(Get("ConsultaUltimoNsu", sessao, "cnpjCpfDoDestinatario", "11111111000111")));
		}

		[Fact]
		public void ResumoMaisNovoAtualizaOMaisAntigoEONsuSoAvanca()
		{
			string sessao = Semeia(new { Id = 1, Nsu = Nsu(10), ChaveDeAcesso = Chave(1), CnpjCpfDestinatario = Dest, RazaoSocial = "ANTIGA", CodigoManifestacao = 210210 });

			Ok(Post("SalvaResumosDeDFes", sessao, new { MaxNSU = 20, Resumos = new[] { Resumo(12, 1, "NOVA"), Resumo(5, 1, "MAIS ANTIGA"), Resumo(20, 2, "SEGUNDA"), Resumo(15, 2, "PRIMEIRA"), Resumo(16, 3, schema: "resEvento") } }));
			JArray resumos = Servidor.Tabela(Banco, "ResumoNFeBO");
			Assert.Equal(2, resumos.Count);
			JToken primeiro = resumos.Single(r => (int)r["Id"] == 1);
			Assert.Equal("NOVA", (string)primeiro["RazaoSocial"]);
			Assert.Equal(Nsu(12), (string)primeiro["Nsu"]);
			Assert.Equal(210210, (int)primeiro["CodigoManifestacao"]);
			JToken segundo = resumos.Single(r => (string)r["ChaveDeAcesso"] == Chave(2));
			Assert.Equal("SEGUNDA", (string)segundo["RazaoSocial"]);
			Assert.Equal(Nsu(20), (string)segundo["Nsu"]);
			Assert.Equal(5, Servidor.Tabela(Banco, "EventoDFeBO").Count);

			Assert.Equal(new[] { 0, 0 }, Ok(Post("SalvaUltimoNsu", sessao, new[] { Dest, "7" })).ToObject<int[]>());
			Assert.Equal(Nsu(20), (string)Ok(Get("ConsultaUltimoNsu", sessao, "cnpjCpfDoDestinatario", Dest)));
			Ok(Post("SalvaUltimoNsu", sessao, new[] { Dest, "31" }));
			Assert.Equal(Nsu(31), (string)Ok(Get("ConsultaUltimoNsu", sessao, "cnpjCpfDoDestinatario", Dest)));
			Ok(Post("SalvaResumosDeDFes", sessao, new { MaxNSU = 25, Resumos = new[] { Resumo(12, 1) } }));
			Assert.Equal(Nsu(31), (string)Ok(Get("ConsultaUltimoNsu", sessao, "cnpjCpfDoDestinatario", Dest)));
			Assert.Equal(5, Servidor.Tabela(Banco, "EventoDFeBO").Count);
		}

		[Fact]
		public void AverbacaoDeExportacaoVaiParaANotaFiscalDeSaida()
		{
			string sessao = Semeia();
			Assert.Equal(new[] { 2, 0 }, Ok(Post("SalvaResumosDeDFes", sessao, new { MaxNSU = 2, Resumos = new[] { Resumo(1, 90, evento: "790700"), Resumo(2, 91, evento: "790700") } })).ToObject<int[]>());
			JToken evento = Servidor.Tabela(Banco, "Evento").Single();
			Assert.Equal(1, (int)evento["IdNota"]);
			Assert.Equal("790700", (string)evento["TipoDeEvento"]);
			Assert.Empty(Servidor.Tabela(Banco, "ResumoNFeBO"));
			// The same batch again stores no second DF-e event.
			Ok(Post("SalvaResumosDeDFes", sessao, new { MaxNSU = 2, Resumos = new[] { Resumo(1, 90, evento: "790700"), Resumo(2, 91, evento: "790700") } }));
			Assert.Equal(2, Servidor.Tabela(Banco, "EventoDFeBO").Count);
		}

		[Fact]
		public void ManifestacaoERegistradaEInvalidaERecusada()
		{
			string sessao = Semeia(new { Id = 1, Nsu = Nsu(1), ChaveDeAcesso = Chave(1) });
			Ok(Post("RegistraManifestacaoDoDestinatarioDeDFe", sessao, new { IdResumo = 1, CodigoManifestacao = 210200 }));
			Assert.Equal(210200, (int)Servidor.Tabela(Banco, "ResumoNFeBO")[0]["CodigoManifestacao"]);
			Assert.Equal("Confirmação da operação", (string)Servidor.Tabela(Banco, "TransacaoRealizadaBO")[0]["Texto"]);

			JObject invalida = Post("RegistraManifestacaoDoDestinatarioDeDFe", sessao, new { IdResumo = 1, CodigoManifestacao = 123 });
			Assert.False((bool)invalida["IsSucesso"]);
			Assert.Equal(500, (int)invalida["HttpStatus"]);
		}

		private static string Xml(int chave, string vNF) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe Id=\"NFe" + Chave(chave)
			+ "\"><ide><natOp>VENDA</natOp><serie>1</serie><nNF>" + chave + "</nNF><dhEmi>2024-03-05T10:00:00-03:00</dhEmi></ide><emit><CNPJ>11222333000181</CNPJ><xNome>EMITENTE</xNome><IE>123</IE></emit><dest><CNPJ>"
			+ Dest + "</CNPJ><IE>456</IE></dest><total><ICMSTot><vNF>" + vNF + "</vNF></ICMSTot></total></infNFe></NFe></nfeProc>";

		[Fact]
		public void ZipDeXmlsCompletaOResumoGuardadoECriaONovo()
		{
			string sessao = Semeia(new { Id = 1, Nsu = Nsu(4), ChaveDeAcesso = Chave(1), RazaoSocial = "GUARDADO" });
			MemoryStream zip = new MemoryStream();
			using (ZipOutputStream saida = new ZipOutputStream(zip))
			{
				foreach (string xml in new[] { Xml(1, "10.00"), Xml(2, "1500.50"), "<outro/>" })
				{
					saida.PutNextEntry(new ZipEntry(Guid.NewGuid() + ".xml"));
					byte[] bytes = Encoding.UTF8.GetBytes(xml);
					saida.Write(bytes, 0, bytes.Length);
				}
			}
			Ok(Post("ArmazenaXmls", sessao, new { Dados = Convert.ToBase64String(zip.ToArray()) }));

			JArray resumos = Servidor.Tabela(Banco, "ResumoNFeBO");
			Assert.Equal(2, resumos.Count);
			Assert.Equal("1", (string)resumos[0]["NumeroNotaFiscal"]);
			Assert.Equal("GUARDADO", (string)resumos[0]["RazaoSocial"]);
			Assert.Contains("<nfeProc", (string)resumos[0]["ArquivoXml"]);
			Assert.Equal(Chave(2), (string)resumos[1]["ChaveDeAcesso"]);
			Assert.Equal(1500.50m, (decimal)resumos[1]["Valor"]);
			Assert.Equal(new string('0', 15), (string)resumos[1]["Nsu"]);
			Assert.Equal("11222333000181", (string)resumos[1]["Cnpj"]);
			Assert.Equal(Dest, (string)resumos[1]["CnpjCpfDestinatario"]);
		}

		[Fact]
		public void LoteSemResumosRespondeComErro()
		{
			string sessao = Semeia();
			JObject resposta = Post("SalvaResumosDeDFes", sessao, new { MaxNSU = 5, Resumos = new object[0] });
			Assert.False((bool)resposta["IsSucesso"]);
			Assert.Equal(500, (int)resposta["HttpStatus"]);
			Assert.Empty(Servidor.Tabela(Banco, "ControleNsuBO"));
		}
	}
}
