using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Mail;

namespace Infra.Email
{
	public class ParametrosParaEMail
	{
		public List<string> Destinatarios { get; set; } = new List<string>();

		public string Assunto { get; set; }

		public string Corpo { get; set; }
	}

	/// <summary>Sends through System.Net.Mail with the SMTP settings of App.config (system.net/mailSettings).</summary>
	public class EmailSender
	{
		public void Send(ParametrosParaEMail parametros)
		{
			using (SmtpClient cliente = new SmtpClient())
			using (MailMessage mensagem = new MailMessage())
			{
				mensagem.From = new MailAddress(ConfigurationManager.AppSettings["EmailRemetente"]);
				foreach (string destinatario in parametros.Destinatarios) mensagem.To.Add(destinatario);
				mensagem.Subject = parametros.Assunto;
				mensagem.Body = parametros.Corpo;
				mensagem.IsBodyHtml = true;
				if (cliente.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory) System.IO.Directory.CreateDirectory(cliente.PickupDirectoryLocation);
				cliente.Send(mensagem);
			}
		}
	}
}
