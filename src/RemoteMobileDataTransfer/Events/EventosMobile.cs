/*
 * Event payloads for input applications, input withdrawals and returns, work entries, and service
 * order closing and approval. Variants that add no fields derive from a base type, so an altered
 * application carries the same data as an included one, and a return the same data as a
 * withdrawal. Deletions carry only the ids needed to find the record.
 */
using System;

namespace RemoteMobileDataTransfer.Events
{
	public class AplicacaoDeInsumoIncluida
	{
		/// <summary>
		/// A string key, unlike the int ids of the other events; AplicacaoDeInsumoExcluida carries
		/// only this key.
		/// </summary>
		public string UidAplicacao { get; set; }

		public DateTime Data { get; set; }

		public int IdLavoura { get; set; }

		public int IdLocalDeArmazenagem { get; set; }

		public int IdItemDeEstoque { get; set; }

		public decimal Area { get; set; }

		public decimal Dose { get; set; }

		public decimal QuantidadeTotal { get; set; }
	}

	public class AplicacaoDeInsumoAlterada : AplicacaoDeInsumoIncluida
	{
	}

	public class AplicacaoDeInsumoExcluida
	{
		public string UidAplicacao { get; set; }
	}

	public class RetiradaDeInsumoIncluida
	{
		public int IdOrdem { get; set; }

		public DateTime Data { get; set; }

		public int IdLocalDeArmazenagem { get; set; }

		public int IdItemDeEstoque { get; set; }

		public decimal Quantidade { get; set; }
	}

	public class DevolucaoDeInsumoIncluida : RetiradaDeInsumoIncluida
	{
	}

	public class RetiradaDeInsumoExcluida
	{
		public int IdOrdem { get; set; }

		public int IdMovimento { get; set; }
	}

	public class DevolucaoDeInsumoExcluida : RetiradaDeInsumoExcluida
	{
	}

	public class ApontamentoDeOrdemDeServicoAtualizado
	{
		public int IdApontamento { get; set; }

		public int IdOrdem { get; set; }

		public int? IdFuncionario { get; set; }

		public int? IdMaquina { get; set; }

		public DateTime DataEHoraInicio { get; set; }

		/// <summary>
		/// Nullable, so an entry can be sent with only its start time.
		/// </summary>
		public DateTime? DataEHoraTermino { get; set; }

		public int? IdCombustivel { get; set; }

		public int? IdLocalDeAbastecimento { get; set; }

		public decimal QuantidadeDeCombustivel { get; set; }
	}

	public class ApontamentoDeOrdemDeServicoExcluido
	{
		public int IdOrdem { get; set; }

		public int IdApontamento { get; set; }
	}

	public class OrdemDeServicoEncerrada
	{
		public int IdOrdem { get; set; }
	}

	public class OrdemDeServicoAprovada
	{
		public int IdOrdem { get; set; }
	}
}
