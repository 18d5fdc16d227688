/*
 * Supplier-side purchase readers: fleet service orders, fleet purchases, incoming invoices,
 * purchase freights and supplier equivalences. Each list method loads the stored records, filters
 * them with its arguments, sorts them by date then Id and converts each one to a DTO. Partner
 * names come from one id-to-name dictionary that LeituraDeCompras builds per call. Date bounds
 * compare only the calendar day, so times are ignored and both ends are inclusive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataTransfer.DTO;
using Domain.Compras;
using Domain.ContabilidadeGerencial;
using Domain.Frotas;

namespace DataAccess.Reader
{
	internal static class LeituraDeCompras
	{
		/// <summary>
		/// Builds the partner id-to-name map once per list call, so each row resolves its names by
		/// lookup; ToDictionary throws if two partners share an Id.
		/// </summary>
		internal static Dictionary<int, string> NomesDosParceiros() => ConversaoDeRegistros.Registros<ClienteFornecedorBO>().ToDictionary(c => c.Id, c => c.Nome);

		/// <summary>
		/// An id missing from the map gives a null name instead of throwing.
		/// </summary>
		internal static string Nome(this Dictionary<int, string> nomes, int id) => nomes.TryGetValue(id, out string nome) ? nome : null;

		/// <summary>
		/// Case-insensitive ordinal substring test; a null text never matches, so empty optional
		/// fields of a note are skipped.
		/// </summary>
		internal static bool Contem(this string texto, string procurado) => texto != null && texto.IndexOf(procurado, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	public class OrdensDeServicosFrotasReader
	{
		public OrdensDeServicosFrotasDTO ListaOrdens(FiltroDeOrdensDeServicosFrotasDTO filtro)
		{
			Dictionary<int, string> nomes = LeituraDeCompras.NomesDosParceiros();
			// Each filter field is optional: a null date or a blank situation drops that
			// condition. An order stamped late on the final day still passes, since only its Date
			// part is compared.
			return new OrdensDeServicosFrotasDTO
			{
				Ordens = ConversaoDeRegistros.Registros<OrdemDeServicoFrotasBO>()
					.Where(o => (filtro.DataInicial == null || o.Data.Date >= filtro.DataInicial.Value.Date) && (filtro.DataFinal == null || o.Data.Date <= filtro.DataFinal.Value.Date) && (string.IsNullOrWhiteSpace(filtro.Situacao) || o.Situacao == filtro.Situacao))
					.OrderBy(o => o.Data).ThenBy(o => o.Id)
					.Select(o =>
					{
						OrdensDeServicosFrotasDTO.OrdemDTO dto = o.ComoDTO<OrdensDeServicosFrotasDTO.OrdemDTO>();
						// Client and supplier names both come from the same partner map.
						dto.Cliente = nomes.Nome(o.IdCliente);
						dto.Fornecedor = nomes.Nome(o.IdFornecedor);
						return dto;
					}).ToList()
			};
		}
	}

	public class ComprasFrotasReader
	{
		public List<CompraFrotasDTO> ListaCompras(DateTime dataInicial, DateTime dataFinal)
		{
			Dictionary<int, string> nomes = LeituraDeCompras.NomesDosParceiros();
			// Both dates are required and inclusive by day; a dataInicial after dataFinal yields
			// an empty list.
			return ConversaoDeRegistros.Registros<CompraFrotasBO>().Where(c => c.Data.Date >= dataInicial.Date && c.Data.Date <= dataFinal.Date).OrderBy(c => c.Data).ThenBy(c => c.Id)
				.Select(c =>
				{
					CompraFrotasDTO dto = c.ComoDTO<CompraFrotasDTO>();
					dto.Fornecedor = nomes.Nome(c.IdFornecedor);
					return dto;
				}).ToList();
		}
	}

	public class NotasFiscaisDeEntradaReader
	{
		/// <summary>
		/// Shared core of the note lists: the filter gets the note, its supplier name and whether
		/// it is launched, so each public overload only states its own condition.
		/// </summary>
		private static NotasFiscaisDeEntradaDTO Lista(Func<NotaFiscalDeFornecedorBO, string, bool, bool> filtro)
		{
			Dictionary<int, string> nomes = LeituraDeCompras.NomesDosParceiros();
			// A note counts as launched in accounts payable when any integration record points to
			// it; the set is read once rather than once per note.
			HashSet<int> lancadas = new HashSet<int>(ConversaoDeRegistros.Registros<IntegracaoDeNotaFiscalDeFornecedorBO>().Select(i => i.IdNotaFiscal));
			return new NotasFiscaisDeEntradaDTO
			{
				Notas = ConversaoDeRegistros.Registros<NotaFiscalDeFornecedorBO>()
					.Where(n => filtro(n, nomes.Nome(n.IdFornecedor), lancadas.Contains(n.Id)))
					.OrderBy(n => n.DataDeEntrada).ThenBy(n => n.Id)
					.Select(n =>
					{
						NotasFiscaisDeEntradaDTO.NotaFiscalDTO dto = n.ComoDTO<NotasFiscaisDeEntradaDTO.NotaFiscalDTO>();
						dto.Fornecedor = nomes.Nome(n.IdFornecedor);
						dto.IsLancadaEmContasAPagar = lancadas.Contains(n.Id);
						return dto;
					}).ToList()
			};
		}

		/// <summary>
		/// The two flags choose which launched state passes: both true keeps every note in the date
		/// range, both false returns nothing, and one true keeps only that group.
		/// </summary>
		public NotasFiscaisDeEntradaDTO ListaNotas(DateTime? dataDeEntradaInicial, DateTime? dataDeEntradaFinal, bool isLancadasEmContasAPagar, bool isNaoLancadasEmContasAPagar) => Lista((n, fornecedor, isLancada) =>
			(dataDeEntradaInicial == null || n.DataDeEntrada.Date >= dataDeEntradaInicial.Value.Date) && (dataDeEntradaFinal == null || n.DataDeEntrada.Date <= dataDeEntradaFinal.Value.Date) && (isLancada ? isLancadasEmContasAPagar : isNaoLancadasEmContasAPagar));

		/// <summary>
		/// Blank search text returns every note; otherwise the trimmed text is searched in the
		/// number, access key, remarks and supplier name, and a match in any one of them is enough.
		/// </summary>
		public NotasFiscaisDeEntradaDTO ListaNotas(ArgumentosParaBuscaDTO argumentos) => Lista((n, fornecedor, isLancada) =>
			string.IsNullOrWhiteSpace(argumentos.Texto) || new[] { n.NumeroNotaFiscal, n.ChaveDeAcesso, n.Observacoes, fornecedor }.Any(t => t.Contem(argumentos.Texto.Trim())));

		/// <summary>The company's coupons of the supplier issued up to the date and covered by no invoice (or by the invoice idNota, being edited).</summary>
		public NotasFiscaisDeEntradaDTO ListaCuponsFiscaisNaoAcobertados(int idEmpresa, int idFornecedor, DateTime dataLimite, int idNota) => Lista((n, fornecedor, isLancada) =>
			n.IsCupomFiscal && n.IdEmpresa == idEmpresa && n.IdFornecedor == idFornecedor && n.DataDeEmissao.Date <= dataLimite.Date && (n.IdNotaFiscalDeAcobertamento == null || n.IdNotaFiscalDeAcobertamento == idNota));
	}

	public class FretesDeComprasReader
	{
		private static FretesDeComprasDTO Lista(Func<FreteDeCompraBO, bool> filtro)
		{
			Dictionary<int, string> nomes = LeituraDeCompras.NomesDosParceiros();
			return new FretesDeComprasDTO
			{
				Fretes = ConversaoDeRegistros.Registros<FreteDeCompraBO>().Where(filtro).OrderBy(f => f.Data).ThenBy(f => f.Id).Select(f =>
				{
					FretesDeComprasDTO.FreteDTO dto = f.ComoDTO<FretesDeComprasDTO.FreteDTO>();
					dto.Transportadora = nomes.Nome(f.IdTransportadora);
					return dto;
				}).ToList()
			};
		}

		/// <summary>
		/// A freight with a liquidation date counts as settled; the two flags pick which of the
		/// settled and unsettled groups are listed.
		/// </summary>
		public FretesDeComprasDTO ListaFretes(bool incluirFretesALiquidar, bool incluirFretesLiquidados) => Lista(f => f.DataDeLiquidacao.HasValue ? incluirFretesLiquidados : incluirFretesALiquidar);

		/// <summary>
		/// Only freights whose Id is in ids, still in date order rather than in the order of ids.
		/// </summary>
		public FretesDeComprasDTO ListaFretes(List<int> ids) => Lista(f => ids.Contains(f.Id));
	}

	public class EquivalenciaFornecedorReader
	{
		/// <summary>
		/// Exact match on supplier, class and one of the given values, sorted by value.
		/// </summary>
		public List<EquivalenciaFornecedorDTO> ListaEquivalencias(int idFornecedor, string classe, List<string> valores) => ConversaoDeRegistros.Registros<EquivalenciaFornecedorBO>()
			.Where(e => e.IdFornecedor == idFornecedor && e.Classe == classe && valores.Contains(e.Valor)).OrderBy(e => e.Valor).Select(e => e.ComoDTO<EquivalenciaFornecedorDTO>()).ToList();
	}
}
