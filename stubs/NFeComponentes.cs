// Stand-in for the COM NFe components (NFeX.spdNFeX and NFeDataSetX.spdNFeDataSetX), which are
// not on this machine. Only the members NFeService calls are here. spdNFeDataSetX builds the NFe
// XML from SetCampo("nome_ID=valor") calls (one element per field, placed in the layout's group
// its ID's letters name (B ide, C emit, E dest, W total, I prod, N imposto/ICMS ...), parts nested
// as the Incluir*/Salvar* calls open and close them) and computes the access key with its check digit.
// spdNFeX keeps its settings as plain properties, stands in for the tax authority when sending
// (a retEnviNFe answer plus "<chave>-nfe.xml" in DiretorioXmlDestinatario) and writes a plain
// one-page PDF naming the note instead of the real DANFE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace NFeX
{
	public enum Ambiente
	{
		akProducao = 1,
		akHomologacao = 2
	}

	public enum ModoOperacaoNFe
	{
		moNormal = 0,
		moSVCAN = 1,
		moSVCRS = 2
	}

	public class spdNFeX
	{
		private static readonly XNamespace ns = "http://www.portalfiscal.inf.br/nfe";

		public Ambiente Ambiente { get; set; }
		public ModoOperacaoNFe ModoOperacao { get; set; }
		public bool AnexarDanfePDF { get; set; }
		public string ArquivoServidoresHom { get; set; }
		public string ArquivoServidoresProd { get; set; }
		public string CNPJ { get; set; }
		public string DiretorioEsquemas { get; set; }
		public string DiretorioLog { get; set; }
		public string DiretorioTemplates { get; set; }
		public string DiretorioXmlDestinatario { get; set; }
		public string DiretorioLogErro { get; set; }
		public string DiretorioTemporario { get; set; }
		public string DiretorioDownloads { get; set; }
		public string ModeloRetrato { get; set; }
		public string ModeloPaisagem { get; set; }
		public string UF { get; set; }
		public bool ValidarEsquemaAntesEnvio { get; set; }
		public bool ImprimirDuplicata { get; set; }
		public string VersaoManual { get; set; }
		public bool DanfeSimplificado { get; set; }
		public bool AtualizarArquivoServidores { get; set; }
		public bool ConexaoSegura { get; set; }
		public string HttpLibs { get; set; }
		public string CaminhoCertificado { get; set; }
		public string SenhaCertificado { get; set; }
		public string FraseContingencia { get; set; }
		public string FraseHomologacao { get; set; }
		public int QtdeCopias { get; set; }
		public bool ImprimirVolume { get; set; }
		public string CSRT { get; set; }
		public string IdCSRT { get; set; }
		public string LogotipoEmitente { get; set; }

		/// <summary>The stand-in talks to no server, so the software house data is not kept.</summary>
		public void ConfigurarSoftwareHouse(string cnpj, string token)
		{
		}

		/// <summary>
		/// Stands in for the tax authority: the batch is processed (104) and its protNFe authorizes
		/// a readable note (infNFe with "NFe" + 44 digits as Id: 100, stored as "<chave>-nfe.xml")
		/// or rejects an unreadable one (225).
		/// </summary>
		public string EnviarNFSincrono(string lote, string arquivoXml, bool compactado)
		{
			string tpAmb = ((int)Ambiente).ToString();
			string dhRecbto = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
			XElement nfe = LeNota(arquivoXml, out string chave);
			string cStat = nfe == null ? "225" : "100";
			string xMotivo = nfe == null ? "Rejeicao: Falha no Schema XML da NFe" : "Autorizado o uso da NF-e";
			string nProt = nfe == null ? null : "1" + chave.Substring(0, 2) + DateTime.Now.ToString("yy") + (DateTime.Now.Ticks % 10000000000L).ToString("D10");
			XElement protNFe = new XElement(ns + "protNFe", new XAttribute("versao", "4.00"),
				new XElement(ns + "infProt",
					new XElement(ns + "tpAmb", tpAmb),
					new XElement(ns + "verAplic", "SUBSTITUTO-SEFAZ"),
					new XElement(ns + "chNFe", chave ?? ""),
					new XElement(ns + "dhRecbto", dhRecbto),
					nProt == null ? null : new XElement(ns + "nProt", nProt),
					new XElement(ns + "cStat", cStat),
					new XElement(ns + "xMotivo", xMotivo)));

			if (nfe != null)
			{
				XElement nfeProc = new XElement(ns + "nfeProc", new XAttribute("versao", "4.00"), new XElement(nfe), protNFe);
				Directory.CreateDirectory(DiretorioXmlDestinatario);
				new XDocument(new XDeclaration("1.0", "UTF-8", null), nfeProc).Save($@"{DiretorioXmlDestinatario}\{chave}-nfe.xml", SaveOptions.DisableFormatting);
			}

			return new XElement(ns + "retEnviNFe", new XAttribute("versao", "4.00"),
				new XElement(ns + "tpAmb", tpAmb),
				new XElement(ns + "verAplic", "SUBSTITUTO-SEFAZ"),
				new XElement(ns + "cStat", "104"),
				new XElement(ns + "xMotivo", "Lote processado"),
				new XElement(ns + "dhRecbto", dhRecbto),
				protNFe).ToString(SaveOptions.DisableFormatting);
		}

		public void ExportarDanfe(string lote, string arquivoXml, string modelo, int copias, string caminhoArquivo)
		{
			EscreveDanfe(arquivoXml, caminhoArquivo, "DANFE - Documento Auxiliar da Nota Fiscal Eletronica");
		}

		public void ExportarPreverDanfe(string arquivoXml, string modelo, string caminhoArquivo)
		{
			EscreveDanfe(arquivoXml, caminhoArquivo, "DANFE - Pre-visualizacao (sem valor fiscal)");
		}

		/// <summary>Returns the NFe element (or the root) and its key, or null when unreadable.</summary>
		private static XElement LeNota(string arquivoXml, out string chave)
		{
			chave = null;
			XElement raiz;
			try { raiz = XElement.Parse(arquivoXml ?? ""); }
			catch (Exception) { return null; }
			XElement infNFe = raiz.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "infNFe");
			string id = (string)infNFe?.Attribute("Id") ?? "";
			if (id.Length != 47 || !id.StartsWith("NFe") || !id.Substring(3).All(char.IsDigit)) return null;
			chave = id.Substring(3);
			return infNFe.Parent ?? infNFe;
		}

		private static void EscreveDanfe(string arquivoXml, string caminhoArquivo, string titulo)
		{
			XElement nota = LeNota(arquivoXml, out string chave);
			if (nota == null) throw new Exception("Arquivo xml da nota fiscal inválido!");
			string nNF = nota.Descendants().FirstOrDefault(e => e.Name.LocalName == "nNF")?.Value ?? "";
			string xNome = nota.Descendants().FirstOrDefault(e => e.Name.LocalName == "xNome")?.Value ?? "";
			EscrevePdf(caminhoArquivo, new[] { titulo, "NF-e numero: " + nNF, "Chave de acesso: " + chave, "Emitente: " + xNome });
		}

		/// <summary>Minimal PDF 1.4: one A4 page, Helvetica text, one line per entry.</summary>
		private static void EscrevePdf(string caminhoArquivo, string[] linhas)
		{
			StringBuilder conteudo = new StringBuilder("BT /F1 12 Tf 50 790 Td 16 TL\n");
			foreach (string linha in linhas)
			{
				string texto = new string(linha.Select(c => c < 128 ? c : '?').ToArray());
				conteudo.Append("(" + texto.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n");
			}
			conteudo.Append("ET");

			string[] objetos =
			{
				"<< /Type /Catalog /Pages 2 0 R >>",
				"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
				"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
				$"<< /Length {conteudo.Length} >>\nstream\n{conteudo}\nendstream"
			};
			StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
			List<int> posicoes = new List<int>();
			for (int i = 0; i < objetos.Length; i++)
			{
				posicoes.Add(pdf.Length);
				pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
			}
			int inicioXref = pdf.Length;
			pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
			foreach (int posicao in posicoes) pdf.Append(posicao.ToString("D10") + " 00000 n \n");
			pdf.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{inicioXref}\n%%EOF\n");
			File.WriteAllBytes(caminhoArquivo, Encoding.ASCII.GetBytes(pdf.ToString()));
		}
	}
}

