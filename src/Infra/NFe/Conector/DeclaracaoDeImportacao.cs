using System.Collections.Generic;
using System.Linq;

namespace Infra.NFe.Conector
{
	/// <summary>An import declaration (NFe group DI) with its additions and the item's import tax (group II), all as layout text.</summary>
	public class DeclaracaoDeImportacao
	{
		public string nDI { get; set; }
		public string dDI { get; set; }
		public string xLocDesemb { get; set; }
		public string UFDesemb { get; set; }
		public string dDesemb { get; set; }
		public string tpViaTransp { get; set; }
		public string vAFRMM { get; set; }
		public string tpIntermedio { get; set; }
		public string CNPJ { get; set; }
		public string UFTerceiro { get; set; }
		public string cExportador { get; set; }
		public List<adi> Adicoes { get; set; } = new List<adi>();
		public II Imposto { get; set; } = new II();

		public class adi
		{
			public string nAdicao { get; set; }
			public string nSeqAdic { get; set; }
			public string cFabricante { get; set; }
			public string vDescDI { get; set; }
			public string nDraw { get; set; }
		}

		public class II
		{
			public string vBC { get; set; }
			public string vDespAdu { get; set; }
			public string vII { get; set; }
			public string vIOF { get; set; }
		}
	}

	/// <summary>
	/// Reads DeclaracaoDeImportacao.txt, one "campo=valor" per line with the layout's field names:
	/// nDI opens a declaration (one per item, in item order), nAdicao opens an addition of it; the
	/// other fields go to the declaration, its open addition (nSeqAdic, cFabricante, vDescDI, nDraw)
	/// or its import tax (vBC, vDespAdu, vII, vIOF). Blank lines are skipped.
	/// </summary>
	public class DeclaracaoDeImportacaoDeserializer
	{
		public List<DeclaracaoDeImportacao> DesserializaDeclaracoes(string[] linhas)
		{
			List<DeclaracaoDeImportacao> declaracoes = new List<DeclaracaoDeImportacao>();
			foreach (string[] campoEValor in linhas.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Split(new[] { '=' }, 2)))
			{
				string campo = campoEValor[0].Trim();
				if (campo == nameof(DeclaracaoDeImportacao.nDI)) declaracoes.Add(new DeclaracaoDeImportacao());
				DeclaracaoDeImportacao declaracao = declaracoes.Last();
				if (campo == nameof(DeclaracaoDeImportacao.adi.nAdicao)) declaracao.Adicoes.Add(new DeclaracaoDeImportacao.adi());
				object destino = typeof(DeclaracaoDeImportacao.adi).GetProperty(campo) != null ? declaracao.Adicoes.Last() : typeof(DeclaracaoDeImportacao.II).GetProperty(campo) != null ? (object)declaracao.Imposto : declaracao;
				destino.GetType().GetProperty(campo).SetValue(destino, campoEValor[1].Trim());
			}
			return declaracoes;
		}
	}
}
