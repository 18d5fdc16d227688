/*
 * Readers for MDFe and CTe documents. The lists filter by emission period and an optional state
 * registration and sort by emission date. The single lookups throw when the Id is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.Vendas;

namespace DataAccess.Reader
{
	public class MDFesReader
	{
		public MDFesDTO ListaMDFes(FiltroDeMDFesDTO filtro) => new MDFesDTO
		{
			MDFes = ConversaoDeRegistros.Registros<MDFeBO>().Where(m => m.DataDeEmissao.NoPeriodo(filtro.DataInicial, filtro.DataFinal) && (filtro.IdInscricaoEstadual == null || m.IdInscricaoEstadual == filtro.IdInscricaoEstadual))
				.OrderBy(m => m.DataDeEmissao).Select(m => m.ComoDTO<MDFesDTO.ItemDTO>()).ToList()
		};
	}

	public class MDFeReader
	{
		/// <summary>
		/// GetDb throws if no working unit is initialised; a missing MDFe raises its own error
		/// before conversion.
		/// </summary>
		public MDFeDTO ConsultaMDFe(int id) => (WorkingUnit.GetDb().Consulta<MDFeBO>(id) ?? throw new Exception("MDFe não encontrado!")).ComoDTO<MDFeDTO>();
	}

	public class CTesReader
	{
		/// <summary>
		/// Builds the list items field by field; when the sender or recipient is absent, its name
		/// stays null.
		/// </summary>
		private static CTesDTO Lista(FiltroDeCTesDTO filtro, Func<CTeBO, bool> condicao) => new CTesDTO
		{
			CTes = ConversaoDeRegistros.Registros<CTeBO>().Where(c => c.Identificacao.DataDeEmissao.NoPeriodo(filtro.DataInicial, filtro.DataFinal) && (filtro.IdInscricaoEstadual == null || c.IdInscricaoEstadual == filtro.IdInscricaoEstadual) && condicao(c))
				.OrderBy(c => c.Identificacao.DataDeEmissao)
				.Select(c => new CTesDTO.ItemDTO { Id = c.Id, IdInscricaoEstadual = c.IdInscricaoEstadual, IdMDFe = c.IdMDFe, NumeroDoCTe = c.Identificacao.NumeroDoCTe, DataDeEmissao = c.Identificacao.DataDeEmissao, NomeDoRemetente = c.Remetente?.Nome, NomeDoDestinatario = c.Destinatario?.Nome, ValorDaPrestacao = c.ValorDaPrestacao, Situacao = c.Situacao, ChaveDeAcesso = c.ChaveDeAcesso })
				.ToList()
		};

		public CTesDTO ListaCTes(FiltroDeCTesDTO filtro) => Lista(filtro, c => true);

		/// <summary>
		/// Candidates for a new MDFe: CTes not yet linked to one and not cancelled, within the same
		/// filter.
		/// </summary>
		public CTesDTO ListaCTesSemMDFe(FiltroDeCTesDTO filtro) => Lista(filtro, c => c.IdMDFe == null && !c.IsCancelado);
	}

	public class CTeReader
	{
		public CTeDTO ConsultaCTe(int id) => (WorkingUnit.GetDb().Consulta<CTeBO>(id) ?? throw new Exception("CTe não encontrado!")).ComoDTO<CTeDTO>();

		/// <summary>
		/// Results follow record order, not the order of ids, and a repeated id does not repeat a
		/// CTe.
		/// </summary>
		public List<CTeDTO> ListaCTes(IEnumerable<int> ids) => ConversaoDeRegistros.Registros<CTeBO>().Where(c => ids.Contains(c.Id)).Select(c => c.ComoDTO<CTeDTO>()).ToList();
	}
}
