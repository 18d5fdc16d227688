/*
 * Outgoing invoice readers: the note list, one note in full, an item report and a sales report.
 * All but the single lookup use NotasComNomes, which loads the name tables of clients, companies,
 * operation natures, stock items and storage locations once. It also supplies the filtered,
 * date-sorted notes and resolves ids to names for each row. Each reader then projects and totals
 * its own rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;
using Domain.Vendas;
using Newtonsoft.Json;

namespace DataAccess.Reader
{
	/// <summary>The stored outgoing notes with the names they point to, for the readers.</summary>
	internal class NotasComNomes
	{
		/// <summary>
		/// Field initialisers run before the constructor body, so creating this object needs an
		/// initialised working unit; GetDb throws otherwise.
		/// </summary>
		private readonly DataContext db = WorkingUnit.GetDb();
		private readonly Dictionary<int, string> clientes, empresas, naturezas, itens, locais;

		public NotasComNomes()
		{
			// Each name table is read in full once per reader call; a duplicate Id makes
			// ToDictionary throw.
			clientes = db.Tabela<ClienteFornecedorBO>().ToDictionary(c => c.Id, c => c.Nome);
			empresas = db.Tabela<EmpresaBO>().ToDictionary(e => e.Id, e => e.Nome);
			naturezas = db.Tabela<NaturezaDeOperacaoBO>().ToDictionary(n => n.Id, n => n.Descricao);
			itens = db.Tabela<ItemDeEstoqueBO>().ToDictionary(i => i.Id, i => i.Nome);
			locais = db.Tabela<LocalDeArmazenagemBO>().ToDictionary(l => l.Id, l => l.Nome);
		}

		/// <summary>
		/// Each argument is optional and null drops its condition; dates compare by day, with both
		/// ends inclusive.
		/// </summary>
		public IEnumerable<NotaFiscalDeSaidaBO> Notas(int? idEmpresa, int? idCliente, DateTime? dataInicial, DateTime? dataFinal) => db.Tabela<NotaFiscalDeSaidaBO>()
			.Where(n => (!idEmpresa.HasValue || n.IdEmpresa == idEmpresa) && (!idCliente.HasValue || n.IdCliente == idCliente) && (!dataInicial.HasValue || n.DataDeEmissao.Date >= dataInicial.Value.Date) && (!dataFinal.HasValue || n.DataDeEmissao.Date <= dataFinal.Value.Date))
			.OrderBy(n => n.DataDeEmissao).ThenBy(n => n.Id);

		public string Cliente(int id) => Nome(clientes, id);
		public string Empresa(int id) => Nome(empresas, id);
		public string Natureza(int id) => Nome(naturezas, id);
		public string Item(int id) => Nome(itens, id);
		/// <summary>
		/// A line with no storage location gets a null name.
		/// </summary>
		public string Local(int? id) => id.HasValue ? Nome(locais, id.Value) : null;

		/// <summary>
		/// Ids missing from the table yield null rather than throwing.
		/// </summary>
		private static string Nome(Dictionary<int, string> nomes, int id) => nomes.TryGetValue(id, out string nome) ? nome : null;
	}

	public class NotasFiscaisDeSaidaReader
	{
		public NotasFiscaisDeSaidaDTO ListaNotas(FiltroDeNotasFiscaisDeSaidaDTO filtro)
		{
			// A null filter means no filtering, so every note is listed.
			filtro = filtro ?? new FiltroDeNotasFiscaisDeSaidaDTO();
			NotasComNomes nomes = new NotasComNomes();
			// The number must equal the trimmed filter text exactly, so a partial number finds
			// nothing.
			List<NotasFiscaisDeSaidaDTO.NotaDTO> notas = nomes.Notas(filtro.IdEmpresa, filtro.IdCliente, filtro.DataInicial, filtro.DataFinal)
				.Where(n => string.IsNullOrWhiteSpace(filtro.NumeroNotaFiscal) || n.NumeroNotaFiscal == filtro.NumeroNotaFiscal.Trim())
				.Select(n => new NotasFiscaisDeSaidaDTO.NotaDTO { Id = n.Id, IdEmpresa = n.IdEmpresa, NumeroNotaFiscal = n.NumeroNotaFiscal, SerieNotaFiscal = n.SerieNotaFiscal, DataDeEmissao = n.DataDeEmissao, Cliente = nomes.Cliente(n.IdCliente), NaturezaDeOperacao = nomes.Natureza(n.IdNaturezaDeOperacao), SituacaoNFe = n.SituacaoNFe, ChaveDeAcesso = n.ChaveDeAcesso, ValorLiquido = n.ValorLiquido })
				.ToList();
			// The total sums only the notes listed, after every filter.
			return new NotasFiscaisDeSaidaDTO { Notas = notas, ValorTotal = notas.Sum(n => n.ValorLiquido) };
		}
	}

	public partial class NotaFiscalDeSaidaReader
	{
		public NotaFiscalDeSaidaDTO Consulta(int id)
		{
			NotaFiscalDeSaidaBO nota = WorkingUnit.GetDb().Consulta<NotaFiscalDeSaidaBO>(id) ?? throw new Exception("Nota fiscal não encontrada!");
			// Serialising the entity and reading it back as the DTO copies properties with
			// matching JSON names, nested lists included, without a hand-written mapping.
			return JsonConvert.DeserializeObject<NotaFiscalDeSaidaDTO>(JsonConvert.SerializeObject(nota));
		}
	}

	public class RelatorioDeItensDeNotasFiscaisDeSaidaReader
	{
		public RelatorioDeItensDeNotasFiscaisDeSaidaDTO QueryRelatorioCompleto(FiltroDoRelatorioDeItensDeNotasFiscaisDeSaidaDTO filtro)
		{
			filtro = filtro ?? new FiltroDoRelatorioDeItensDeNotasFiscaisDeSaidaDTO();
			NotasComNomes nomes = new NotasComNomes();
			// One line per note item; with an item filter, notes without that item contribute no
			// lines.
			List<RelatorioDeItensDeNotasFiscaisDeSaidaDTO.LinhaDTO> linhas = nomes.Notas(filtro.IdEmpresa, filtro.IdCliente, filtro.DataInicial, filtro.DataFinal)
				.SelectMany(n => n.Itens.Where(i => !filtro.IdItemDeEstoque.HasValue || i.IdItemDeEstoque == filtro.IdItemDeEstoque).Select(i => new RelatorioDeItensDeNotasFiscaisDeSaidaDTO.LinhaDTO { IdNota = n.Id, NumeroNotaFiscal = n.NumeroNotaFiscal, DataDeEmissao = n.DataDeEmissao, Cliente = nomes.Cliente(n.IdCliente), IdItemDeEstoque = i.IdItemDeEstoque, ItemDeEstoque = nomes.Item(i.IdItemDeEstoque), LocalDeArmazenagem = nomes.Local(i.IdLocalDeArmazenagem), Quantidade = i.Quantidade, ValorUnitario = i.ValorUnitario, ValorLiquido = i.ValorLiquido }))
				.ToList();
			// Totals cover only the listed lines, and quantities of different items are added
			// together.
			return new RelatorioDeItensDeNotasFiscaisDeSaidaDTO { Itens = linhas, QuantidadeTotal = linhas.Sum(l => l.Quantidade), ValorTotal = linhas.Sum(l => l.ValorLiquido) };
		}
	}

	/// <summary>The sales: outgoing notes that are not returns nor cancelled, issued between the two dates.</summary>
	public class RelatorioDeVendasReader
	{
		public RelatorioDeVendasDTO Consulta(DateTime dataInicial, DateTime dataFinal)
		{
			NotasComNomes nomes = new NotasComNomes();
			// Both dates are required, and a note must be a sale, not a return, and have a
			// situation other than exactly "Cancelada". Quantidade is the sum of the note's item
			// quantities.
			List<RelatorioDeVendasDTO.VendaDTO> vendas = nomes.Notas(null, null, dataInicial, dataFinal)
				.Where(n => n.IsSaida && !n.IsDevolucao && n.SituacaoNFe != "Cancelada")
				.Select(n => new RelatorioDeVendasDTO.VendaDTO { IdNota = n.Id, NumeroNotaFiscal = n.NumeroNotaFiscal, DataDeEmissao = n.DataDeEmissao, Empresa = nomes.Empresa(n.IdEmpresa), Cliente = nomes.Cliente(n.IdCliente), Quantidade = n.Itens.Sum(i => i.Quantidade), ValorLiquido = n.ValorLiquido })
				.ToList();
			return new RelatorioDeVendasDTO { DataInicial = dataInicial, DataFinal = dataFinal, Vendas = vendas, ValorTotal = vendas.Sum(v => v.ValorLiquido) };
		}
	}
}
