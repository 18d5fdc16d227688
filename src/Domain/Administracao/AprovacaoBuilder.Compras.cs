/*
 * Adds the approval request for a service measurement above the contracted quantity, with a
 * description naming the measurement id.
 */
using Constants.VO;
using DataTransfer.DTO;

namespace Domain.Administracao
{
	public partial class AprovacaoBuilder
	{
		public AprovacaoBO GeraMedicaoAcimaDaContratada(int idEmpresa, int idUsuario, int idMedicao, MedicaoDeServicoDTO dto) => Gera(OperacaoAAprovarVO.MedicaoAcimaDaContratada, idEmpresa, idUsuario, idMedicao, dto, $"Medição {idMedicao} acima da quantidade contratada na ordem de compra");
	}
}
