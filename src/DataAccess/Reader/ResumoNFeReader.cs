/*
 * Reads received NFe summaries and DFe events through the ConversaoDeRegistros helpers, converting
 * each record to its DTO. For a company, it also finds the gaps in the sequence of NSUs received
 * so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.Compras;
using Domain.ContabilidadeGerencial;
using Infra.TypeExtension;

namespace DataAccess.Reader
{
	public class ResumoNFeReader
	{
		/// <summary>
		/// Any filter left empty or null is skipped. CNPJ/CPF are compared on digits only, so
		/// "12.345/0001-00" matches "12345000100". The end date is widened to the next midnight, so
		/// with DataFinal 10/03 15:00 a note issued on 10/03 at 23:59 is still kept.
		/// </summary>
		public List<ResumoNFeDTO> ListaResumos(FiltroResumosNFesDTO filtro) => ConversaoDeRegistros.Registros<ResumoNFeBO>()
			.Where(r => (string.IsNullOrWhiteSpace(filtro.CnpjCpfDestinatario) || r.CnpjCpfDestinatario.RemoveNonNumericChars() == filtro.CnpjCpfDestinatario.RemoveNonNumericChars())
				&& (filtro.DataInicial == null || r.DataDeEmissao >= filtro.DataInicial.Value.Date)
				&& (filtro.DataFinal == null || r.DataDeEmissao < filtro.DataFinal.Value.Date.AddDays(1)))
			.OrderBy(r => r.DataDeEmissao).ThenBy(r => r.Nsu).Select(r => r.ComoDTO<ResumoNFeDTO>()).ToList();

		public ResumoNFeDTO ConsultaResumo(int id)
		{
			ResumoNFeBO resumo = WorkingUnit.GetDb().Consulta<ResumoNFeBO>(id);
			// An id that is not found throws instead of returning null, unlike
			// PedidoDeVendaReader.ConsultaPedido.
			return resumo == null ? throw new Exception("Resumo da NFe não encontrado!") : resumo.ComoDTO<ResumoNFeDTO>();
		}
	}

	public class EventoDFeReader
	{
		/// <summary>The NSUs (15 digits) missing between the lowest and the highest received for the company's CNPJ/CPF.</summary>
		public List<string> ListaNsusAusentes(int idEmpresa)
		{
			string cnpjCpf = (WorkingUnit.GetDb().Consulta<EmpresaBO>(idEmpresa) ?? throw new Exception("Empresa não encontrada!")).CnpjCpf.RemoveNonNumericChars();
			// NSUs are converted to long, then deduplicated and sorted, so the first and last
			// entries are the lowest and highest received.
			List<long> nsus = ConversaoDeRegistros.Registros<EventoDFeBO>().Where(e => e.CnpjCpfDestinatario.RemoveNonNumericChars() == cnpjCpf).Select(e => e.Nsu.ToLong()).Distinct().OrderBy(n => n).ToList();
			HashSet<long> recebidos = new HashSet<long>(nsus);
			List<string> ausentes = new List<string>();
			// Scans only the numbers strictly between the lowest and highest. Received 5, 6 and 9
			// yield 000000000000007 and 000000000000008. With no events the bounds are 1 and 0,
			// and with a single event they cross, so the result is empty in both cases.
			for (long nsu = nsus.FirstOrDefault() + 1; nsu < nsus.LastOrDefault(); nsu++) if (!recebidos.Contains(nsu)) ausentes.Add(nsu.ToString("000000000000000"));
			return ausentes;
		}
	}
}
