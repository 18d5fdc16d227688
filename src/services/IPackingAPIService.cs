/*
 * Declares the WCF REST contract for the packing-house records that its operation names refer to.
 * GETs carry sessionId and any identifiers in the query string, bound by name to string
 * parameters. POSTs carry sessionId in the query and the payload as a raw Stream that WCF passes
 * through unparsed. Every operation returns the same ApiResponseDTO wrapper serialized as JSON, so
 * clients read one envelope shape whatever they call.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using DataTransfer.DTO;

namespace GerenteRuralDataServices.services
{
    /// <summary>
    /// All members share the ApiResponseDTO return type, so the response type alone does not tell a
    /// caller which operation produced it. What each operation actually returns is carried inside
    /// that wrapper.
    /// </summary>
    [ServiceContract]
    public interface IPackingAPIService
    {
        [OperationContract]
        [WebGet(UriTemplate = "ListaPackingHouses?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaPackingHouses(string sessionId);

        /// <summary>
        /// Identifiers such as idPacking arrive as strings straight from the query. The contract
        /// does not check that they are numeric, so a malformed value only surfaces where the
        /// implementation converts it.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaPackingHouse?sessionId={sessionId}&idPacking={idPacking}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaPackingHouse(string sessionId, string idPacking);

        [OperationContract]
        [WebGet(UriTemplate = "ListaEmbaladeiras?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaEmbaladeiras(string sessionId);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaEmbaladeira?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaEmbaladeira(string sessionId, Stream inputStream);

        [OperationContract]
        [WebGet(UriTemplate = "ConsultaEmbaladeira?sessionId={sessionId}&idEmbaladeira={idEmbaladeira}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaEmbaladeira(string sessionId, string idEmbaladeira);

        /// <summary>
        /// The name is plural and the input is a body stream. The embaladeiras to delete are read
        /// from the request body, not the URI, so one call can carry several identifiers.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiEmbaladeiras?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiEmbaladeiras(string sessionId, Stream inputStream);

        /// <summary>
        /// This listing is sent as a POST. The template binds only sessionId, so any filter
        /// criteria can only come from the body stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaProducaoPorEmbaladeira?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaProducaoPorEmbaladeira(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaProducaoConciliadaPorEmbaladeira?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaProducaoConciliadaPorEmbaladeira(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaOrdemDeProducao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaOrdemDeProducao(string sessionId, Stream inputStream);

        /// <summary>
        /// This tree listing and the three operations after it take progressively more query
        /// variables. They go from sessionId alone, to idPacking, to idPacking plus ano, and
        /// finally add mes, as in
        /// ListaOrdensDeProducaoMes?sessionId=s&amp;idPacking=3&amp;ano=…&amp;mes=5.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaArvoreDeOrdensDeProducaoPacking?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaArvoreDeOrdensDeProducaoPacking(string sessionId);

        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeProducaoPacking?sessionId={sessionId}&idPacking={idPacking}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeProducaoPacking(string sessionId, string idPacking);

        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeProducaoAno?sessionId={sessionId}&idPacking={idPacking}&ano={ano}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeProducaoAno(string sessionId, string idPacking, string ano);

        /// <summary>
        /// The four query variables bind by name, so their order in the URL need not match the
        /// parameter order. A query value that is omitted arrives as null rather than failing the
        /// match.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeProducaoMes?sessionId={sessionId}&idPacking={idPacking}&ano={ano}&mes={mes}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeProducaoMes(string sessionId, string idPacking, string ano, string mes);

        [OperationContract]
        [WebGet(UriTemplate = "ConsultaOrdemDeProducao?sessionId={sessionId}&idOrdem={idOrdem}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaOrdemDeProducao(string sessionId, string idOrdem);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiOrdensDeProducao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiOrdensDeProducao(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaEntrada?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaEntrada(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiEntrada?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiEntrada(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaFichaTecnica?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaFichaTecnica(string sessionId, Stream inputStream);

        [OperationContract]
        [WebGet(UriTemplate = "ListaFichasTecnicas?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaFichasTecnicas(string sessionId);

        [OperationContract]
        [WebGet(UriTemplate = "ListaFichasTecnicasPeloProduto?sessionId={sessionId}&idProduto={idProduto}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaFichasTecnicasPeloProduto(string sessionId, string idProduto);

        [OperationContract]
        [WebGet(UriTemplate = "ListaFichasTecnicasDaOrdem?sessionId={sessionId}&idOrdem={idOrdem}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaFichasTecnicasDaOrdem(string sessionId, string idOrdem);

        [OperationContract]
        [WebGet(UriTemplate = "ConsultaFichaTecnica?sessionId={sessionId}&idFicha={idFicha}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaFichaTecnica(string sessionId, string idFicha);

        /// <summary>
        /// descricao is free text in the query string, and WCF URL-decodes it before binding.
        /// Clients must percent-encode spaces, ampersands and accented characters, or the value
        /// will arrive cut short or split.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaFichaTecnicaPelaDescricao?sessionId={sessionId}&descricao={descricao}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaFichaTecnicaPelaDescricao(string sessionId, string descricao);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiFichasTecnicas?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiFichasTecnicas(string sessionId, Stream inputStream);

        /// <summary>
        /// This is the plural counterpart of SalvaPalletDaProducao below. Both take only a body
        /// stream, so whether one pallet or many are saved depends on the payload the
        /// implementation reads.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaPalletsDaProducao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaPalletsDaProducao(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaPalletDaProducao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaPalletDaProducao(string sessionId, Stream inputStream);

        [OperationContract]
        [WebGet(UriTemplate = "ListaPalletsDaProducao?sessionId={sessionId}&idOrdem={idOrdem}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaPalletsDaProducao(string sessionId, string idOrdem);

        [OperationContract]
        [WebGet(UriTemplate = "ConsultaPalletDaProducao?sessionId={sessionId}&idPallet={idPallet}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaPalletDaProducao(string sessionId, string idPallet);

        /// <summary>
        /// numeroDeIds is a count passed as text, for example numeroDeIds=5. The contract puts no
        /// bound on it, so any range check has to happen where it is parsed.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GeraIdsDeNovasCaixas?sessionId={sessionId}&numeroDeIds={numeroDeIds}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO GeraIdsDeNovasCaixas(string sessionId, string numeroDeIds);

        /// <summary>
        /// This operation uses the query key idPackingHouse where other operations use idPacking. A
        /// client must send this exact spelling, or the parameter binds as null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaMaiorNumeroDoPallet?sessionId={sessionId}&idPackingHouse={idPackingHouse}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaMaiorNumeroDoPallet(string sessionId, string idPackingHouse);

        /// <summary>
        /// This clearing operation is exposed as a POST with a body. The target production is
        /// therefore identified by the payload rather than by the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "LimpaPalletsDaProducao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO LimpaPalletsDaProducao(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaExpedicao?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaExpedicao(string sessionId, Stream inputStream);

        [OperationContract]
        [WebGet(UriTemplate = "ConsultaExpedicao?sessionId={sessionId}&idExpedicao={idExpedicao}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaExpedicao(string sessionId, string idExpedicao);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaConfirmacoesDeEntrega?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaConfirmacoesDeEntrega(string sessionId, Stream inputStream);

        /// <summary>
        /// This operation returns deliveries for one idOrdem through a GET. IVendasAPIService
        /// declares an operation with the same name that takes a POST body instead.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaConfirmacoesDeEntrega?sessionId={sessionId}&idOrdem={idOrdem}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaConfirmacoesDeEntrega(string sessionId, string idOrdem);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaDescartes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaDescartes(string sessionId, Stream inputStream);

        [OperationContract]
        [WebGet(UriTemplate = "ConsultaDescartes?sessionId={sessionId}&idOrdem={idOrdem}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaDescartes(string sessionId, string idOrdem);

        /// <summary>
        /// Like the other save operations, this one accepts the record as a raw stream alongside
        /// the sessionId query value.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaNota?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaNota(string sessionId, Stream inputStream);
    }
}
