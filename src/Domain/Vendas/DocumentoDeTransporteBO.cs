/*
 * Holds the state that CTes and MDFes share at the tax authority. Situacao starts at Digitado, and
 * the Registra methods move it to Transmitido, Rejeitado or Autorizado. Only an authorised
 * document can then be cancelled or closed. MDFeBO adds the manifest's data and the ids of the
 * CTes it carries. MDFesRepositorio saves a manifest and keeps its CTes' IdMDFe in step with
 * IdsDosCTes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Newtonsoft.Json;

namespace Domain.Vendas
{
	/// <summary>An electronic transport document (MDFe, CTe) and its life cycle at the tax authority.</summary>
	public abstract class DocumentoDeTransporteBO : Registro
	{
		public const string Digitado = "Digitado", Transmitido = "Transmitido", Rejeitado = "Rejeitado", Autorizado = "Autorizado", Cancelado = "Cancelado", Encerrado = "Encerrado";

		public int IdInscricaoEstadual { get; set; }
		public string Situacao { get; set; } = Digitado;
		public string NumeroDoRecibo { get; set; }
		public string ChaveDeAcesso { get; set; }
		public string NumeroDoProtocolo { get; set; }
		public string ArquivoXml { get; set; }

		/// <summary>
		/// Queried on every access rather than kept.
		/// </summary>
		[JsonIgnore] public InscricaoEstadualBO InscricaoEstadual => RepositorioAtual.InscricoesEstaduais.Consulta(IdInscricaoEstadual);
		[JsonIgnore] public abstract bool IsAmbienteProducao { get; }
		public bool IsAutorizado => Situacao == Autorizado;
		public bool IsCancelado => Situacao == Cancelado;
		public bool IsEncerrado => Situacao == Encerrado;
		protected abstract string Documento { get; }

		protected void RegistraAutorizacao(string chaveDeAcesso, string numeroDoProtocolo, string arquivoXml)
		{
			ChaveDeAcesso = chaveDeAcesso;
			NumeroDoProtocolo = numeroDoProtocolo;
			ArquivoXml = arquivoXml;
			Situacao = Autorizado;
		}

		public void RegistraCancelamento() => SaiDeAutorizado(Cancelado);

		public void RegistraEncerramento() => SaiDeAutorizado(Encerrado);

		private void SaiDeAutorizado(string situacao)
		{
			// The only guarded transition here: cancelling and closing both need Autorizado, and
			// the message names the type from Documento.
			if (!IsAutorizado) throw new Exception(string.Format("Operação não permitida para {0} não autorizado!", Documento));
			Situacao = situacao;
		}

		/// <summary>
		/// Null, empty or non-numeric numbers give 0, so they never raise the highest number found.
		/// </summary>
		internal static int Numero(string numero) => int.TryParse(numero, out int valor) ? valor : 0;
	}

	public class MDFeBO : DocumentoDeTransporteBO
	{
		public string NumeroDoManifesto { get; set; }
		public string Serie { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public string UfDeCarregamento { get; set; }
		public string UfDeDescarregamento { get; set; }
		public string PlacaDoVeiculo { get; set; }
		public decimal PesoDaCarga { get; set; }
		public decimal ValorDaCarga { get; set; }
		public List<int> IdsDosCondutores { get; set; } = new List<int>();
		public List<int> IdsDosCTes { get; set; } = new List<int>();

		/// <summary>
		/// Loaded on each access from IdsDosCTes, which is what SalvaMDFe uses to set the CTes'
		/// IdMDFe.
		/// </summary>
		[JsonIgnore] public List<CTeBO> CTes => RepositorioAtual.CTes.Lista(IdsDosCTes);
		public override bool IsAmbienteProducao => InscricaoEstadual.AmbienteMDFe == "Produção";
		protected override string Documento => "MDFe";
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = NumeroDoManifesto };

		public void Atualiza(MDFeDTO dto) => Copia(dto);

		public void RegistraTransmissao(string numeroDoRecibo)
		{
			NumeroDoRecibo = numeroDoRecibo;
			Situacao = Transmitido;
		}

		public void RegistraRejeicao() => Situacao = Rejeitado;

		public void RegistraAutorizacaoDeUso(DateTime dataDeEmissao, string chaveDeAcesso, string numeroDoProtocolo, string arquivoXml)
		{
			DataDeEmissao = dataDeEmissao;
			RegistraAutorizacao(chaveDeAcesso, numeroDoProtocolo, arquivoXml);
		}

		public void RegistraAdicaoDeCondutor(int idCondutor)
		{
			// Adding the same driver twice leaves a single entry.
			if (!IdsDosCondutores.Contains(idCondutor)) IdsDosCondutores.Add(idCondutor);
		}
	}
}

namespace DataAccess.Context
{
	using Domain.Vendas;

	public partial class Repositorio
	{
		public MDFesRepositorio MDFes => new MDFesRepositorio();
	}

	public class MDFesRepositorio : RepositorioDe<MDFeBO>
	{
		public MDFeBO ConsultaMDFe(int id) => Consulta(id);

		public int ConsultaNumeroDoUltimoManifesto(int idInscricaoEstadual) => Tabela.Where(m => m.IdInscricaoEstadual == idInscricaoEstadual).Select(m => DocumentoDeTransporteBO.Numero(m.NumeroDoManifesto)).DefaultIfEmpty(0).Max();

		/// <summary>Saves the manifest and links its CTes to it (a new manifest is submitted first, so that it has its Id).</summary>
		public void SalvaMDFe(MDFeBO mDFe)
		{
			Salva(mDFe);
			// A new manifest has Id 0 until submitted; without this its CTes would be linked to 0.
			if (mDFe.Id == 0) Db.SubmitChanges();
			CTesRepositorio cTes = new CTesRepositorio();
			// First frees CTes that left the list, then links listed CTes pointing elsewhere,
			// which takes them from any other manifest.
			cTes.DesvinculaCTesDeMDFe(mDFe.Id, mDFe.IdsDosCTes);
			foreach (CTeBO cTe in cTes.Lista(mDFe.IdsDosCTes).Where(c => c.IdMDFe != mDFe.Id))
			{
				cTe.IdMDFe = mDFe.Id;
				cTes.Salva(cTe);
			}
		}

		public void ExcluiMDFe(int id)
		{
			Exclui(id);
			// Every CTe that pointed to the deleted manifest is freed for another one.
			new CTesRepositorio().DesvinculaCTesDeMDFe(id);
		}
	}
}
