/*
 * Carry packing-house data: houses and their embaladeiras, production per embaladeira with a
 * reconciled variant, a year and month tree of production orders, and the orders with their
 * raw-material inputs. They also cover technical sheets with packaging, pallets with their boxes,
 * shipments, delivery confirmations and discards. Pallets and boxes point to a production order
 * and an embaladeira by id, which links the records without nesting them. Apart from the derived
 * count of unconfirmed boxes, the types only hold values.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
	public class PackingHouseDTO
	{
		public int Id { get; set; }
		public string Nome { get; set; }
		public int IdEmpresa { get; set; }
		public int IdLocalDeArmazenagem { get; set; }
	}

	public class EmbaladeiraDTO
	{
		public int Id { get; set; }
		public string Descricao { get; set; }
		public int IdPackingHouse { get; set; }
	}

	public class FiltroDaProducaoPorEmbaladeiraDTO
	{
		public int IdPackingHouse { get; set; }
		public DateTime DataInicial { get; set; }
		public DateTime DataFinal { get; set; }
	}

	public class ProducaoPorEmbaladeiraDTO
	{
		public int IdEmbaladeira { get; set; }
		public string Descricao { get; set; }
		public int Caixas { get; set; }
		public decimal Peso { get; set; }
	}

	public class ProducaoConciliadaPorEmbaladeiraDTO : ProducaoPorEmbaladeiraDTO
	{
		public int CaixasConfirmadas { get; set; }
		public decimal PesoConfirmado { get; set; }
		/// <summary>
		/// Derived on each read from the inherited total: 120 boxes with 100 confirmed give 20. No
		/// matching figure is derived for weight.
		/// </summary>
		public int CaixasNaoConfirmadas => Caixas - CaixasConfirmadas;
	}

	/// <summary>
	/// Three levels: a packing house, its years, and for each year a list of month numbers.
	/// </summary>
	public class ArvoreDeOrdensDeProducaoPackingDTO
	{
		public int IdPackingHouse { get; set; }
		public string Nome { get; set; }
		public List<AnoDaArvoreDeOrdensDTO> Anos { get; set; }
	}

	public class AnoDaArvoreDeOrdensDTO
	{
		public int Ano { get; set; }
		public List<int> Meses { get; set; }
	}

	public class OrdemDeProducaoPackingDTO
	{
		public int Id { get; set; }
		public int IdPackingHouse { get; set; }
		public int Numero { get; set; }
		public DateTime Data { get; set; }
		public string Descricao { get; set; }
		public List<int> IdsDasFichasTecnicas { get; set; } = new List<int>();
		public List<int> IdsDasNotasFiscaisDeSaida { get; set; } = new List<int>();
		/// <summary>
		/// Unlike the id lists and PalletsConfirmados, which start empty, Entradas has no
		/// initializer and stays null until set.
		/// </summary>
		public List<EntradaDeMateriaPrimaPackingDTO> Entradas { get; set; }
		public List<PalletDaProducaoPackingDTO> PalletsConfirmados { get; set; } = new List<PalletDaProducaoPackingDTO>();
	}

	public class EntradaDeMateriaPrimaPackingDTO
	{
		public int Id { get; set; }
		public int IdOrdemDeProducao { get; set; }
		public DateTime Data { get; set; }
		public int IdMateriaPrima { get; set; }
		public decimal Quantidade { get; set; }
		public decimal Valor { get; set; }
	}

	public class FichaTecnicaPackingDTO
	{
		public int Id { get; set; }
		public string Descricao { get; set; }
		public int IdProduto { get; set; }
		public int IdMateriaPrima { get; set; }
		public decimal Peso { get; set; }
		public List<EmbalagemDaFichaTecnicaPackingDTO> Embalagens { get; set; } = new List<EmbalagemDaFichaTecnicaPackingDTO>();
	}

	public class EmbalagemDaFichaTecnicaPackingDTO
	{
		public int Id { get; set; }
		public int IdEmbalagem { get; set; }
		public decimal Quantidade { get; set; }
	}

	public class PalletDaProducaoPackingDTO
	{
		public int Id { get; set; }
		public int IdOrdemDeProducao { get; set; }
		public int Numero { get; set; }
		public DateTime Data { get; set; }
		public int IdFichaTecnica { get; set; }
		public decimal PesoDaFichaTecnica { get; set; }
		public int Caixas { get; set; }
		public decimal Volume { get; set; }
		/// <summary>
		/// Both are nullable, so a pallet can exist with no last event and no confirmation date.
		/// </summary>
		public int? IdUltimoEvento { get; set; }
		public DateTime? DataDaConfirmacao { get; set; }
		/// <summary>
		/// An IdentificadorDTO, which the business objects fill with an id and a descriptive text
		/// in Dados.
		/// </summary>
		public IdentificadorDTO NotaFiscalDeRemessa { get; set; }
		public List<CaixaDaProducaoPackingDTO> CaixasDetalhadas { get; set; } = new List<CaixaDaProducaoPackingDTO>();
	}

	public class CaixaDaProducaoPackingDTO
	{
		public int Id { get; set; }
		public int IdEmbaladeira { get; set; }
		/// <summary>
		/// Nullable, so a box can be recorded without a time.
		/// </summary>
		public DateTime? DataEHora { get; set; }
	}

	public class ExpedicaoPackingDTO
	{
		public int Id { get; set; }
		public DateTime Data { get; set; }
		public int IdCliente { get; set; }
		public string Placa { get; set; }
		/// <summary>
		/// Starts empty and holds pallet ids rather than nested pallet objects.
		/// </summary>
		public List<int> IdsDosPallets { get; set; } = new List<int>();
	}

	public class ConfirmacaoDeEntregaPackingDTO
	{
		public int Id { get; set; }
		public int IdPalletDaProducao { get; set; }
		public DateTime DataEHora { get; set; }
		public string Observacao { get; set; }
	}

	public class DescarteDeMateriaPrimaPackingDTO
	{
		public int Id { get; set; }
		public int IdOrdemDeProducao { get; set; }
		public DateTime Data { get; set; }
		public decimal Quantidade { get; set; }
		public string Motivo { get; set; }
	}
}
