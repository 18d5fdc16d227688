using System;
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
			foreach (string linha in linhas.Where(l => !string.IsNullOrWhiteSpace(l)))
			{
				int igual = linha.IndexOf('=');
				if (igual < 0) throw new Exception($"Linha inválida na declaração de importação: {linha}");
				string campo = linha.Substring(0, igual).Trim();
				string valor = linha.Substring(igual + 1).Trim();
				if (campo == nameof(DeclaracaoDeImportacao.nDI) || !declaracoes.Any()) declaracoes.Add(new DeclaracaoDeImportacao());
				DeclaracaoDeImportacao declaracao = declaracoes.Last();
				bool isCampoDaAdicao = typeof(DeclaracaoDeImportacao.adi).GetProperty(campo) != null;
				if (campo == nameof(DeclaracaoDeImportacao.adi.nAdicao) || (isCampoDaAdicao && !declaracao.Adicoes.Any())) declaracao.Adicoes.Add(new DeclaracaoDeImportacao.adi());
				object destino = isCampoDaAdicao ? declaracao.Adicoes.Last() : typeof(DeclaracaoDeImportacao.II).GetProperty(campo) != null ? (object)declaracao.Imposto : declaracao;
				if (campo == nameof(DeclaracaoDeImportacao.Adicoes) || campo == nameof(DeclaracaoDeImportacao.Imposto) || destino.GetType().GetProperty(campo) == null) throw new Exception($"Campo desconhecido na declaração de importação: {campo}");
				destino.GetType().GetProperty(campo).SetValue(destino, valor);
			}
			return declaracoes;
		}
	}
}
