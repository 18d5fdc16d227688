/*
 * Tests NF-e handling in VendasAPIService on the VENDASNFE database: XML generation, transmission
 * and its refusals, DANFE PDFs and cancellation. NotaSalva seeds a SP issuer in Homologação and
 * saves a note of two SOJA items, with optional changes. Each test then generates the XML with
 * Xml, passes it to Transmite and reads the stored note back with Nota. Elements are looked up in
 * namespace ns, and PDF replies are decoded as ASCII to find their header and text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
	public class VendasNFeTests
	{
		private const string Banco = "VENDASNFE";
		/// <summary>
		/// Every element lookup must use this namespace, because bare names do not match the
		/// generated XML.
		/// </summary>
		private static readonly XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
		private static readonly byte[] LogoPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

		/// <summary>Seeds the registrations and saves a two-item note (changed by ajusta) through SalvaNotaFiscalDeSaida.</summary>
		private static (string sessao, int id) NotaSalva(int diasAtras = 0, int? finalidade = 1, bool ibsCbsLigado = false, bool comIbsCbs = false, Action<JObject> ajusta = null)
		{
			// ibsCbsLigado sets IBS_CBS_HABILITADO_NFE to "1", otherwise "0". Client 1 is a
			// company in SP like the issuer, and client 2 is a person in RJ. Each call reseeds the
			// database before saving.
			Servidor.Semeia(Banco, new Dictionary<string, object[]>
			{
				["UsuarioBO"] = new object[] { new { Id = 1, Nome = "ADMIN", Senha = "x", Ativo = true } },
				["EstadoBO"] = new object[] { new { Id = 35, Sigla = "SP", Nome = "SAO PAULO" }, new { Id = 33, Sigla = "RJ", Nome = "RIO DE JANEIRO" } },
				["MunicipioBO"] = new object[] { new { Id = 1, Nome = "CAMPINAS", CodigoIBGE = "3509502", IdEstado = 35 }, new { Id = 2, Nome = "NITEROI", CodigoIBGE = "3303302", IdEstado = 33 } },
				["PaisBO"] = new object[] { new { Id = 1, Nome = "BRASIL", CodigoRFB = "1058" } },
				["EmpresaBO"] = new object[] { new { Id = 1, Nome = "FAZENDA BOA VISTA", RazaoSocial = "FAZENDA BOA VISTA LTDA", CnpjCpf = "12.345.678/0001-95", CodigoRegimeTributario = 3, Logotipo = LogoPng } },
				["InscricaoEstadualBO"] = new object[] { new { Id = 1, IdEmpresa = 1, Numero = "244.123.456.119", IsEmissaoDeNFeHabilitada = true, AmbienteNFe = "Homologação", ModoNFe = "Normal", Endereco = new { Logradouro = "ESTRADA MUNICIPAL", Numero = "500", Bairro = "ZONA RURAL", Cep = "13000-000", IdMunicipio = 1 } } },
				["ClienteFornecedorBO"] = new object[] { new { Id = 1, Nome = "CEREAIS SA", Juridica = true, Cnpj = "98765432000110", InscricaoEstadual = "ISENTO", Logradouro = "RUA A", Numero = "10", Bairro = "CENTRO", Cep = "13000-001", IdMunicipio = 1, IdPais = 1 },
					new { Id = 2, Nome = "JOSE DA SILVA", Juridica = false, Cpf = "12345678909", Logradouro = "RUA B", Numero = "20", Bairro = "CENTRO", Cep = "24000-000", IdMunicipio = 2, IdPais = 1 } },
				["NaturezaDeOperacaoBO"] = new object[] { new { Id = 1, Descricao = "VENDA DE PRODUCAO" } },
				["UnidadeDeMedidaBO"] = new object[] { new { Id = 1, Abreviatura = "KG" } },
				["ItemDeEstoqueBO"] = new object[] { new { Id = 1, Nome = "SOJA", CodigoNcm = "12019000", OrigemMercadoria = "0", IdUnidadeDeMedidaTributavel = 1 } },
				["SituacaoTributariaBO"] = new object[] { new { Id = 1, Cst = "000", IsIBSCBS = true } },
				["ClasseTributariaBO"] = new object[] { new { Id = 1, Codigo = "000001" } },
				["ParametroDeSistemaBO"] = new object[] { new { Id = 1, Nome = "IBS_CBS_HABILITADO_NFE", Valor = ibsCbsLigado ? "1" : "0" } }
			});
			string sessao = Servidor.NovaSessao(Banco);
			// An item of q units at 2.50 has total and ICMS base q × 2.5, ICMS at 12% of q × 0.3,
			// IBS at 0.1% of q × 0.0025 and CBS at 0.9% of q × 0.0225. For 1000 units that is
			// 2500, 300, 2.50 and 22.50. IbsCbs is null unless comIbsCbs is set.
			object Item(decimal quantidade) => new
			{
				IdItemDeEstoque = 1, Especificacoes = "SOJA EM GRAOS", CfopSaida = 5101, Quantidade = quantidade, ValorUnitario = 2.5m, ValorTotal = quantidade * 2.5m, IdUnidadeDeMedida = 1,
				QuantidadeTributavel = quantidade, ValorUnitarioDeTributacao = 2.5m, CstIcms = "00", ModalidadeBcIcms = 3, ValorBcIcms = quantidade * 2.5m, AliquotaIcms = 12m, ValorIcms = quantidade * 0.3m, CstPis = "07", CstCofins = "07",
				IbsCbs = comIbsCbs ? new { IdSituacaoTributaria = 1, IdClasseTributaria = 1, ValorBcIbsCbs = quantidade * 2.5m, AliquotaIbsUf = 0.1m, ValorIbsUf = quantidade * 0.0025m, ValorIbs = quantidade * 0.0025m, AliquotaCbs = 0.9m, ValorCbs = quantidade * 0.0225m } : null
			};
			// Taken from the clock, so diasAtras moves the issue date back by whole days from now.
			DateTime emissao = DateTime.Now.AddDays(-diasAtras);
			// Items of 1000 and 400 units give a note of 2500 + 1000 = 3500.
			JObject nota = JObject.FromObject(new
			{
				Id = 0, IdEmpresa = 1, IdInscricaoEstadual = 1, IdCliente = 1, IdNaturezaDeOperacao = 1, NumeroNotaFiscal = "1234", SerieNotaFiscal = "1", TipoDeNotaFiscal = 1,
				Finalidade = finalidade, IsConsumidorFinal = 0, DataDeEmissao = emissao, DataDeSaida = emissao, ModalidadeFrete = 9, Itens = new[] { Item(1000m), Item(400m) }
			});
			// Changes are applied to the JSON before the single save.
			ajusta?.Invoke(nota);
			JObject salva = Servidor.Post("VendasAPIService", "SalvaNotaFiscalDeSaida", sessao, nota);
			Assert.True((bool)salva["IsSucesso"], (string)salva["Mensagem"]);
			// Single fails unless exactly one note is stored. The Id comes from storage, not from
			// the reply.
			return (sessao, (int)Servidor.Tabela(Banco, "NotaFiscalDeSaidaBO").Single()["Id"]);
		}

		private static JObject Post(string operacao, string sessao, object corpo) => Servidor.Post("VendasAPIService", operacao, sessao, corpo);

		/// <summary>
		/// Asserts generation succeeded and returns the XML text held in Dados.
		/// </summary>
		private static string Xml(string sessao, int id)
		{
			JObject resposta = Post("GeraXmlDeNFeDeSaidaEnvio", sessao, id);
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			return (string)Servidor.Dados(resposta);
		}

		/// <summary>
		/// Returns the raw reply, because callers check both refusals and the service result inside
		/// Dados.
		/// </summary>
		private static JObject Transmite(string sessao, int id, string xml) => Post("TransmiteNFe", sessao, new { Id = id, ArquivoXml = xml });

		/// <summary>
		/// DadosAsByteArray arrives as a JSON array of numbers. Each becomes a byte and the result
		/// is read as ASCII, so the PDF header and plain text can be searched.
		/// </summary>
		private static string Pdf(JObject resposta) => Encoding.ASCII.GetString(resposta["DadosAsByteArray"].Select(b => (byte)b).ToArray());

		private static JObject Nota() => (JObject)Servidor.Tabela(Banco, "NotaFiscalDeSaidaBO").Single();

		[Fact]
		public void GeraXmlComCabecalhoEmitenteDestinatarioItensTotaisEChaveComDigitoCerto()
		{
			(string sessao, int id) = NotaSalva();
			XElement infNFe = XElement.Parse(Xml(sessao, id)).Element(ns + "infNFe");
			Assert.Equal("1234", (string)infNFe.Element(ns + "ide").Element(ns + "nNF"));
			// The issuer's CNPJ is written without punctuation.
			Assert.Equal("12345678000195", (string)infNFe.Element(ns + "emit").Element(ns + "CNPJ"));
			Assert.Equal("98765432000110", (string)infNFe.Element(ns + "dest").Element(ns + "CNPJ"));
			Assert.Equal(2, infNFe.Elements(ns + "det").Count());
			Assert.Equal("3500.00", (string)infNFe.Element(ns + "total").Element(ns + "vNF"));
			// A 3-character prefix precedes the 44-digit access key in the Id attribute.
			string chave = ((string)infNFe.Attribute("Id")).Substring(3);
			// The key holds state 35, four digits of year and month, the issuer CNPJ, model 55,
			// series 001, number 000001234 and emission type 1, then an 8-digit code and the check
			// digit.
			Assert.Matches("^35[0-9]{4}12345678000195550010000012341[0-9]{9}$", chave);
			// Modulo 11 over the first 43 digits, with weights running 2 to 9 from the right and
			// starting again at 2.
			int soma = chave.Take(43).Reverse().Select((c, i) => (c - '0') * (2 + i % 8)).Sum();
			// A remainder of 0 or 1 gives digit 0; otherwise the digit is 11 minus the remainder,
			// e.g. remainder 4 gives 7.
			Assert.Equal(soma % 11 < 2 ? 0 : 11 - soma % 11, chave[43] - '0');

			(sessao, id) = NotaSalva(finalidade: null);
			// The save accepted a note without Finalidade, but XML generation refuses it.
			Assert.Equal("Finalidade não informada!", (string)Post("GeraXmlDeNFeDeSaidaEnvio", sessao, id)["Mensagem"]);

			// Freight, insurance and other expenses of an item are part of the note's value and of what is paid.
			(sessao, id) = NotaSalva(ajusta: n => { n["Itens"][0]["ValorFrete"] = 80m; n["Itens"][0]["ValorSeguro"] = 15m; n["Itens"][0]["ValorOutrasDespesas"] = 5m; });
			// Item 1 becomes 2500 + 80 + 15 + 5 = 2600, so the note totals 2600 + 1000 = 3600.
			infNFe = XElement.Parse(Xml(sessao, id)).Element(ns + "infNFe");
			Assert.Equal("3600.00", (string)infNFe.Element(ns + "total").Element(ns + "vNF"));
			Assert.Equal("3600.00", (string)infNFe.Element(ns + "pag").Element(ns + "detPag").Element(ns + "vPag"));

			// Interstate sale to a final consumer with a CST 70 item: a field set twice keeps one element, the later value.
			// The base reductions of the CST 70 and CST 60 items are shares of the item totals (2500 -> 1750, 1000 -> 800).
			(sessao, id) = NotaSalva(ajusta: n =>
			{
				// Client 2 is in RJ and the issuer is in SP, so this is an interstate sale to a
				// final consumer.
				n["IdCliente"] = 2; n["IsConsumidorFinal"] = 1;
				n["Itens"][0]["CstIcms"] = "70"; n["Itens"][0]["ModalidadeBcIcmsSt"] = 0; n["Itens"][0]["ValorIcmsUfDestino"] = 7.5m; n["Itens"][0]["ValorBcIcms"] = 1750m;
				n["Itens"][1]["CstIcms"] = "60"; n["Itens"][1]["ValorBcIcms"] = 800m;
			});
			infNFe = XElement.Parse(Xml(sessao, id)).Element(ns + "infNFe");
			// The 7.50 destination-state ICMS set on item 1 appears once in the totals.
			Assert.Equal("7.50", (string)infNFe.Element(ns + "total").Elements(ns + "vICMSUFDest").Single());
			// The FCP total element appears once even though no item sets an FCP value.
			Assert.Single(infNFe.Element(ns + "total").Elements(ns + "vFCPUFDest"));
			Assert.Single(infNFe.Element(ns + "det").Descendants(ns + "modBC"));
			// 1750 of 2500 is 70%, a 30% base reduction.
			Assert.Equal("30.00", (string)infNFe.Element(ns + "det").Descendants(ns + "pRedBC").Single());
			// 800 of 1000 is an effective reduction of 20% on the last item.
			Assert.Equal("20.00", (string)infNFe.Elements(ns + "det").Last().Descendants(ns + "pRedBCEfet").Single());
		}

		[Fact]
		public void TransmiteAutorizaGuardaChaveEXmlERecusaSegundoEnvio()
		{
			(string sessao, int id) = NotaSalva();
			string xml = Xml(sessao, id);
			JToken retorno = Servidor.Dados(Transmite(sessao, id, xml));
			Assert.True((bool)retorno["IsSucesso"]);
			// Status 100 accompanies a successful authorization.
			Assert.Equal("100", (string)retorno["CStat"]);
			JObject nota = Nota();
			Assert.Equal("Autorizada", (string)nota["SituacaoNFe"]);
			// The key returned by the transmission is the one stored on the note.
			Assert.Equal((string)retorno["ChaveDeAcesso"], (string)nota["ChaveDeAcesso"]);
			// The stored XML includes the authorization protocol.
			Assert.Contains("protNFe", (string)nota["ArquivoXml"]);
			// Authorization writes exactly one event row.
			Assert.Single(Servidor.Tabela(Banco, "Evento"));
			// A second transmission of an authorized note is refused.
			Assert.Equal("Operação não permitida para nota autorizada!", (string)Transmite(sessao, id, xml)["Mensagem"]);
		}

		[Fact]
		public void RegrasDaTransmissao()
		{
			(string sessao, int id) = NotaSalva();
			// Unreadable XML is rejected with status 225. The note becomes Rejeitada and keeps no
			// XML.
			JToken rejeicao = Servidor.Dados(Transmite(sessao, id, "<NFe>ilegível</NFe>"));
			Assert.False((bool)rejeicao["IsSucesso"]);
			Assert.Equal("225", (string)rejeicao["CStat"]);
			Assert.Equal("Rejeitada", (string)Nota()["SituacaoNFe"]);
			Assert.Null(Nota()["ArquivoXml"]);

			(sessao, id) = NotaSalva(diasAtras: 10);
			// Ten days back exceeds the seven-day limit, so transmission is refused.
			Assert.Equal("Operação não permitida para notas com data de emissão anterior a 7 dias!", (string)Transmite(sessao, id, Xml(sessao, id))["Mensagem"]);

			(sessao, id) = NotaSalva(ibsCbsLigado: true);
			// With IBS/CBS switched on, items lacking it are refused.
			Assert.Equal("IBS/CBS não informado!", (string)Transmite(sessao, id, Xml(sessao, id))["Mensagem"]);
			// This refusal leaves SituacaoNFe empty, unlike the rejection above.
			Assert.Null(Nota()["SituacaoNFe"]);

			(sessao, id) = NotaSalva(ibsCbsLigado: true, comIbsCbs: true);
			string xml = Xml(sessao, id);
			Assert.Contains("<CST>000</CST>", xml);
			// The base is the sum of the item bases, 2500 + 1000.
			Assert.Contains("<vBCIBSCBS>3500.00</vBCIBSCBS>", xml);
			Assert.True((bool)Servidor.Dados(Transmite(sessao, id, xml))["IsSucesso"]);
		}

		[Fact]
		public void DanfePreviaEFinalSaoPdf()
		{
			(string sessao, int id) = NotaSalva();
			// The preview works on a note that was never transmitted.
			JObject previa = Post("GeraDanfePreview", sessao, id);
			Assert.True((bool)previa["IsSucesso"], (string)previa["Mensagem"]);
			Assert.StartsWith("%PDF", Pdf(previa));
			// The final DANFE requires a transmitted note.
			Assert.Equal("Operação não permitida para nota não transmitida!", (string)Post("GeraDanfe", sessao, id)["Mensagem"]);

			// The result is not checked, but the assertions below depend on it having succeeded.
			Transmite(sessao, id, Xml(sessao, id));
			JObject danfe = Post("GeraDanfe", sessao, id);
			Assert.True((bool)danfe["IsSucesso"], (string)danfe["Mensagem"]);
			string pdf = Pdf(danfe);
			Assert.StartsWith("%PDF", pdf);
			// The final PDF shows the access key stored at authorization.
			Assert.Contains((string)Nota()["ChaveDeAcesso"], pdf);
		}

		[Fact]
		public void CancelamentoDeixaANotaCancelada()
		{
			(string sessao, int id) = NotaSalva();
			Transmite(sessao, id, Xml(sessao, id));
			// The caller supplies the event data, and the service records it against the note.
			JObject resposta = Post("RegistraCancelamentoDeNFe", sessao, new { IdNota = id, NomeEvento = "Evento registrado e vinculado a NF-e", CodigoSituacao = "135", NumeroProtocolo = "135260000000001", DataEHora = DateTime.Now });
			Assert.True((bool)resposta["IsSucesso"], (string)resposta["Mensagem"]);
			Assert.Equal("Cancelada", (string)Nota()["SituacaoNFe"]);
			// The cancellation is stored as the latest event, with type 110111.
			Assert.Equal("110111", (string)Servidor.Tabela(Banco, "Evento").Last()["TipoDeEvento"]);
		}
	}
}
