/*
 * Adds a company flag for controlling purchases by commitment.
 */
namespace Domain.ContabilidadeGerencial
{
	public partial class EmpresaBO
	{
		public bool ControlarComprasPorEmpenho { get; set; }
	}
}
