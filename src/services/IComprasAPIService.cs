/*
 * WCF REST contract hosted under EnderecoBase/ComprasAPIService/, implemented by ComprasAPIService
 * as wired in Program. Every operation takes the session id from the query string and returns an
 * ApiResponseDTO serialized as JSON. WebGet operations receive their other arguments as query text
 * and leave parsing to the service. POST operations receive the whole request body as a Stream,
 * which the raw mapper in Program passes on unread, within the binding's 64 MiB limit.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using DataTransfer.DTO;

namespace GerenteRuralDataServices.services
{
    /// <summary>
    /// A method here without [OperationContract] would not be exposed, and each template path must
    /// stay unique per HTTP method, or host.Open in Program fails.
    /// </summary>
    [ServiceContract]
    public interface IComprasAPIService
    {
        /// <summary>
        /// POST with a bare body: inputStream is the entire request body, not a wrapper object, and
        /// the URL carries only sessionId.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaOrdensDeServicosFrotas?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeServicosFrotas(string sessionId, Stream inputStream);

        /// <summary>
        /// Same shape as the operation above: the session id goes in the query and any payload in
        /// the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AtribuiSituacaoFaturadaAOrdensDeServicosFrotas?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO AtribuiSituacaoFaturadaAOrdensDeServicosFrotas(string sessionId, Stream inputStream);

        /// <summary>
        /// The URL path comes from UriTemplate, not from the method name, so renaming the method
        /// leaves the URL unchanged for clients.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "EnviaEmailsDeNotificacaoDeOrdensDeServicosFrotas?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO EnviaEmailsDeNotificacaoDeOrdensDeServicosFrotas(string sessionId, Stream inputStream);

        /// <summary>
        /// Although its name starts with Lista, this is a POST; a GET to this path is refused with
        /// 405.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaRequisicoesDeCompras?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaRequisicoesDeCompras(string sessionId, Stream inputStream);

        /// <summary>
        /// WebGet has no body. idEmpresa reaches the method as text, so
        /// ?sessionId=s&amp;idEmpresa=3 gives "3", and an omitted value gives null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaRequisicoesDeComprasEmAberto?sessionId={sessionId}&idEmpresa={idEmpresa}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaRequisicoesDeComprasEmAberto(string sessionId, string idEmpresa);

        /// <summary>
        /// Takes only the session id, so the URL is the path plus ?sessionId=.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaRequisicoesDeComprasSemMapa?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaRequisicoesDeComprasSemMapa(string sessionId);

        /// <summary>
        /// idRequisicao arrives as a string; converting it to a number, and rejecting non-numeric
        /// text, is left to the implementing service.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaRequisicaoDeCompra?sessionId={sessionId}&idRequisicao={idRequisicao}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaRequisicaoDeCompra(string sessionId, string idRequisicao);

        /// <summary>
        /// Three query values: ?sessionId=s&amp;idRequisicao=12&amp;numeroDaVersao=3 hands "12" and
        /// "3" to the method; the template variable names bind each value to its parameter.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaVersaoDeRequisicaoDeCompra?sessionId={sessionId}&idRequisicao={idRequisicao}&numeroDaVersao={numeroDaVersao}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaVersaoDeRequisicaoDeCompra(string sessionId, string idRequisicao, string numeroDaVersao);

        /// <summary>
        /// Same POST shape as DesfazSituacaoDeCompraEncerradaEmRequisicoes below; in this contract
        /// the two differ only in path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AtribuiSituacaoDeCompraEncerradaEmRequisicoes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO AtribuiSituacaoDeCompraEncerradaEmRequisicoes(string sessionId, Stream inputStream);

        /// <summary>
        /// The counterpart path of the operation above, with the same shape: session id in the
        /// query, body as a stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "DesfazSituacaoDeCompraEncerradaEmRequisicoes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO DesfazSituacaoDeCompraEncerradaEmRequisicoes(string sessionId, Stream inputStream);

        /// <summary>
        /// No request format is declared, so with the raw mapper in Program the body is not checked
        /// as JSON before the service reads it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaRequisicaoDeCompra?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaRequisicaoDeCompra(string sessionId, Stream inputStream);

        /// <summary>
        /// Bodies up to the 64 MiB binding limit set in Program are accepted; larger ones are
        /// rejected before this method runs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SolicitaPreAprovacaoDeRequisicaoDeCompra?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SolicitaPreAprovacaoDeRequisicaoDeCompra(string sessionId, Stream inputStream);

        /// <summary>
        /// Differs from SolicitaPreAprovacaoDeRequisicaoDeCompra only in path; both read the body
        /// stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SolicitaAprovacaoDeRequisicaoDeCompra?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SolicitaAprovacaoDeRequisicaoDeCompra(string sessionId, Stream inputStream);

        /// <summary>
        /// Has a plural name but the same single-stream signature; how many items the body holds
        /// depends on the JSON the client sends.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "PreAprovaRequisicoesDeCompras?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO PreAprovaRequisicoesDeCompras(string sessionId, Stream inputStream);

        /// <summary>
        /// Same shape as PreAprovaRequisicoesDeCompras; only ResponseFormat is set, so the reply is
        /// JSON whatever the request's content type.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AprovaRequisicoesDeCompras?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO AprovaRequisicoesDeCompras(string sessionId, Stream inputStream);

        /// <summary>
        /// A single query id: ?sessionId=s&amp;idOrdem=45 passes "45".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaOrdemDeCompra?sessionId={sessionId}&idOrdem={idOrdem}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaOrdemDeCompra(string sessionId, string idOrdem);

        /// <summary>
        /// Keyed by idEmpresa alone, unlike ConsultaOrdemDeCompra, which is keyed by idOrdem.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaUltimaOrdemDeCompraDaEmpresa?sessionId={sessionId}&idEmpresa={idEmpresa}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaUltimaOrdemDeCompraDaEmpresa(string sessionId, string idEmpresa);

        /// <summary>
        /// Dates travel as query text; the contract does no conversion or range check, so a
        /// dataInicial after dataFinal still reaches the method.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeComprasDoPeriodo?sessionId={sessionId}&dataInicial={dataInicial}&dataFinal={dataFinal}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeComprasDoPeriodo(string sessionId, string dataInicial, string dataFinal);

        /// <summary>
        /// Takes no arguments besides sessionId, so any narrowing of the result happens inside the
        /// implementing service.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeComprasDeServicosAgricolas?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeComprasDeServicosAgricolas(string sessionId);

        /// <summary>
        /// idFornecedor is query text; a missing value binds as null instead of failing the
        /// request.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaItensDeOrdensDeComprasDoFornecedor?sessionId={sessionId}&idFornecedor={idFornecedor}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaItensDeOrdensDeComprasDoFornecedor(string sessionId, string idFornecedor);

        /// <summary>
        /// argumentoBusca is free text, so clients must percent-encode it, a space as %20 for
        /// example; WCF decodes it before the call.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeComprasFrotasAVincular?sessionId={sessionId}&opcaoDeBusca={opcaoDeBusca}&argumentoBusca={argumentoBusca}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeComprasFrotasAVincular(string sessionId, string opcaoDeBusca, string argumentoBusca);

        /// <summary>
        /// Two ids as query text, idFornecedor and idEmpresa, each null when omitted.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaOrdensDeCompraComSaldoAReceber?sessionId={sessionId}&idFornecedor={idFornecedor}&idEmpresa={idEmpresa}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaOrdensDeCompraComSaldoAReceber(string sessionId, string idFornecedor, string idEmpresa);

        /// <summary>
        /// Three ids besides the session, each bound as text from its own query variable.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaItensDeOrdensDeComprasComSaldoAReceber?sessionId={sessionId}&idFornecedor={idFornecedor}&idItemDeEstoque={idItemDeEstoque}&idEmpresa={idEmpresa}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaItensDeOrdensDeComprasComSaldoAReceber(string sessionId, string idFornecedor, string idItemDeEstoque, string idEmpresa);

        /// <summary>
        /// A POST whose body carries the input; the path holds no id, so the body alone decides
        /// what the service receives.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaOrdemDeCompra?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaOrdemDeCompra(string sessionId, Stream inputStream);

        /// <summary>
        /// Same signature as AprovaRequisicoesDeCompras, under its own path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AprovaOrdensDeCompras?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO AprovaOrdensDeCompras(string sessionId, Stream inputStream);

        /// <summary>
        /// Deletion is a POST with a body, not an HTTP DELETE, so clients must use POST on this
        /// path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiOrdemDeCompra?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiOrdemDeCompra(string sessionId, Stream inputStream);

        /// <summary>
        /// idItemDeOrdemDeCompra binds as text from the query variable of the same name.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaEntregasDeItemDeOrdem?sessionId={sessionId}&idItemDeOrdemDeCompra={idItemDeOrdemDeCompra}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaEntregasDeItemDeOrdem(string sessionId, string idItemDeOrdemDeCompra);

        /// <summary>
        /// Same shape as SolicitaAprovacaoDeRequisicaoDeCompra, under a separate path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SolicitaAprovacaoDeOrdemDeCompra?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SolicitaAprovacaoDeOrdemDeCompra(string sessionId, Stream inputStream);

        /// <summary>
        /// A GET with only the session id, so there is no body for the service to read.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "AutorizaDownloadDeDFes?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO AutorizaDownloadDeDFes(string sessionId);

        /// <summary>
        /// A POST listing: any input it uses beyond the session comes from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaResumosDeDFes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaResumosDeDFes(string sessionId, Stream inputStream);

        /// <summary>
        /// idResumo is passed as text: ?sessionId=s&amp;idResumo=9 gives "9".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaResumoDeDFe?sessionId={sessionId}&idResumo={idResumo}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaResumoDeDFe(string sessionId, string idResumo);

        /// <summary>
        /// cnpjCpfDoDestinatario arrives as written in the URL, after percent-decoding; the
        /// contract strips no punctuation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaUltimoNsu?sessionId={sessionId}&cnpjCpfDoDestinatario={cnpjCpfDoDestinatario}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaUltimoNsu(string sessionId, string cnpjCpfDoDestinatario);

        /// <summary>
        /// Its input goes in the body, unlike ConsultaUltimoNsu, which takes its input from the
        /// query.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaUltimoNsu?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaUltimoNsu(string sessionId, Stream inputStream);

        /// <summary>
        /// A batch POST with the same body-as-stream shape; the binding's size limit bounds how
        /// much one call can carry.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaResumosDeDFes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaResumosDeDFes(string sessionId, Stream inputStream);

        /// <summary>
        /// Same POST shape; the contract fixes no structure for the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "RegistraManifestacaoDoDestinatarioDeDFe?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO RegistraManifestacaoDoDestinatarioDeDFe(string sessionId, Stream inputStream);

        /// <summary>
        /// The body reaches the method as an unread stream whatever its content type, XML included,
        /// because the mapper in Program returns Raw for every type.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ArmazenaXmls?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ArmazenaXmls(string sessionId, Stream inputStream);

        /// <summary>
        /// Keyed by idEmpresa as text, like ListaRequisicoesDeComprasEmAberto.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaNsusAusentes?sessionId={sessionId}&idEmpresa={idEmpresa}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaNsusAusentes(string sessionId, string idEmpresa);

        /// <summary>
        /// Five query values; the two flags arrive as text such as "true", and converting them to
        /// booleans is left to the service.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaNotasFiscaisDeEntrada?sessionId={sessionId}&dataDeEntradaInicial={dataDeEntradaInicial}&dataDeEntradaFinal={dataDeEntradaFinal}&lancadasEmContasAPagar={lancadasEmContasAPagar}&naoLancadasEmContasAPagar={naoLancadasEmContasAPagar}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaNotasFiscaisDeEntrada(string sessionId, string dataDeEntradaInicial, string dataDeEntradaFinal, string lancadasEmContasAPagar, string naoLancadasEmContasAPagar);

        /// <summary>
        /// Takes its input from the body, unlike ListaNotasFiscaisDeEntrada, which takes five query
        /// values.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaNotasFiscaisDeEntradaContendo?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaNotasFiscaisDeEntradaContendo(string sessionId, Stream inputStream);

        /// <summary>
        /// Same POST shape; only the path tells a delete apart from a save in this contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiIntegracaoDeNotaFiscalDeEntrada?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiIntegracaoDeNotaFiscalDeEntrada(string sessionId, Stream inputStream);

        /// <summary>
        /// Five query values; dataLimite and idNota are text like the ids, and any of them may be
        /// omitted, in which case it binds as null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaCuponsFiscaisNaoAcobertados?sessionId={sessionId}&idEmpresa={idEmpresa}&idFornecedor={idFornecedor}&dataLimite={dataLimite}&idNota={idNota}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaCuponsFiscaisNaoAcobertados(string sessionId, string idEmpresa, string idFornecedor, string dataLimite, string idNota);

        /// <summary>
        /// Both flags are query text; the contract requires neither to be present or true.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaFretesDeCompras?sessionId={sessionId}&incluirFretesALiquidar={incluirFretesALiquidar}&incluirFretesLiquidados={incluirFretesLiquidados}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaFretesDeCompras(string sessionId, string incluirFretesALiquidar, string incluirFretesLiquidados);

        /// <summary>
        /// Takes its input from the body, unlike ListaFretesDeCompras with its two query flags.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaFretesDeComprasIdentificados?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaFretesDeComprasIdentificados(string sessionId, Stream inputStream);

        /// <summary>
        /// A POST under its own path; apart from the session, the body is its only input.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ListaEquivalenciasDeFornecedorPorClasseEValor?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaEquivalenciasDeFornecedorPorClasseEValor(string sessionId, Stream inputStream);

        /// <summary>
        /// Same POST shape as the other save operations in this contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaMedicaoDeServico?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaMedicaoDeServico(string sessionId, Stream inputStream);

        /// <summary>
        /// idMedicao binds from the query as text: ?sessionId=s&amp;idMedicao=5 gives "5".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaMedicaoDeServico?sessionId={sessionId}&idMedicao={idMedicao}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaMedicaoDeServico(string sessionId, string idMedicao);

        /// <summary>
        /// A plural delete done by POST with a body, under its own path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiMedicoes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiMedicoes(string sessionId, Stream inputStream);

        /// <summary>
        /// Same shape as the other POSTs: session id in the query, body as a stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaConhecimentoDeTransporte?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaConhecimentoDeTransporte(string sessionId, Stream inputStream);

        /// <summary>
        /// A GET with only the session id.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaArvoreDeMapasDeCotacoes?sessionId={sessionId}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaArvoreDeMapasDeCotacoes(string sessionId);

        /// <summary>
        /// ano arrives as text; any range check is left to the service.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaMapasDeCotacoesDoAno?sessionId={sessionId}&ano={ano}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaMapasDeCotacoesDoAno(string sessionId, string ano);

        /// <summary>
        /// ano and mes both arrive as text, along with the session id.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaMapasDeCotacoesDoMes?sessionId={sessionId}&ano={ano}&mes={mes}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaMapasDeCotacoesDoMes(string sessionId, string ano, string mes);

        /// <summary>
        /// idMapa binds from the query variable of the same name.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ConsultaMapaDeCotacoes?sessionId={sessionId}&idMapa={idMapa}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ConsultaMapaDeCotacoes(string sessionId, string idMapa);

        /// <summary>
        /// Same POST shape as the other saves, under its own path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SalvaMapaDeCotacoes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO SalvaMapaDeCotacoes(string sessionId, Stream inputStream);

        /// <summary>
        /// Deletion by POST with a body, like ExcluiOrdemDeCompra.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ExcluiMapaDeCotacoes?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ExcluiMapaDeCotacoes(string sessionId, Stream inputStream);

        /// <summary>
        /// A POST under its own path; apart from the session, its whole input is the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "GeraOrdemDeCompra?sessionId={sessionId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO GeraOrdemDeCompra(string sessionId, Stream inputStream);

        /// <summary>
        /// dataInicial and dataFinal bind as text, as in ListaOrdensDeComprasDoPeriodo, and are
        /// null when omitted.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ListaComprasFrotas?sessionId={sessionId}&dataInicial={dataInicial}&dataFinal={dataFinal}", ResponseFormat = WebMessageFormat.Json)]
        ApiResponseDTO ListaComprasFrotas(string sessionId, string dataInicial, string dataFinal);
    }
}
