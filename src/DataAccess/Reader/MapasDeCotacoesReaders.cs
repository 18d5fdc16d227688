/*
 * Quotation map readers: single maps, lists by year or month, and a year/month tree with counts.
 * Every map passes through Converte, so each supplier entry carries its map's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.Compras;

namespace DataAccess.Reader
{
	public class MapaDeCotacoesReader
	{
		public static MapaDeCotacoesDTO Converte(MapaDeCotacoesBO mapa)
		{
			MapaDeCotacoesDTO dto = mapa.ComoDTO<MapaDeCotacoesDTO>();
			// Each supplier DTO gets the parent map's Id, so a supplier entry can be traced back
			// to its map.
			dto.Fornecedores.ForEach(f => f.IdMapa = mapa.Id);
			return dto;
		}

		public MapaDeCotacoesDTO ConsultaMapa(int id) => Converte(WorkingUnit.GetDb().Consulta<MapaDeCotacoesBO>(id) ?? throw new Exception("Mapa não encontrado!"));
	}

	public class MapasDeCotacoesReader
	{
		/// <summary>
		/// Sorted once by date then Id, so every list and the tree see maps in date order.
		/// </summary>
		private static IEnumerable<MapaDeCotacoesBO> Mapas => ConversaoDeRegistros.Registros<MapaDeCotacoesBO>().OrderBy(m => m.Data).ThenBy(m => m.Id);

		/// <summary>
		/// GroupBy keeps first-appearance order, so with date-sorted maps the years and months come
		/// out ascending. Each month holds how many maps fall in it; three maps in one month give
		/// Quantidade 3.
		/// </summary>
		public ArvoreDeMapasDeCotacoesDTO ListaArvore() => new ArvoreDeMapasDeCotacoesDTO
		{
			Anos = Mapas.GroupBy(m => m.Data.Year).Select(a => new ArvoreDeMapasDeCotacoesDTO.AnoDTO { Ano = a.Key, Meses = a.GroupBy(m => m.Data.Month).Select(m => new ArvoreDeMapasDeCotacoesDTO.MesDTO { Mes = m.Key, Quantidade = m.Count() }).ToList() }).ToList()
		};

		public MapasDeCotacoesDTO ListaMapasDoAno(int ano) => new MapasDeCotacoesDTO { Mapas = Mapas.Where(m => m.Data.Year == ano).Select(MapaDeCotacoesReader.Converte).ToList() };

		public MapasDeCotacoesDTO ListaMapasDoMes(int ano, int mes) => new MapasDeCotacoesDTO { Mapas = Mapas.Where(m => m.Data.Year == ano && m.Data.Month == mes).Select(MapaDeCotacoesReader.Converte).ToList() };
	}

	public class MedicaoDeServicoReader
	{
		public MedicaoDeServicoDTO ConsultaMedicao(int id) => (WorkingUnit.GetDb().Consulta<MedicaoDeServicoBO>(id) ?? throw new Exception("Medição não encontrada!")).ComoDTO<MedicaoDeServicoDTO>();

		public List<MedicaoDeServicoDTO> ListaMedicoes(IEnumerable<int> ids) => ConversaoDeRegistros.Registros<MedicaoDeServicoBO>().Where(m => ids.Contains(m.Id)).Select(m => m.ComoDTO<MedicaoDeServicoDTO>()).ToList();
	}
}
