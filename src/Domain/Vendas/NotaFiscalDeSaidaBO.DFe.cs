using System;
using DataTransfer.DTO;

namespace Domain.Vendas
{
	public partial class NotaFiscalDeSaidaBO
	{
		/// <summary>An event of the note's NFe, stored on its own (table Evento) with the note's id.</summary>
		public class Evento : Registro
		{
			public int IdNota { get; set; }
			public string ChaveDeAcesso { get; set; }
			public string TipoDeEvento { get; set; }
			public string NomeEvento { get; set; }
			public string NumeroProtocolo { get; set; }
			public string Nsu { get; set; }
			public DateTime DataEHora { get; set; }
		}

		/// <summary>The export registration (averbação) the DF-e distribution brought for this note.</summary>
		public Evento RegistraAverbacaoDeExportacao(ResumoNFeDTO resumo) => new Evento
		{
			IdNota = Id,
			ChaveDeAcesso = ChaveDeAcesso,
			TipoDeEvento = resumo.TipoDeEvento,
			NomeEvento = resumo.DescricaoDoEvento ?? "Averbação para exportação",
			NumeroProtocolo = resumo.NumeroProtocolo,
			Nsu = resumo.Nsu,
			DataEHora = resumo.DataDoRecebimento ?? DateTime.Now
		};
	}
}

namespace DataAccess.Context
{
	using Domain.Vendas;

	public partial class NotasFiscaisDeSaidaRepositorio
	{
		public void SalvaEvento(NotaFiscalDeSaidaBO.Evento evento) => Db.Salva(evento);
	}
}
