using DataTransfer.DTO;

namespace Domain.ContabilidadeGerencial
{
	public partial class InscricaoEstadualBO
	{
		public string AmbienteMDFe { get; set; }
		public string AmbienteCTe { get; set; }
	}

	public partial class ClienteFornecedorBO
	{
		/// <summary>Takes the party's data from a CTe; the Id and an account not sent are kept.</summary>
		public void Atualiza(CTeDTO.ParticipanteDTO dto)
		{
			int id = Id;
			int? idContaContabil = IdContaContabil;
			Copia(dto);
			Id = id;
			IdContaContabil = dto.IdContaContabil ?? idContaContabil;
			Juridica = !string.IsNullOrWhiteSpace(Cnpj);
		}
	}
}
