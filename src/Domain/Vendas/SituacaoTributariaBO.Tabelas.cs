/*
 * Adds a text description to the tax situation and tax class.
 */
namespace Domain.Vendas
{
	public partial class SituacaoTributariaBO
	{
		public string Descricao { get; set; }
	}

	public partial class ClasseTributariaBO
	{
		public string Descricao { get; set; }
	}
}
