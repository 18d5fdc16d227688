using Constants.VO;
using DataTransfer.DTO;

namespace Domain.Administracao
{
	public partial class AprovacaoBuilder
	{
		public AprovacaoBO GeraMedicaoAcimaDaContratada(int idEmpresa, int idUsuario, int idMedicao, MedicaoDeServicoDTO dto) => Gera(OperacaoAAprovarVO.MedicaoAcimaDaContratada, idEmpresa, idUsuario, idMedicao, dto, $"Medição {idMedicao} acima da quantidade contratada na ordem de compra");
	}
}

namespace Constants.VO
{
	public partial class OperacaoAAprovarVO
	{
		public static readonly OperacaoAAprovarVO MedicaoAcimaDaContratada = new OperacaoAAprovarVO("MEDICAO_ACIMA_DA_CONTRATADA", "Medição de serviço acima da quantidade contratada");
	}
}
