/*
 * Records a service order and turns its input withdrawals and returns into valued stock movements
 * and their accounting. Movements are valued at the location's average cost under the origin
 * OrigemDosMovimentos. Each movement is then accounted under the origin MovimentoDeEstoque and its
 * own Id, charged to the crop of the order's field when there is one. Time entries in
 * ApontamentoBO must point to an open order. An entry with fuel writes the fuel off the filling
 * location's stock at its end date and is accounted the same way.
 */
using System;
using System.Collections.Generic;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;
using Domain.Evento;
using Domain.PlanejamentoAgricola;
using Newtonsoft.Json;
using RemoteMobileDataTransfer.Events;

namespace Domain.ControleAgricola
{
	/// <summary>A service order: the inputs withdrawn for it and returned, its time entries (stored apart), its approvals and closing.</summary>
	public class OrdemDeServicoBO : Registro
	{
		public const string OrigemDosMovimentos = "Ordem de Serviço";

		public DateTime Data { get; set; }

		public string Descricao { get; set; }

		public int? IdLavoura { get; set; }

		public int? IdOrdemDeCompra { get; set; }

		public int NumeroDeAprovacoes { get; set; }

		public DateTime? DataDeEncerramento { get; set; }

		[JsonIgnore]
		public LavouraBO Lavoura => IdLavoura.HasValue ? RepositorioAtual.Lavouras.Consulta(IdLavoura.Value) : null;

		private void ValidaAberta()
		{
			// Any closing date, past or future, blocks changes.
			if (DataDeEncerramento.HasValue) throw new Exception("Ordem de serviço encerrada!");
		}

		public void Encerra(EncerramentoDeOrdemDeServicoDTO encerramento)
		{
			ValidaAberta();
			// The closing date is today's date, with no time.
			DataDeEncerramento = DateTime.Today;
		}

		public MovimentoDeEstoqueBO BaixaEstoque(RetiradaDeInsumoIncluida retirada) => Movimenta(retirada, false, "Retirada");

		public MovimentoDeEstoqueBO DevolveEstoque(DevolucaoDeInsumoIncluida devolucao) => Movimenta(devolucao, true, "Devolução");

		/// <summary>The movement at the location's average cost, as the stock's other movements are valued.</summary>
		private MovimentoDeEstoqueBO Movimenta(RetiradaDeInsumoIncluida dados, bool entrada, string operacao)
		{
			MovimentoDeEstoqueBO movimento = new MovimentoDeEstoqueBO { IdItemDeEstoque = dados.IdItemDeEstoque, IdLocalDeArmazenagem = dados.IdLocalDeArmazenagem, Data = dados.Data.Date, IsEntrada = entrada, Quantidade = dados.Quantidade, Origem = OrigemDosMovimentos, IdOrigem = Id, Repositorio = RepositorioAtual };
			// Rounded to cents with midpoints going to the even digit: 3 units at a cost of 10.125
			// give 30.375, stored as 30.38.
			movimento.Valor = Math.Round(dados.Quantidade * RepositorioAtual.SaldosDeEstoque.ConsultaCustoMedio(dados.IdItemDeEstoque, dados.IdLocalDeArmazenagem), 2);
			movimento.Historico = string.Format("{0} de {1} na OS {2}", operacao, movimento.ItemDeEstoque?.Nome, Id);
			return movimento;
		}

		public LancamentoContabilBO ContabilizaRetiradaDeEstoque(MovimentoDeEstoqueBO movimento) => Contabiliza(movimento, false);

		public LancamentoContabilBO ContabilizaDevolucaoDeEstoque(MovimentoDeEstoqueBO movimento) => Contabiliza(movimento, true);

		/// <summary>
		/// Returns swap debit and credit. The entry replaces any earlier one for the same movement
		/// Id, so the movement should already carry its Id.
		/// </summary>
		private LancamentoContabilBO Contabiliza(MovimentoDeEstoqueBO movimento, bool devolucao) => LancamentoContabilBO.Substitui(RepositorioAtual, "MovimentoDeEstoque", movimento.Id, movimento.IdLocalDeArmazenagem, movimento.Data, movimento.Historico).LancaConsumo(movimento.ItemDeEstoque, Lavoura, movimento.Valor, devolucao);

		/// <summary>A time entry of a service order (its own table); the fuel it took is written off the filling location's stock.</summary>
		public class ApontamentoBO : Registro
		{
			public const string Origem = "Apontamento de OS";

			public int IdOrdem { get; set; }

			public int? IdFuncionario { get; set; }

			public int? IdMaquina { get; set; }

			public DateTime DataEHoraInicio { get; set; }

			public DateTime? DataEHoraTermino { get; set; }

			public int? IdCombustivel { get; set; }

			public int? IdLocalDeAbastecimento { get; set; }

			public decimal QuantidadeDeCombustivel { get; set; }

			[JsonIgnore]
			public OrdemDeServicoBO Ordem => RepositorioAtual.OrdensDeServicos.ConsultaOrdem(IdOrdem);

			public void Atualiza(ApontamentoDeOrdemDeServicoAtualizado apontamento) => Copia(apontamento);

			public void Valida()
			{
				(Ordem ?? throw new Exception("Ordem de serviço não encontrada!")).ValidaAberta();
				// A missing end passes this check, because comparing with a null DateTime? gives
				// false.
				if (DataEHoraTermino < DataEHoraInicio) throw new Exception("O término do apontamento deve ser posterior ao início!");
				// Fuel needs all three values, because the write-off and the accounting below read
				// them with .Value.
				if (QuantidadeDeCombustivel > 0 && (IdCombustivel == null || IdLocalDeAbastecimento == null || DataEHoraTermino == null)) throw new Exception("Informe o combustível, o local de abastecimento e o término do apontamento!");
			}

			/// <summary>
			/// Call this only after Valida has accepted the fuel data; a null end would throw here.
			/// </summary>
			public List<EventoBO> BaixaEstoqueDeCombustivel(FichaDeEstoqueBO ficha) => ficha.Baixa(Origem, Id, DataEHoraTermino.Value.Date, QuantidadeDeCombustivel, "Consumo de combustível na OS " + IdOrdem);

			/// <summary>
			/// The entry date is passed with its time, but Substitui keeps only the date. When the
			/// order has no field, the fuel item's cost account is charged.
			/// </summary>
			public LancamentoContabilBO ContabilizaConsumoDeCombustivel(decimal valor) => LancamentoContabilBO.Substitui(RepositorioAtual, Origem, Id, IdLocalDeAbastecimento.Value, DataEHoraTermino.Value, "Consumo de combustível na OS " + IdOrdem).LancaConsumo(RepositorioAtual.ItensDeEstoque.Consulta(IdCombustivel.Value), Ordem.Lavoura, valor);
		}
	}
}
