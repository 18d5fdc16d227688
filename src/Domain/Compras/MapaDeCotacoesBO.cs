/*
 * Handle quote maps and service measurements. A map turns one supplier's chosen quotes into an
 * unsaved purchase order by joining them to the map items on the requisition item. A measurement
 * compares the total measured for an order item with the quantity ordered, and it is pending when
 * that total goes over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataTransfer.DTO;

namespace Domain.Compras
{
	public class MapaDeCotacoesBO : Registro
	{
		public int IdEmpresa { get; set; }
		public DateTime Data { get; set; }
		public string Descricao { get; set; }
		public List<MapaDeCotacoesDTO.ItemDTO> Itens { get; set; } = new List<MapaDeCotacoesDTO.ItemDTO>();
		public List<Fornecedor> Fornecedores { get; set; } = new List<Fornecedor>();

		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = $"Mapa de cotações {Id} de {Data:dd/MM/yyyy}" };

		public void Atualiza(MapaDeCotacoesDTO dto) => Copia(dto);

		/// <summary>The order (not saved) of the quotes chosen from the supplier.</summary>
		public OrdemDeCompraDTO GeraOrdemDeCompra(int idFornecedor)
		{
			// Throws when the supplier is not in this map.
			Fornecedor fornecedor = Fornecedores.FirstOrDefault(f => f.IdFornecedor == idFornecedor) ?? throw new Exception("Fornecedor não encontrado no mapa!");
			// Only chosen quotes count, and each is paired with every map item of the same
			// requisition item. A chosen quote with no matching item is dropped, and each pair
			// gives one order item with a single origin.
			List<OrdemDeCompraDTO.Item> itens = fornecedor.Cotacoes.Where(c => c.IsEscolhida).Join(Itens, c => c.IdItemDeRequisicao, i => i.IdItemDeRequisicao, (c, i) => new OrdemDeCompraDTO.Item
			{
				IdItemDeEstoque = i.IdItemDeEstoque,
				Descricao = i.Descricao,
				Quantidade = i.Quantidade,
				ValorUnitario = c.ValorUnitario,
				Origens = new List<OrdemDeCompraDTO.OrigemDeItem> { new OrdemDeCompraDTO.OrigemDeItem { IdRequisicao = i.IdRequisicao, IdItemDeRequisicao = i.IdItemDeRequisicao, QuantidadeRequisitada = i.Quantidade } }
			}).ToList();
			// The order is dated today. ValorLiquido sums quantity times unit value: 10 × 2.50
			// plus 4 × 5.00 gives 45.00.
			return new OrdemDeCompraDTO { IdEmpresa = IdEmpresa, Data = DateTime.Today, IdFornecedor = idFornecedor, NomeDoFornecedor = fornecedor.NomeDoFornecedor, Observacoes = Identificador.Dados, Itens = itens, ValorLiquido = itens.Sum(i => i.Quantidade * i.ValorUnitario) };
		}

		public class Fornecedor
		{
			public int IdFornecedor { get; set; }
			/// <summary>
			/// Looked up through a new Repositorio on each read; null when the supplier is not
			/// found.
			/// </summary>
			public string NomeDoFornecedor => new DataAccess.Context.Repositorio().ClientesFornecedores.Consulta(IdFornecedor)?.Nome;
			public List<MapaDeCotacoesDTO.CotacaoDTO> Cotacoes { get; set; } = new List<MapaDeCotacoesDTO.CotacaoDTO>();
		}
	}

	public class MedicaoDeServicoBO : Registro
	{
		public int IdOrdemDeCompra { get; set; }
		public int IdItemDeOrdemDeCompra { get; set; }
		public DateTime Data { get; set; }
		public decimal Quantidade { get; set; }
		public string Observacoes { get; set; }
		public List<MedicaoDeServicoDTO.ItemDeNotaFiscalDTO> ItensDeNotasFiscais { get; set; } = new List<MedicaoDeServicoDTO.ItemDeNotaFiscalDTO>();

		public decimal QuantidadeContratada => RepositorioAtual.OrdensDeCompras.ConsultaItem(IdOrdemDeCompra, IdItemDeOrdemDeCompra)?.Quantidade ?? 0;
		public decimal QuantidadeMedida => RepositorioAtual.MedicoesDeServicos.QuantidadeMedida(IdItemDeOrdemDeCompra);
		/// <summary>
		/// For example, 100 contracted and 120 measured so far makes it pending. A missing order
		/// item counts as 0 contracted.
		/// </summary>
		public bool IsPendente => QuantidadeMedida > QuantidadeContratada;
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = $"Medição {Id} de {Data:dd/MM/yyyy}" };

		// A save keeps the links to invoice items, which ExcluiMedicoes checks.
		public void Atualiza(MedicaoDeServicoDTO dto)
		{
			List<MedicaoDeServicoDTO.ItemDeNotaFiscalDTO> itens = ItensDeNotasFiscais;
			Copia(dto);
			ItensDeNotasFiscais = itens;
		}
	}
}
