/*
 * Turns a ParametrosParaEMail into one HTML message addressed to every listed recipient, takes the
 * sender from appSettings EmailRemetente, and hands the message to an SmtpClient. Client and
 * message are disposed when Send returns or throws.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Configuration;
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
				// Every address goes to To, so all recipients see one another; with an empty list,
				// SmtpClient.Send throws for lack of a recipient.
				foreach (string destinatario in parametros.Destinatarios) mensagem.To.Add(destinatario);
				mensagem.Subject = parametros.Assunto;
				mensagem.Body = parametros.Corpo;
				mensagem.IsBodyHtml = true;
				// Mono's SmtpClient does not read the delivery method and pickup folder of the settings.
				SmtpSection configuracao = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
				if (configuracao.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
				{
					cliente.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
					cliente.PickupDirectoryLocation = configuracao.SpecifiedPickupDirectory.PickupDirectoryLocation;
					// Ensures the pickup folder exists before sending; CreateDirectory does
					// nothing when the folder is already there.
					System.IO.Directory.CreateDirectory(cliente.PickupDirectoryLocation);
				}
				cliente.Send(mensagem);
			}
		}
	}
}
