/*
 * Lists exchanged with the mobile app: input applications that reuse the AplicacaoDeInsumoIncluida
 * event shape, and service orders with their input movements and work entries.
 */
using System;
using System.Collections.Generic;
using RemoteMobileDataTransfer.Events;

namespace RemoteMobileDataTransfer.DTO
{
	public class AplicacoesDeInsumosMDTO
	{
		public List<AplicacaoDeInsumoIncluida> Aplicacoes { get; set; }
	}

	public class OrdensDeServicosMDTO
	{
		public List<OrdemDeServicoMDTO> Ordens { get; set; }
	}

	public class OrdemDeServicoMDTO
	{
		public int Id { get; set; }

		public DateTime Data { get; set; }

		public string Descricao { get; set; }

		public int? IdLavoura { get; set; }

		public int NumeroDeAprovacoes { get; set; }

		public DateTime? DataDeEncerramento { get; set; }

		/// <summary>
		/// These lists have no initializer, so they are null until set or deserialized.
		/// </summary>
		public List<MovimentoDeInsumoMDTO> Movimentos { get; set; }

		/// <summary>
		/// Work entries reuse the ApontamentoDeOrdemDeServicoAtualizado event type instead of a
		/// dedicated DTO.
		/// </summary>
		public List<ApontamentoDeOrdemDeServicoAtualizado> Apontamentos { get; set; }
	}

	/// <summary>A withdrawal (IsDevolucao false) or a return of an input for a service order.</summary>
	public class MovimentoDeInsumoMDTO
	{
		public int IdMovimento { get; set; }

		public DateTime Data { get; set; }

		public int IdLocalDeArmazenagem { get; set; }

		public int IdItemDeEstoque { get; set; }

		public decimal Quantidade { get; set; }

		public bool IsDevolucao { get; set; }
	}
}
