/*
 * Envelope for mobile API answers, with a success flag, a message and the payload as a string,
 * plus the login request and its reply.
 */
using System.Collections.Generic;

namespace RemoteMobileDataTransfer.DTO
{
	public class ApiResponseMDTO
	{
		public bool IsSucesso { get; set; }

		public string Dados { get; set; }

		public string Mensagem { get; set; }
	}

	public class LoginRequestMDTO
	{
		public string DatabaseName { get; set; }

		public string DeviceName { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }
	}

	public class LoginResponseMDTO
	{
		public string SessionId { get; set; }

		public List<int> IdsFuncionalidadesPermitidas { get; set; }

		public int NumeroDeAprovacoesDaOS { get; set; }
	}
}
