/*
 * Exposes the movement's total value under a second name.
 */
namespace Domain.Estoques
{
	public partial class MovimentoDeEstoqueBO
	{
		public decimal ValorMovimento => Valor;
	}
}
