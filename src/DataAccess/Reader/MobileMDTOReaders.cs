/*
 * Builds the payloads for the mobile side: input applications flattened out of their application
 * sheets, and service orders with their stock movements and time entries attached.
 */
using System.Linq;
using DataAccess.Context;
using Domain.ControleAgricola;
using Domain.Estoques;
using RemoteMobileDataTransfer.DTO;
using RemoteMobileDataTransfer.Events;

namespace DataAccess.Reader
{
	public class AplicacoesDeInsumosMDTOReader
	{
		/// <summary>
		/// Each application of a sheet becomes one event that takes the sheet's date and storage
		/// location, so a sheet with four applications yields four events, all sorted by date.
		/// </summary>
		public AplicacoesDeInsumosMDTO ListaAplicacoes() => new AplicacoesDeInsumosMDTO
		{
			Aplicacoes = WorkingUnit.GetDb().Tabela<FichaDeAplicacaoDeInsumosBO>().SelectMany(f => f.Aplicacoes.Select(a => new AplicacaoDeInsumoIncluida { UidAplicacao = a.Uid, Data = f.DataDaAplicacao, IdLavoura = a.IdLavoura, IdLocalDeArmazenagem = f.IdLocalDeArmazenagem, IdItemDeEstoque = a.IdItemDeEstoque, Area = a.Area, Dose = a.Dose, QuantidadeTotal = a.QuantidadeTotal })).OrderBy(a => a.Data).ToList()
		};
	}

	public class OrdensDeServicosMDTOReader
	{
		public OrdensDeServicosMDTO ListaOrdens()
		{
			DataContext db = WorkingUnit.GetDb();
			// Keeps only movements whose origin is a service order and groups them by order id; an
			// order with no movements gets an empty list from the lookup.
			var movimentos = db.Tabela<MovimentoDeEstoqueBO>().Where(m => m.Origem == OrdemDeServicoBO.OrigemDosMovimentos).ToLookup(m => m.IdOrigem);
			// Time entries are grouped by order the same way, so an order without entries gets an
			// empty list.
			var apontamentos = db.Tabela<OrdemDeServicoBO.ApontamentoBO>().ToLookup(a => a.IdOrdem);
			// An entry movement (IsEntrada) is sent as IsDevolucao in the mobile payload.
			return new OrdensDeServicosMDTO
			{
				Ordens = db.Tabela<OrdemDeServicoBO>().Select(o => new OrdemDeServicoMDTO
				{
					Id = o.Id,
					Data = o.Data,
					Descricao = o.Descricao,
					IdLavoura = o.IdLavoura,
					NumeroDeAprovacoes = o.NumeroDeAprovacoes,
					DataDeEncerramento = o.DataDeEncerramento,
					Movimentos = movimentos[o.Id].Select(m => new MovimentoDeInsumoMDTO { IdMovimento = m.Id, Data = m.Data, IdLocalDeArmazenagem = m.IdLocalDeArmazenagem, IdItemDeEstoque = m.IdItemDeEstoque, Quantidade = m.Quantidade, IsDevolucao = m.IsEntrada }).ToList(),
					Apontamentos = apontamentos[o.Id].Select(a => new ApontamentoDeOrdemDeServicoAtualizado { IdApontamento = a.Id, IdOrdem = a.IdOrdem, IdFuncionario = a.IdFuncionario, IdMaquina = a.IdMaquina, DataEHoraInicio = a.DataEHoraInicio, DataEHoraTermino = a.DataEHoraTermino, IdCombustivel = a.IdCombustivel, IdLocalDeAbastecimento = a.IdLocalDeAbastecimento, QuantidadeDeCombustivel = a.QuantidadeDeCombustivel }).ToList(),
				}).ToList()
			};
		}
	}
}