namespace NFeDataSetX
{
	public class spdNFeDataSetX
	{
		private static readonly XNamespace ns = "http://www.portalfiscal.inf.br/nfe";

		/// <summary>Layout group of a field by its ID's letters, in the note and in an item.</summary>
		private static readonly Dictionary<string, string> gruposDaNota = new Dictionary<string, string> { ["B"] = "ide", ["C"] = "emit", ["E"] = "dest", ["G"] = "entrega", ["W"] = "total", ["X"] = "transp", ["Y"] = "cobr", ["Z"] = "infAdic", ["ZA"] = "exporta", ["ZD"] = "infRespTec", ["ZF"] = "agropecuario" };
		private static readonly Dictionary<string, string> gruposDoItem = new Dictionary<string, string> { ["I"] = "prod", ["LA"] = "prod/comb", ["M"] = "imposto", ["N"] = "imposto/ICMS", ["NA"] = "imposto/ICMSUFDest", ["O"] = "imposto/IPI", ["P"] = "imposto/II", ["Q"] = "imposto/PIS", ["R"] = "imposto/PISST", ["S"] = "imposto/COFINS", ["T"] = "imposto/COFINSST", ["UB"] = "imposto/IBSCBS" };
		/// <summary>Group a part opened in the note or an item goes into, and the part's element name.</summary>
		private static readonly Dictionary<string, string> paisDasPartes = new Dictionary<string, string> { ["NREF"] = "ide", ["VOL"] = "transp", ["YA"] = "pag", ["ZF"] = "agropecuario", ["dup"] = "cobr", ["DI"] = "prod", ["DetExport"] = "prod", ["LA18"] = "prod/comb" };
		private static readonly Dictionary<string, string> nomesDasPartes = new Dictionary<string, string> { ["NREF"] = "NFref", ["VOL"] = "vol", ["YA"] = "detPag", ["ZF"] = "defensivo", ["ADI"] = "adi", ["LA18"] = "origComb" };

