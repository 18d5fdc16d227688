/*
 * Declares the WCF REST contract a mobile client calls. Reads are HTTP GETs whose query-string
 * values bind by name to string parameters. Writes are POSTs whose raw request body reaches the
 * implementation as a Stream that WCF does not parse. Every operation except
 * ConsultaVersaoDoServico and Login carries sessionId in its query string. A client therefore
 * needs a session value before it can list or change data. Replies are serialized to JSON from the
 * DTO types in RemoteMobileDataTransfer.DTO.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using RemoteMobileDataTransfer.DTO;

namespace GerenteRuralDataServices.services
{
    /// <summary>
    /// Each operation maps to a path plus an HTTP verb. If two operations in this interface share
    /// the same template and verb, the host refuses to open, so every new entry needs its own
    /// UriTemplate.
    /// </summary>
    [ServiceContract]
    public interface IMobileAPIService
    {
        /// <summary>
        /// This operation takes no parameters, so the URI is the bare path. The string result is
        /// written as a JSON string literal, with its quotes.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaVersaoDoServico", ResponseFormat = WebMessageFormat.Json)]
        string ConsultaVersaoDoServico();

        /// <summary>
        /// Bare body style lets the Stream be the sole body parameter. The template has no
        /// sessionId, so everything the client sends reaches this method only through that stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Login", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO Login(Stream inputStream);

        /// <summary>
        /// This operation returns a dedicated list DTO rather than ApiResponseMDTO, so its JSON
        /// shape differs from the write operations. If sessionId is omitted from the query, it
        /// binds as null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaAplicacoesDeInsumos?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        AplicacoesDeInsumosMDTO ListaAplicacoesDeInsumos(string sessionId);

        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeServicos?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        OrdensDeServicosMDTO ListaOrdensDeServicos(string sessionId);

        /// <summary>
        /// sessionId comes from the query string and the record travels in the body. A Stream
        /// operation cannot take a second body parameter, so any new parameter here must also be
        /// added to the UriTemplate.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "IncluiAplicacaoDeInsumo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO IncluiAplicacaoDeInsumo(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AlteraAplicacaoDeInsumo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO AlteraAplicacaoDeInsumo(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiAplicacaoDeInsumo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO ExcluiAplicacaoDeInsumo(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaRetiradaDeInsumo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO SalvaRetiradaDeInsumo(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiRetiradaDeInsumo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO ExcluiRetiradaDeInsumo(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaDevolucaoDeInsumo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO SalvaDevolucaoDeInsumo(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiDevolucaoDeInsumo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO ExcluiDevolucaoDeInsumo(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaApontamentoDeOrdemDeServico?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO SalvaApontamentoDeOrdemDeServico(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiApontamentoDeOrdemDeServico?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO ExcluiApontamentoDeOrdemDeServico(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "EncerraOrdemDeServico?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO EncerraOrdemDeServico(string sessionId, Stream inputStream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AprovaOrdemDeServico?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseMDTO AprovaOrdemDeServico(string sessionId, Stream inputStream);
    }
}
