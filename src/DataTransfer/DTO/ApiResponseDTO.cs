/*
 * Envelope for API replies, with a success flag, a text or byte payload and a message, plus a
 * minimal user identity.
 */
namespace DataTransfer.DTO
{
	public class ApiResponseDTO
	{
		public bool IsSucesso { get; set; }

		public string Dados { get; set; }

		public byte[] DadosAsByteArray { get; set; }

		public string Mensagem { get; set; }
	}

	public class UsuarioDTO
	{
		public int Id { get; set; }

		public string Nome { get; set; }
	}
}
