/*
 * Extends the outgoing note with what its NFe needs: delivery data, the agro group, per-item
 * IBS/CBS and their totals, and the handling of the tax authority's answers. Each answer sets
 * SituacaoNFe and queues an Evento through RegistraEvento. That Evento carries the note's id and
 * whatever access key the note holds at that moment. TotalDeIbsCbs sums the items' IBS/CBS values
 * into nested IBS (state and municipal) and CBS groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Constants.VO;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;
using Newtonsoft.Json;

namespace Domain.Vendas
{
	/// <summary>What the NFe of an outgoing note needs beyond the note itself: item taxes, IBS/CBS, agro data and the NFe events.</summary>
	public partial class NotaFiscalDeSaidaBO
	{
		public int? IsConsumidorFinal { get; set; }
		public DateTime? DataPrevistaDeEntrega { get; set; }
		public int? IdLocalDeEntrega { get; set; }
		public string InformacoesAdicionaisFisco { get; set; }
		public DadosAgropecuariosNFeBO DadosAgropecuarios { get; set; }
		/// <summary>The authorised NFe (nfeProc) as the tax authority's answer left it.</summary>
		public string ArquivoXml { get; set; }

		/// <summary>
		/// Null when no delivery place is set; otherwise looked up on each access.
		/// </summary>
		[JsonIgnore] public ClienteFornecedorBO LocalDeEntrega => IdLocalDeEntrega.HasValue ? RepositorioAtual.ClientesFornecedores.Consulta(IdLocalDeEntrega.Value) : null;

		/// <summary>
		/// A note without items gives false, and a single item without IbsCbs makes it false for
		/// the whole note.
		/// </summary>
		public bool IsPossuiIbsCbs => Itens.Any() && Itens.All(i => i.IbsCbs != null);

		/// <summary>
		/// Only items carrying IbsCbs are summed, so a partly filled note still gets the totals of
		/// those items.
		/// </summary>
		public TotalDeIbsCbs IBSCBSTot => new TotalDeIbsCbs(Itens.Where(i => i.IbsCbs != null).Select(i => i.IbsCbs).ToList());

		public partial class Item : TributosDoItemDTO
		{
			public IbsCbsDoItem IbsCbs { get; set; }
			/// <summary>
			/// ICMS minus its deferred part: 180 with 60 deferred gives 120.
			/// </summary>
			public decimal ValorIcmsDevido => ValorIcms - ValorIcmsDiferido;
			/// <summary>
			/// Each access opens a new Repositorio instead of using the note's.
			/// </summary>
			[JsonIgnore] public UnidadeDeMedidaBO UnidadeDeMedida => IdUnidadeDeMedida.HasValue ? new Repositorio().UnidadesDeMedida.Consulta(IdUnidadeDeMedida.Value) : null;
		}

		public partial class DadosAgropecuariosNFeBO
		{
			public List<DefensivoBO> Defensivos { get; set; } = new List<DefensivoBO>();
			public GuiaDeTransitoBO GuiaDeTransito { get; set; }
			public bool IsDefensivos => Defensivos.Any();
			public bool IsGuiaDeTransito => GuiaDeTransito != null;

			public partial class DefensivoBO
			{
				public string NumeroDoReceituario { get; set; }
				public string CpfDoResponsavel { get; set; }
			}

			public class GuiaDeTransitoBO
			{
				public string Tipo { get; set; }
				public string UFDeEmissao { get; set; }
				public string Serie { get; set; }
				public string Numero { get; set; }
			}
		}

		/// <summary>
		/// The key is stored before the event is built, since RegistraEvento copies the note's
		/// ChaveDeAcesso into it.
		/// </summary>
		public void RegistraAutorizacaoDeUsoDeNFe(NotaFiscalDeSaidaDTO.EventoDTO evento)
		{
			SituacaoNFe = "Autorizada";
			ChaveDeAcesso = evento.ChaveDeAcesso;
			ArquivoXml = evento.ArquivoXml;
			RegistraEvento(evento, null);
		}

		/// <summary>
		/// The event name joins code and reason with " - " and skips blank parts: code C and reason
		/// R give "C - R", and a blank code gives just R.
		/// </summary>
		public void RegistraRejeicaoDeNFe(NotaFiscalDeSaidaDTO.EventoDTO evento)
		{
			SituacaoNFe = "Rejeitada";
			RegistraEvento(evento, null);
		}

		public void RegistraCancelamentoDeNFe(NotaFiscalDeSaidaDTO.EventoDTO evento)
		{
			SituacaoNFe = "Cancelada";
			// Only cancellation sets TipoDeEvento; authorisation and rejection events leave it
			// null.
			RegistraEvento(evento, TipoDeEventoNFeVO.Cancelamento.Codigo);
		}

		/// <summary>Queues the event (situation code and reason as its name) for the request's SubmitChanges.</summary>
		private void RegistraEvento(NotaFiscalDeSaidaDTO.EventoDTO evento, string tipoDeEvento) => RepositorioAtual.NotasFiscaisDeSaida.SalvaEvento(new Evento
		{
			IdNota = Id,
			ChaveDeAcesso = ChaveDeAcesso,
			TipoDeEvento = tipoDeEvento,
			NomeEvento = string.Join(" - ", new[] { evento.CodigoSituacao, evento.NomeEvento }.Where(t => !string.IsNullOrWhiteSpace(t))),
			NumeroProtocolo = evento.NumeroProtocolo,
			DataEHora = evento.DataEHora
		});

		public class IbsCbsDoItem : IbsCbsDTO
		{
			/// <summary>
			/// Every lookup here opens a new Repositorio on access; the regular ones are null when
			/// their id is absent.
			/// </summary>
			[JsonIgnore] public SituacaoTributariaBO SituacaoTributaria => new Repositorio().SituacoesTributarias.ConsultaSituacaoTributaria(IdSituacaoTributaria);
			[JsonIgnore] public ClasseTributariaBO ClasseTributaria => new Repositorio().ClassesTributarias.ConsultaClasseTributaria(IdClasseTributaria);
			[JsonIgnore] public SituacaoTributariaBO SituacaoTributariaRegular => IdSituacaoTributariaRegular.HasValue ? new Repositorio().SituacoesTributarias.ConsultaSituacaoTributaria(IdSituacaoTributariaRegular.Value) : null;
			[JsonIgnore] public ClasseTributariaBO ClasseTributariaRegular => IdClasseTributariaRegular.HasValue ? new Repositorio().ClassesTributarias.ConsultaClasseTributaria(IdClasseTributariaRegular.Value) : null;
		}

		/// <summary>The note's IBS/CBS totals (NFe group IBSCBSTot), summed from its items.</summary>
		public class TotalDeIbsCbs
		{
			public TotalDeIbsCbs(List<IbsCbsDoItem> itens)
			{
				// Missing values count as zero: 10, null and 5 sum to 15, and an empty list gives
				// zeros throughout.
				decimal Soma(Func<IbsCbsDoItem, decimal?> valor) => itens.Sum(i => valor(i) ?? decimal.Zero);
				VBCIBSCBS = Soma(i => i.ValorBcIbsCbs);
				GIBS = new TotalDeIbs
				{
					GIBSUF = new TotalDeIbsUf { VDif = Soma(i => i.ValorDiferimentoIbsUf), VDevTrib = Soma(i => i.ValorDevolucaoTributoIbsUf), VIBSUF = Soma(i => i.ValorIbsUf) },
					GIBSMun = new TotalDeIbsMunicipio { VDif = Soma(i => i.ValorDiferimentoIbsMunicipio), VDevTrib = Soma(i => i.ValorDevolucaoTributoIbsMunicipio), VIBSMun = Soma(i => i.ValorIbsMunicipio) },
					VIBS = Soma(i => i.ValorIbs),
					VCredPres = Soma(i => i.ValorCredPresIbs),
					VCredPresCondSus = Soma(i => i.ValorCredPresCondSusIbs)
				};
				// Unlike IBS, CBS is summed into a single group with no state or municipal part.
				GCBS = new TotalDeCbs { VDif = Soma(i => i.ValorDiferimentoCbs), VDevTrib = Soma(i => i.ValorDevolucaoTributoCbs), VCBS = Soma(i => i.ValorCbs), VCredPres = Soma(i => i.ValorCredPresCbs), VCredPresCondSus = Soma(i => i.ValorCredPresCondSusCbs) };
			}

			public decimal VBCIBSCBS { get; }
			public TotalDeIbs GIBS { get; }
			public TotalDeCbs GCBS { get; }
		}

		public class TotalDeIbs
		{
			public TotalDeIbsUf GIBSUF { get; set; }
			public TotalDeIbsMunicipio GIBSMun { get; set; }
			public decimal VIBS { get; set; }
			public decimal VCredPres { get; set; }
			public decimal VCredPresCondSus { get; set; }
		}

		public class TotalDeIbsUf
		{
			public decimal VDif { get; set; }
			public decimal VDevTrib { get; set; }
			public decimal VIBSUF { get; set; }
		}

		public class TotalDeIbsMunicipio
		{
			public decimal VDif { get; set; }
			public decimal VDevTrib { get; set; }
			public decimal VIBSMun { get; set; }
		}

		public class TotalDeCbs
		{
			public decimal VDif { get; set; }
			public decimal VDevTrib { get; set; }
			public decimal VCBS { get; set; }
			public decimal VCredPres { get; set; }
			public decimal VCredPresCondSus { get; set; }
		}
	}
}
