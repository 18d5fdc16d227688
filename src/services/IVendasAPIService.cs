/*
 * Declares the WCF REST contract for the sales and fiscal records its operation names refer to,
 * including NFe, MDFe and CTe. Lookups are GETs whose query values bind by name to string
 * parameters. Saves, event registrations, deletions and most filtered listings are POSTs that
 * carry sessionId in the query and the payload as a raw Stream. Every operation returns
 * ApiResponseDTO serialized as JSON, the same wrapper the packing contract uses.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using DataTransfer.DTO;

namespace GerenteRuralDataServices.services
{
	/// <summary>
	/// Some operations here share a name with operations in IPackingAPIService. This is allowed
	/// because the template and verb only have to be unique within one contract, not across
	/// contracts.
	/// </summary>
	[ServiceContract]
	public interface IVendasAPIService
	{
		[OperationContract]
		[WebGet(UriTemplate = "ListaContratosDoAno?sessionId={sessionId}&idAnoAgricola={idAnoAgricola}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaContratosDoAno(string sessionId, string idAnoAgricola);

		/// <summary>
		/// This operation has five query variables, and an omitted one binds as null. A client can
		/// therefore send a partial filter, and the implementation receives a null for each value
		/// it left out.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ListaContratosDoCliente?sessionId={sessionId}&idEmpresa={idEmpresa}&idCliente={idCliente}&idAnoAgricola={idAnoAgricola}&idItemDeEstoque={idItemDeEstoque}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaContratosDoCliente(string sessionId, string idEmpresa, string idCliente, string idAnoAgricola, string idItemDeEstoque);

		/// <summary>
		/// The template lists idItemDeEstoque before idCliente, while the method's parameters
		/// follow the same order. Binding is by name, so reordering either side changes nothing,
		/// but renaming a variable on only one side breaks the match.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ListaContratosComEntregaAutorizada?sessionId={sessionId}&idItemDeEstoque={idItemDeEstoque}&idCliente={idCliente}&idAnoAgricola={idAnoAgricola}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaContratosComEntregaAutorizada(string sessionId, string idItemDeEstoque, string idCliente, string idAnoAgricola);

		[OperationContract]
		[WebGet(UriTemplate = "ListaContratosDaEmpresaECliente?sessionId={sessionId}&idEmpresa={idEmpresa}&idCliente={idCliente}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaContratosDaEmpresaECliente(string sessionId, string idEmpresa, string idCliente);

		/// <summary>
		/// This operation has the same name as the packing contract's GET. Here it is a POST, and
		/// its selection criteria travel in the body instead of an idOrdem query value.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaConfirmacoesDeEntrega?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaConfirmacoesDeEntrega(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaNotasFiscaisDeSaida?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaNotasFiscaisDeSaida(string sessionId, Stream inputStream);

		/// <summary>
		/// A save takes the whole record as an unparsed stream. WCF does no schema check on it, so
		/// a malformed body is only detected when the implementation reads it.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "SalvaNotaFiscalDeSaida?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO SalvaNotaFiscalDeSaida(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "SalvaSolicitacaoDeVendaAInadimplente?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO SalvaSolicitacaoDeVendaAInadimplente(string sessionId, Stream inputStream);

		/// <summary>
		/// This report is requested through a POST, so its parameters come from the body.
		/// RelatorioDeVendas below takes its range in the query string instead.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RelatorioDeItens?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RelatorioDeItens(string sessionId, Stream inputStream);

		/// <summary>
		/// idNota is the only lookup key and arrives as text, for example idNota=42. Any conversion
		/// to a numeric id happens after binding.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ConsultaNotaFiscalDeSaida?sessionId={sessionId}&idNota={idNota}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ConsultaNotaFiscalDeSaida(string sessionId, string idNota);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraCancelamentoDeNFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraCancelamentoDeNFe(string sessionId, Stream inputStream);

		/// <summary>
		/// These four NFe operations each take only a body stream and return the same wrapper. The
		/// contract itself puts no order on generating the XML, transmitting, previewing and
		/// generating the DANFE.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "GeraXmlDeNFeDeSaidaEnvio?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO GeraXmlDeNFeDeSaidaEnvio(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "TransmiteNFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO TransmiteNFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "GeraDanfePreview?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO GeraDanfePreview(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "GeraDanfe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO GeraDanfe(string sessionId, Stream inputStream);

		/// <summary>
		/// dataInicial and dataFinal bind as raw strings, and the contract does not fix their
		/// format. Client and implementation must agree on that format, and any reserved characters
		/// in the values need percent-encoding.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "RelatorioDeVendas?sessionId={sessionId}&dataInicial={dataInicial}&dataFinal={dataFinal}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RelatorioDeVendas(string sessionId, string dataInicial, string dataFinal);

		[OperationContract]
		[WebGet(UriTemplate = "ListaNaturezasDeOperacoes?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaNaturezasDeOperacoes(string sessionId);

		[OperationContract]
		[WebGet(UriTemplate = "ConsultaNaturezaDeOperacao?sessionId={sessionId}&idNatureza={idNatureza}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ConsultaNaturezaDeOperacao(string sessionId, string idNatureza);

		/// <summary>
		/// The save and delete operations for naturezas both take body streams. Unlike
		/// ConsultaNaturezaDeOperacao, the delete gets no idNatureza in its URI, so the identifier
		/// to remove must be in the payload.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "SalvaNaturezaDeOperacao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO SalvaNaturezaDeOperacao(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ExcluiNaturezaDeOperacao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ExcluiNaturezaDeOperacao(string sessionId, Stream inputStream);

		/// <summary>
		/// The two flags are passed as text rather than as bool. Which spellings of true and false
		/// are accepted is therefore decided where they are parsed, not by WCF.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ListaFretesDeVendas?sessionId={sessionId}&incluirFretesALiquidar={incluirFretesALiquidar}&incluirFretesLiquidados={incluirFretesLiquidados}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaFretesDeVendas(string sessionId, string incluirFretesALiquidar, string incluirFretesLiquidados);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaFretesDeVendasIdentificados?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaFretesDeVendasIdentificados(string sessionId, Stream inputStream);

		/// <summary>
		/// This listing is a POST. sessionId is the template's only variable, so the order filter
		/// can only come from the body.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaPedidosDeVenda?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaPedidosDeVenda(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaVendasPorPedido?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaVendasPorPedido(string sessionId, Stream inputStream);

		[OperationContract]
		[WebGet(UriTemplate = "ConsultaPedidoDeVenda?sessionId={sessionId}&idPedido={idPedido}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ConsultaPedidoDeVenda(string sessionId, string idPedido);

		/// <summary>
		/// This operation looks up an order by idEmpresa plus numeroDoPedido, an alternative key
		/// pair to the idPedido lookup above.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ConsultaPedidoDeVendaDaEmpresaENumero?sessionId={sessionId}&idEmpresa={idEmpresa}&numeroDoPedido={numeroDoPedido}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ConsultaPedidoDeVendaDaEmpresaENumero(string sessionId, string idEmpresa, string numeroDoPedido);

		/// <summary>
		/// ano and mes are separate text parameters, for example mes=3. Nothing in the template
		/// constrains mes to the range 1 to 12.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ListaFaturas?sessionId={sessionId}&ano={ano}&mes={mes}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaFaturas(string sessionId, string ano, string mes);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaMDFes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaMDFes(string sessionId, Stream inputStream);

		[OperationContract]
		[WebGet(UriTemplate = "ConsultaMDFe?sessionId={sessionId}&idMDFe={idMDFe}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ConsultaMDFe(string sessionId, string idMDFe);

		/// <summary>
		/// From here down to ExcluiMDFe, every MDFe operation is a POST with only sessionId in the
		/// URI. The MDFe each one affects must therefore be identified from the body.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "SalvaMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO SalvaMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraTransmissaoDeMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraTransmissaoDeMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraRejeicaoDeMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraRejeicaoDeMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraRejeicaoDeEventoDeMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraRejeicaoDeEventoDeMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraAutorizacaoDeUsoDeMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraAutorizacaoDeUsoDeMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraCancelamentoDeMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraCancelamentoDeMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraEncerramentoDeMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraEncerramentoDeMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraAdicaoDeCondutorDeMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraAdicaoDeCondutorDeMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ExcluiMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ExcluiMDFe(string sessionId, Stream inputStream);

		/// <summary>
		/// These three CTe listings share the same POST shape and differ only in path. The
		/// filtering each one applies is decided by the implementation behind that path, not by the
		/// contract.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaCTes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaCTes(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaCTesIdentificados?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaCTesIdentificados(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ListaCTesSemMDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaCTesSemMDFe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebGet(UriTemplate = "ConsultaCTe?sessionId={sessionId}&idCTe={idCTe}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ConsultaCTe(string sessionId, string idCTe);

		/// <summary>
		/// This lookup is keyed by idInscricaoEstadual, so the last CTe number is requested per
		/// value of that identifier.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ConsultaNumeroDoUltimoCTe?sessionId={sessionId}&idInscricaoEstadual={idInscricaoEstadual}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ConsultaNumeroDoUltimoCTe(string sessionId, string idInscricaoEstadual);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "SalvaCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO SalvaCTe(string sessionId, Stream inputStream);

		/// <summary>
		/// The CTe registration operations mirror the MDFe ones above, with two exceptions.
		/// RegistraAdicaoDeCondutorDeMDFe exists only for MDFe, and RegistraEnvioDeCTePorEmail
		/// exists only for CTe.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraTransmissaoDeCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraTransmissaoDeCTe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraRejeicaoDeCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraRejeicaoDeCTe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraRejeicaoDeEventoDeCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraRejeicaoDeEventoDeCTe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraAutorizacaoDeUsoDeCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraAutorizacaoDeUsoDeCTe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraCancelamentoDeCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraCancelamentoDeCTe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraEncerramentoDeCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraEncerramentoDeCTe(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "RegistraEnvioDeCTePorEmail?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO RegistraEnvioDeCTePorEmail(string sessionId, Stream inputStream);

		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "ExcluiCTe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ExcluiCTe(string sessionId, Stream inputStream);

		/// <summary>
		/// The last two operations take nothing but sessionId, so no filter can be passed. Any
		/// narrowing of the result has to be done by the client.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "ListaSituacoesTributarias?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaSituacoesTributarias(string sessionId);

		[OperationContract]
		[WebGet(UriTemplate = "ListaClassesTributarias?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
		ApiResponseDTO ListaClassesTributarias(string sessionId);
	}
}
