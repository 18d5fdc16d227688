/*
 * Turns fleet service orders into e-mail notifications to each order's supplier, then sends them
 * in a separate step. GeraNotificacoes loads the orders through the shared repository and builds
 * subject and HTML body. EnviaNotificacoes takes that list and sends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.Frotas;
using Infra.Email;

namespace BusinessObjects.service
{
	/// <summary>E-mails a fleet service order to its workshop (the supplier's e-mail).</summary>
	public class NotificacaoDeOrdemDeServicoFrotasService
	{
		private readonly Repositorio repositorio;

		public NotificacaoDeOrdemDeServicoFrotasService(Repositorio repositorio)
		{
			this.repositorio = repositorio;
		}

		/// <summary>
		/// A repeated id yields one notification. ToList builds the whole list first, so a missing
		/// order or a supplier without e-mail throws and nothing is returned.
		/// </summary>
		public List<NotificacaoDeOrdemDeServicoJMKDTO> GeraNotificacoes(List<int> ids) => ids.Distinct().Select(id =>
		{
			OrdemDeServicoFrotasBO ordem = repositorio.OrdensDeServicosFrotas.Consulta(id) ?? throw new Exception("Ordem de serviço não encontrada!");
			string email = ordem.Fornecedor?.EmailNFe;
			if (string.IsNullOrWhiteSpace(email)) throw new Exception($"Ordem de serviço {ordem.Numero}: oficina sem e-mail para notificação!");
			// The rebate line appears only when ValorDoRebate is above zero. Amounts use the
			// current culture, e.g. 1234.5 shows as 1.234,50 under pt-BR.
			return new NotificacaoDeOrdemDeServicoJMKDTO
			{
				Email = email,
				Assunto = $"Ordem de serviço {ordem.Numero} - {ordem.Placa}",
				Corpo = $"<p>Ordem de serviço: {ordem.Numero}<br/>Data: {ordem.Data:dd/MM/yyyy}<br/>Cliente: {ordem.Cliente?.Nome}<br/>Veículo: {ordem.Placa}<br/>Serviço: {ordem.Descricao}<br/>Valor: {ordem.Valor:#,##0.00}"
					+ (ordem.ValorDoRebate > 0 ? $"<br/>Rebate: {ordem.ValorDoRebate:#,##0.00}" : "") + $"<br/>Situação: {ordem.Situacao}</p>"
			};
		}).ToList();

		public void EnviaNotificacoes(List<NotificacaoDeOrdemDeServicoJMKDTO> notificacoes)
		{
			// One new sender per e-mail; if a send throws, the loop stops and the earlier e-mails
			// stay sent.
			foreach (NotificacaoDeOrdemDeServicoJMKDTO notificacao in notificacoes) new EmailSender().Send(new ParametrosParaEMail { Destinatarios = { notificacao.Email }, Assunto = notificacao.Assunto, Corpo = notificacao.Corpo });
		}
	}
}
