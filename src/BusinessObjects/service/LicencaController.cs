using System;

namespace BusinessObjects.service
{
	public class LicencaController
	{
		/// <summary>Asks the licence server; a refusal stops the operation.</summary>
		public void Valida()
		{
			if (!new ServidorDeLicencas().Autoriza(Environment.MachineName)) throw new Exception("Licença de uso não autorizada pelo servidor de licenças!");
		}
	}
}
