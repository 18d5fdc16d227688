using System;
using DataAccess.Context;
using Domain.Estoques;
using Domain.PlanejamentoAgricola;

namespace Domain.ContabilidadeGerencial
{
	public partial class LancamentoContabilBO
	{
		/// <summary>A new entry of the document, replacing the one its previous accounting left; the company is the storage location's.</summary>
		public static LancamentoContabilBO Substitui(Repositorio r, string origem, int idOrigem, int idLocalDeArmazenagem, DateTime data, string historico)
		{
			r.LancamentosContabeis.Exclui(origem, idOrigem);
			return new LancamentoContabilBO { IdEmpresa = r.LocaisDeArmazenagem.Consulta(idLocalDeArmazenagem)?.IdEmpresa ?? 0, DataReferencia = data.Date, Origem = origem, IdOrigem = idOrigem, Historico = historico };
		}

		/// <summary>Stock consumed, charged to the field's crop (or to the item's cost account when there is no field); a return is the reverse.</summary>
		public LancamentoContabilBO LancaConsumo(ItemDeEstoqueBO item, LavouraBO lavoura, decimal valor, bool devolucao = false)
		{
			int custo = lavoura?.IdContaDeCusto ?? item.IdContaDeCusto ?? 0, estoque = item.IdContaDeEstoque ?? 0;
			return devolucao ? Debita(estoque, valor).Credita(custo, valor) : Debita(custo, valor).Credita(estoque, valor);
		}
	}
}
