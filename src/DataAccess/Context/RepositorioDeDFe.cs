/*
 * Stores what DF-e downloads bring: NFe summaries by access key, events by recipient and NSU, and
 * one NSU control record per recipient document.
 */
using System.Collections.Generic;
using System.Linq;
using Domain.Compras;

namespace DataAccess.Context
{
	public partial class Repositorio
	{
		public ResumosNFesRepositorio ResumosNFes => new ResumosNFesRepositorio();

		public EventosDFeRepositorio EventosDFe => new EventosDFeRepositorio();

		public ControlesNsuRepositorio ControlesNsu => new ControlesNsuRepositorio();
	}

	public class ResumosNFesRepositorio : RepositorioDe<ResumoNFeBO>
	{
		public ResumoNFeBO ConsultaResumo(int id) => Consulta(id);

		public List<ResumoNFeBO> ListaResumosUsandoChaveDeAcesso(IEnumerable<string> chavesDeAcesso)
		{
			// Keys are matched exactly. Duplicates collapse in the set, and keys that are not
			// stored just leave no entry.
			HashSet<string> chaves = new HashSet<string>(chavesDeAcesso);
			return Tabela.Where(r => chaves.Contains(r.ChaveDeAcesso)).ToList();
		}

		public void SalvaResumo(ResumoNFeBO resumo) => Salva(resumo);

		public void SalvaResumos(IEnumerable<ResumoNFeBO> resumos) => Salva(resumos);
	}

	public class EventosDFeRepositorio : RepositorioDe<EventoDFeBO>
	{
		public List<EventoDFeBO> ListaEventos(string cnpjCpfDestinatario, IEnumerable<string> nsus)
		{
			// Both recipient and NSU must match; NSUs compare as text, so "000123" and "123"
			// differ.
			HashSet<string> procurados = new HashSet<string>(nsus);
			return Tabela.Where(e => e.CnpjCpfDestinatario == cnpjCpfDestinatario && procurados.Contains(e.Nsu)).ToList();
		}

		public void SalvaEventos(IEnumerable<EventoDFeBO> eventos) => Salva(eventos);
	}

	public class ControlesNsuRepositorio : RepositorioDe<ControleNsuBO>
	{
		/// <summary>
		/// Null when the recipient has no control record yet.
		/// </summary>
		public ControleNsuBO ConsultaControleNsu(string cnpjCpfDestinatario) => Tabela.FirstOrDefault(c => c.CnpjCpfDestinatario == cnpjCpfDestinatario);

		public void SalvaControleNsu(ControleNsuBO controle) => Salva(controle);
	}
}
