using System;
using System.Collections.Generic;
using System.Linq;
using DataTransfer.DTO;
using Newtonsoft.Json;

namespace Domain.Packing
{
	public class PalletDaProducaoPackingBO : Registro
	{
		public int IdOrdemDeProducao { get; set; }
		public int Numero { get; set; }
		public DateTime Data { get; set; }
		public int IdFichaTecnica { get; set; }
		public int Caixas { get; set; }
		public decimal Volume { get; set; }
		public int? IdUltimoEvento { get; set; }
		public DateTime? DataDaConfirmacao { get; set; }
		public int? IdNotaFiscalDeRemessa { get; set; }

		[JsonIgnore]
		public List<CaixaDaProducaoPackingBO> CaixasDetalhadas { get; set; } = new List<CaixaDaProducaoPackingBO>();

		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Numero.ToString() };

		/// <summary>Header and boxes; Caixas and Volume come from the box list, events and invoice from their own operations.</summary>
		public void Atualiza(PalletDaProducaoPackingDTO dto)
		{
			IdOrdemDeProducao = dto.IdOrdemDeProducao;
			Numero = dto.Numero;
			Data = dto.Data;
			IdFichaTecnica = dto.IdFichaTecnica;
			CaixasDetalhadas = (dto.CaixasDetalhadas ?? new List<CaixaDaProducaoPackingDTO>()).Select(c => new CaixaDaProducaoPackingBO { Id = c.Id, IdEmbaladeira = c.IdEmbaladeira, DataEHora = c.DataEHora ?? Data }).ToList();
		}
	}

	public class CaixaDaProducaoPackingBO : Registro
	{
		public int IdPalletDaProducao { get; set; }
		public int IdEmbaladeira { get; set; }
		public DateTime DataEHora { get; set; }
	}

	/// <summary>The last box id handed out, so that ids are never given twice.</summary>
	public class SequenciaDeCaixasPackingBO : Registro
	{
		public int UltimoId { get; set; }
	}
}
