/*
 * Models a raw material intake of a packing production order and produces the stock entry at the
 * order's packing house location plus the matching accounting entry. Both reuse the id of the
 * movement or entry already stored under the same origin and intake id, so generating them again
 * after an edit targets the existing record instead of a new one. The order and its packing house
 * must exist, or an exception is thrown.
 */
using System;
using System.Linq;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;

namespace Domain.Packing
{
	public class EntradaDeMateriaPrimaPackingBO : Registro
	{
		public const string OrigemDoMovimento = "Matéria prima packing";
		public const string OrigemDoLancamento = "Entrada de matéria prima packing";

		public int IdOrdemDeProducao { get; set; }
		public DateTime Data { get; set; }
		public int IdMateriaPrima { get; set; }
		public decimal Quantidade { get; set; }
		public decimal Valor { get; set; }

		public void Atualiza(EntradaDeMateriaPrimaPackingDTO dto) => Copia(dto);

		/// <summary>
		/// Looked up on every access; a missing order throws instead of returning null.
		/// </summary>
		private OrdemDeProducaoPackingBO Ordem => RepositorioAtual.OrdemDeProducaoPacking.ConsultaOrdem(IdOrdemDeProducao) ?? throw new Exception("Ordem de produção não encontrada!");

		/// <summary>The intake in the packing house's stock; saved again, it replaces the movement it made before.</summary>
		public MovimentoDeEstoqueBO GeraMovimentoDeEstoque()
		{
			OrdemDeProducaoPackingBO ordem = Ordem;
			// Id is that of the first stored movement with this origin and intake id, or 0 when
			// none is stored.
			return new MovimentoDeEstoqueBO
			{
				Id = RepositorioAtual.MovimentosDeEstoque.ListaMovimentos(OrigemDoMovimento, Id).Select(m => m.Id).FirstOrDefault(),
				IdItemDeEstoque = IdMateriaPrima,
				IdLocalDeArmazenagem = ordem.PackingHouse.IdLocalDeArmazenagem,
				Data = Data,
				IsEntrada = true,
				Quantidade = Quantidade,
				Valor = Valor,
				Origem = OrigemDoMovimento,
				IdOrigem = Id,
				Historico = string.Format("Entrada de matéria prima da OP {0}", ordem.Numero)
			};
		}

		/// <summary>The stock of the raw material debited against its cost (the production it comes from).</summary>
		public LancamentoContabilBO ContabilizaEntradaEmEstoque(MovimentoDeEstoqueBO movimento)
		{
			// Debits the item's stock account and credits its cost account, both with the
			// movement's value. Both accounts come from the stock item, and a missing one throws.
			// The id comes from the entry already stored under this origin and intake id, or is 0
			// when there is none.
			return new LancamentoContabilBO
			{
				Id = RepositorioAtual.LancamentosContabeis.Consulta(OrigemDoLancamento, Id)?.Id ?? 0,
				IdEmpresa = Ordem.PackingHouse.IdEmpresa,
				DataReferencia = Data,
				Origem = OrigemDoLancamento,
				IdOrigem = Id,
				Historico = movimento.Historico
			}.Debita(OrdemDeProducaoPackingBO.ContaDeEstoque(movimento), movimento.Valor).Credita(OrdemDeProducaoPackingBO.ContaDeCusto(movimento), movimento.Valor);
		}
	}
}
