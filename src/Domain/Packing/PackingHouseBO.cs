/*
 * Declares the packing registry records: the packing house with its company and storage location,
 * its packing machines, technical sheets with their packaging per box, shipments of pallets,
 * delivery confirmations and raw material discards. Most of them take their fields from a DTO
 * through Copia. Some expose an identifier that pairs the id with a display text.
 */
using System;
using System.Collections.Generic;
using DataTransfer.DTO;

namespace Domain.Packing
{
	public class PackingHouseBO : Registro
	{
		public string Nome { get; set; }
		public int IdEmpresa { get; set; }
		/// <summary>
		/// Every stock movement of this house's production orders uses this location.
		/// </summary>
		public int IdLocalDeArmazenagem { get; set; }
	}

	public class EmbaladeiraBO : Registro
	{
		public string Descricao { get; set; }
		public int IdPackingHouse { get; set; }

		public void Atualiza(EmbaladeiraDTO dto) => Copia(dto);
	}

	public class FichaTecnicaPackingBO : Registro
	{
		public string Descricao { get; set; }
		public int IdProduto { get; set; }
		public int IdMateriaPrima { get; set; }
		public decimal Peso { get; set; }
		/// <summary>
		/// Each quantity is per box; the production order multiplies it by the pallet's boxes.
		/// </summary>
		public List<EmbalagemDaFichaTecnicaPackingBO> Embalagens { get; set; } = new List<EmbalagemDaFichaTecnicaPackingBO>();

		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Descricao };

		public void Atualiza(FichaTecnicaPackingDTO dto) => Copia(dto);
	}

	/// <summary>
	/// Not a Registro: it lives in its sheet's list and carries its own Id.
	/// </summary>
	public class EmbalagemDaFichaTecnicaPackingBO
	{
		public int Id { get; set; }
		public int IdEmbalagem { get; set; }
		public decimal Quantidade { get; set; }
	}

	public class ExpedicaoPackingBO : Registro
	{
		public DateTime Data { get; set; }
		public int IdCliente { get; set; }
		public string Placa { get; set; }
		public List<int> IdsDosPallets { get; set; } = new List<int>();

		/// <summary>
		/// The display text combines the id with the date formatted as day/month/year.
		/// </summary>
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = $"Expedição {Id} de {Data:dd/MM/yyyy}" };

		public void Atualiza(ExpedicaoPackingDTO dto) => Copia(dto);
	}

	public class ConfirmacaoDeEntregaPackingBO : Registro
	{
		public int IdPalletDaProducao { get; set; }
		public DateTime DataEHora { get; set; }
		public string Observacao { get; set; }

		public void Atualiza(ConfirmacaoDeEntregaPackingDTO dto) => Copia(dto);
	}

	public class DescarteDeMateriaPrimaPackingBO : Registro
	{
		public int IdOrdemDeProducao { get; set; }
		public DateTime Data { get; set; }
		public decimal Quantidade { get; set; }
		public string Motivo { get; set; }

		/// <summary>
		/// The display text of a discard is its reason.
		/// </summary>
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Motivo };

		public void Atualiza(DescarteDeMateriaPrimaPackingDTO dto) => Copia(dto);
	}
}
