/*
 * Request holding only the id of the service order to close.
 */
namespace DataTransfer.DTO
{
	public class EncerramentoDeOrdemDeServicoDTO
	{
		public int IdOrdemDeServico { get; set; }
	}
}
