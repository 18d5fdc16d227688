using System;
using Domain.ContabilidadeGerencial;
using Newtonsoft.Json;

namespace Domain.Frotas
{
	/// <summary>
	/// A fleet service order received from the fleet system: done by a workshop (supplier) for a
	/// client's vehicle, billed to the client; the workshop's rebate, when there is one, is billed to it.
	/// </summary>
	public class OrdemDeServicoFrotasBO : Registro
	{
		public const string SituacaoAberta = "Aberta";
		public const string SituacaoFaturada = "Faturada";

		public string Numero { get; set; }
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public int IdFornecedor { get; set; }
		public string Placa { get; set; }
		public string Descricao { get; set; }
		public decimal Valor { get; set; }
		public decimal ValorDoRebate { get; set; }
		public string Situacao { get; set; } = SituacaoAberta;
		public DateTime? DataDeFaturamento { get; set; }

		[JsonIgnore] public ClienteFornecedorBO Cliente => RepositorioAtual.ClientesFornecedores.Consulta(IdCliente);
		[JsonIgnore] public ClienteFornecedorBO Fornecedor => RepositorioAtual.ClientesFornecedores.Consulta(IdFornecedor);

		public class ResultadoDeAtribuicaoDeSituacaoFaturada
		{
			public EventoDeIntegracaoFrotasBO Evento { get; set; }
			public FaturavelBO FaturavelPrincipal { get; set; }
			public FaturavelBO FaturavelDoRebate { get; set; }
		}

		public ResultadoDeAtribuicaoDeSituacaoFaturada AtribuiSituacaoFaturada(int idUsuario)
		{
			if (Situacao == SituacaoFaturada) throw new Exception($"Ordem de serviço {Numero} já faturada!");
			Situacao = SituacaoFaturada;
			DataDeFaturamento = DateTime.Now;
			return new ResultadoDeAtribuicaoDeSituacaoFaturada
			{
				Evento = new EventoDeIntegracaoFrotasBO { IdOrdemDeServico = Id, Tipo = "FATURAMENTO", DataEHora = DataDeFaturamento.Value, IdUsuario = idUsuario },
				FaturavelPrincipal = Faturavel(IdCliente, Valor, "Ordem de serviço"),
				FaturavelDoRebate = ValorDoRebate > 0 ? Faturavel(IdFornecedor, ValorDoRebate, "Rebate da ordem de serviço") : null
			};
		}

		private FaturavelBO Faturavel(int idClienteFornecedor, decimal valor, string historico) => new FaturavelBO
		{
			IdEmpresa = IdEmpresa, IdClienteFornecedor = idClienteFornecedor, Data = DataDeFaturamento.Value, Valor = valor,
			Origem = FaturavelBO.OrigemOrdemDeServicoFrotas, IdOrigem = Id, Historico = $"{historico} {Numero} - {Placa}"
		};
	}

	/// <summary>A change of a fleet service order to be sent back to the fleet system.</summary>
	public class EventoDeIntegracaoFrotasBO : Registro
	{
		public int IdOrdemDeServico { get; set; }
		public string Tipo { get; set; }
		public DateTime DataEHora { get; set; }
		public int IdUsuario { get; set; }
	}

	/// <summary>An amount to be billed to a client or supplier.</summary>
	public class FaturavelBO : Registro
	{
		public const string OrigemOrdemDeServicoFrotas = "Ordem de Serviço Frotas";

		public int IdEmpresa { get; set; }
		public int IdClienteFornecedor { get; set; }
		public DateTime Data { get; set; }
		public decimal Valor { get; set; }
		public string Origem { get; set; }
		public int IdOrigem { get; set; }
		public string Historico { get; set; }
	}

	/// <summary>A purchase for a fleet vehicle, received from the fleet system.</summary>
	public class CompraFrotasBO : Registro
	{
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdFornecedor { get; set; }
		public string NumeroDocumento { get; set; }
		public string Placa { get; set; }
		public string Descricao { get; set; }
		public decimal Valor { get; set; }
	}
}
