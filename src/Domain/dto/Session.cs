/*
 * Carries a logged-in session's id, database, client machine and user, plus the credentials a
 * client sends to open a session.
 */
using DataTransfer.DTO;

namespace Domain.dto
{
	public class Session
	{
		public string SessionId { get; set; }

		public string NomeDoBancoDeDados { get; set; }

		public string NomeDoComputadorCliente { get; set; }

		public UsuarioDTO Usuario { get; set; }
	}

	public class CredenciaisDeUsuario
	{
		public string EnderecoIpDoComputadorCliente { get; set; }

		public string NomeDoBancoDeDados { get; set; }

		public string NomeDoComputadorCliente { get; set; }

		public string NomeDoUsuario { get; set; }

		public string SenhaDoUsuario { get; set; }
	}
}