		private readonly List<string> notasSalvas = new List<string>();
		private readonly Dictionary<string, XElement> campos = new Dictionary<string, XElement>();
		private readonly Stack<XElement> grupos = new Stack<XElement>();
		private XElement nota;
		private XElement infNFe;

		public string DicionarioXML { get; set; }

		/// <summary>The saved notes' XML (one NFe element per note saved).</summary>
		public string LoteNFe => string.Concat(notasSalvas);

		/// <summary>Starts a new note; an unsaved note is discarded.</summary>
		public void Incluir()
		{
			infNFe = new XElement(ns + "infNFe", new XAttribute("Id", ""), new XAttribute("versao", "4.00"));
			nota = new XElement(ns + "NFe", infNFe);
			campos.Clear();
			grupos.Clear();
			grupos.Push(infNFe);
		}

		/// <summary>
		/// "nome_ID=valor": an element named nome in the open group. Id_A03 and versao_A02 are
		/// attributes of infNFe, nItem_H02 is the nItem of the open item.
		/// </summary>
		public void SetCampo(string campo)
		{
			int igual = campo.IndexOf('=');
			string chaveDoCampo = campo.Substring(0, igual).Trim();
			string valor = campo.Substring(igual + 1);
			int sublinhado = chaveDoCampo.LastIndexOf('_');
			string nome = sublinhado > 0 ? chaveDoCampo.Substring(0, sublinhado) : chaveDoCampo;

			XElement grupo = grupos.Peek();
			if (chaveDoCampo == "Id_A03" || chaveDoCampo == "versao_A02")
				infNFe.SetAttributeValue(nome, valor);
			else if (chaveDoCampo == "nItem_H02" && grupo.Name.LocalName == "det")
				grupo.SetAttributeValue("nItem", valor);
			else
			{
				Dictionary<string, string> mapa = grupo == infNFe ? gruposDaNota : grupo.Name.LocalName == "det" ? gruposDoItem : null;
				string letras = new string(chaveDoCampo.Substring(sublinhado + 1).TakeWhile(char.IsLetter).ToArray());
				if (mapa != null && mapa.TryGetValue(letras, out string nomeDoGrupo)) grupo = Subgrupo(grupo, nomeDoGrupo);
				// A field set again in the same group takes the new value.
				if (campos.TryGetValue(chaveDoCampo, out XElement elemento) && elemento.Parent == grupo) elemento.Value = valor;
				else grupo.Add(campos[chaveDoCampo] = new XElement(ns + nome, valor));
			}
		}

		public void IncluirItem() => AbreGrupo("det");

		public void SalvarItem() => grupos.Pop();

		public void IncluirParte(string parte) => AbreGrupo(parte);

		public void SalvarParte(string parte) => grupos.Pop();

		public void IncluirCobranca() => AbreGrupo("dup");

		public void SalvarCobranca() => grupos.Pop();

		/// <summary>Closes the note: computes the access key, fills Id and cDV, keeps the XML.</summary>
		public void Salvar()
		{
			string dhEmi = Valor("dhEmi_B09", 0);
			string emitente = campos.ContainsKey("CNPJ_C02") ? Valor("CNPJ_C02", 14) : Valor("CPF_C02a", 14);
			string cNF = Valor("cNF_B03", 8);
			campos["cNF_B03"].Value = cNF;

			string chave = Valor("cUF_B02", 2) + dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2) + emitente
				+ Valor("mod_B06", 2) + Valor("serie_B07", 3) + Valor("nNF_B08", 9) + Valor("tpEmis_B22", 1) + cNF;
			if (!chave.All(char.IsDigit)) throw new Exception("Chave de acesso inválida: " + chave);
			chave += DigitoVerificador(chave);

			infNFe.SetAttributeValue("Id", "NFe" + chave);
			campos["cDV_B23"].Value = chave.Substring(43);

			notasSalvas.Add(nota.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>Modulo 11, weights 2..9 from the right; remainder 0 or 1 gives 0.</summary>
		private static int DigitoVerificador(string chave)
		{
			int soma = 0;
			for (int i = 0; i < chave.Length; i++)
				soma += (chave[chave.Length - 1 - i] - '0') * (2 + i % 8);
			int resto = soma % 11;
			return resto < 2 ? 0 : 11 - resto;
		}

		/// <summary>A field's value, zero-padded on the left to the given width (0 keeps it).</summary>
		private string Valor(string chaveDoCampo, int tamanho)
		{
			if (!campos.ContainsKey(chaveDoCampo)) throw new Exception($"Campo {chaveDoCampo} não informado!");
			string valor = campos[chaveDoCampo].Value.Trim();
			if (tamanho == 0) return valor;
			if (valor.Length > tamanho) throw new Exception($"Campo {chaveDoCampo} excede {tamanho} dígitos!");
			return valor.PadLeft(tamanho, '0');
		}

		/// <summary>The group at the path ("imposto/ICMS") under the given one, created as needed.</summary>
		private static XElement Subgrupo(XElement grupo, string caminho)
		{
			foreach (string nome in caminho.Split('/'))
			{
				XElement subgrupo = grupo.Element(ns + nome);
				if (subgrupo == null) grupo.Add(subgrupo = new XElement(ns + nome));
				grupo = subgrupo;
			}
			return grupo;
		}

		private void AbreGrupo(string nome)
		{
			XElement pai = grupos.Peek();
			if ((pai == infNFe || pai.Name.LocalName == "det") && paisDasPartes.TryGetValue(nome, out string nomeDoPai)) pai = Subgrupo(pai, nomeDoPai);
			XElement grupo = new XElement(ns + (nomesDasPartes.TryGetValue(nome, out string nomeDaParte) ? nomeDaParte : nome));
			pai.Add(grupo);
			grupos.Push(grupo);
		}
	}
}
