/*
 * Exposes packing-house operations as service endpoints that return ApiResponseDTO. Every method
 * first validates the session id, then opens a working unit for that session. Queries go through a
 * reader, and the result is serialized to JSON in Dados. Writes read a JSON body from the request
 * stream, load the business object by Id or create a new one when Id is 0, apply the DTO with
 * Atualiza, persist through a Repositorio with SubmitChanges and commit. Any exception inside the
 * try becomes IsSucesso false with the exception message, and FinalizeWork runs in finally. Writes
 * that touch stock chain movements, balance checks and accounting entries in one explicit
 * transaction, so their step order matters.
 */
using DataAccess.Context;
using DataAccess.Reader;
using DataTransfer.DTO;
using Infra.TypeExtension;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GerenteRuralDataServices.services
{
    /// <summary>
    /// Holds no fields: each call builds its own reader or Repositorio, and the only state shared
    /// across a call is what WorkingUnit keeps for the session passed to Init.
    /// </summary>
    public class PackingAPIService : IPackingAPIService
    {
        #region Packing Houses

        /// <summary>
        /// Returns all packing houses as a JSON string in Dados; nothing is written, so the catch
        /// block only reports the message.
        /// </summary>
        public ApiResponseDTO ListaPackingHouses(string sessionId)
        {
            // Runs before the try, so an exception from an invalid session leaves this method
            // instead of becoming an ApiResponseDTO, and FinalizeWork is not reached for it.
            SessionController.ValidateSession(sessionId);

            try
            {
                // Init has to come before any reader or Repositorio is created, and the finally
                // block pairs it with FinalizeWork on both success and failure.
                WorkingUnit.Init(sessionId);
                var packingHouses = new PackingHouseReader().ListaPackingHouses();
                // On success Dados carries the serialized list and Mensagem stays unset.
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(packingHouses), IsSucesso = true };
            }
            catch (Exception ex)
            {
                // The caller only sees the exception message; the stack and exception type are not
                // returned.
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Looks up one packing house by its numeric id, which arrives as text in the URL-style
        /// parameter.
        /// </summary>
        public ApiResponseDTO ConsultaPackingHouse(string sessionId, string idPacking)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                // idPacking is converted with the ToInt extension; what a non-numeric or null
                // value turns into depends on that extension.
                var packing = new PackingHouseReader().ConsultaPacking(idPacking.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(packing), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Embaladeiras

        /// <summary>
        /// Returns every registered packer (embaladeira) serialized in Dados.
        /// </summary>
        public ApiResponseDTO ListaEmbaladeiras(string sessionId)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var embaladeiras = new EmbaladeiraReader().ListaEmbaladeiras();
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(embaladeiras), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Creates or updates one packer from a JSON body, refusing the save when boxes already
        /// reference that packer.
        /// </summary>
        public ApiResponseDTO SalvaEmbaladeira(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                // The explicit transaction lets the catch block roll back everything written
                // through the working unit if any later step throws.
                WorkingUnit.StartTransaction();

                var repositorio = new Repositorio();

                // The whole request body is read as text and deserialized; a body that is not
                // valid JSON for EmbaladeiraDTO throws and ends in the rollback path.
                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<EmbaladeiraDTO>(stringData);

                // Id 0 means a new packer; any other Id must already exist, otherwise
                // ConsultaEmbaladeira's result is checked for null on the next line.
                var embaladeira = dto.Id == 0 ? new Domain.Packing.EmbaladeiraBO() : repositorio.Embaladeiras.ConsultaEmbaladeira(dto.Id);

                // Guards the update case: a nonzero Id that matches nothing stops here before any
                // write.
                if (embaladeira == null) throw new Exception("Embaladeira não encontrada!");

                // The DTO's values are copied onto the business object before the usage check, so
                // that check uses the Id the object holds after Atualiza.
                embaladeira.Atualiza(dto);

                // Any production pallet box linked to this packer blocks the save; a null list and
                // an empty list both let it through.
                var caixas = repositorio.PalletDaProducaoPacking.ListaCaixasDeEmbaladeira(embaladeira.Id);
                if (caixas != null && caixas.Count > 0) throw new Exception("Embaladeira(s) associada(s) a uma ordem de produção!");

                // Save marks the object in the repositorio, and SubmitChanges writes it; the
                // commit afterwards makes it permanent.
                repositorio.Embaladeiras.SalvaEmbaladeira(embaladeira);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                // Undoes writes made since StartTransaction, including a submitted save if a later
                // step failed.
                WorkingUnit.RollbackTransaction();
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Looks up one packer by id through the reader and returns it serialized.
        /// </summary>
        public ApiResponseDTO ConsultaEmbaladeira(string sessionId, string idEmbaladeira)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var embaladeira = new EmbaladeiraReader().ConsultaEmbaladeira(idEmbaladeira.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(embaladeira), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Deletes several packers given as a JSON array of ids, such as [3, 7], after checking
        /// that all exist and none is used by production boxes.
        /// </summary>
        public ApiResponseDTO ExcluiEmbaladeiras(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                // The body must be a JSON array of integers; a single number or an object fails to
                // deserialize and is reported as an error.
                var embaladeiras = JsonConvert.DeserializeObject<List<int>>(stringData);
                var embaladeirasBO = repositorio.Embaladeiras.ListaEmbaladeiras(embaladeiras);

                // Compares counts to detect missing ids: for [3, 7] where only packer 3 exists,
                // one object comes back against two ids, so the request fails before anything is
                // deleted.
                if (embaladeirasBO.Count != embaladeiras.Count)
                    throw new Exception("Embaladeiras não encontradas!");

                // The loaded business objects are handed to the repositorio with Associa before
                // the deletions run.
                repositorio.Associa(embaladeirasBO);

                // Each id is checked and deleted in turn, with SubmitChanges after each, so the
                // order of the list decides which deletions are already submitted when a packer in
                // use stops the loop.
                foreach (var embaladeira in embaladeiras)
                {
                    var caixas = repositorio.PalletDaProducaoPacking.ListaCaixasDeEmbaladeira(embaladeira);
                    if (caixas != null && caixas.Count > 0)
                        throw new Exception("Embaladeira(s) associada(s) a uma ordem de produção!");

                    repositorio.Embaladeiras.ExcluiEmbaladeira(embaladeira);
                    repositorio.SubmitChanges();
                }

                // The audit record is written only after every id has passed its check and been
                // deleted, and it stores the full id list.
                new BusinessObjects.service.TransacaoRealizadaService().Salva(sessionId, "CADASTRO DE EMBALADEIRAS", "EXCLUSÃO", embaladeiras);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists production per packer for the filter sent as JSON in the request body.
        /// </summary>
        public ApiResponseDTO ListaProducaoPorEmbaladeira(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                // The filter comes from the body instead of URL parameters, so all its criteria
                // travel as one FiltroDaProducaoPorEmbaladeiraDTO.
                var filtro = JsonConvert.DeserializeObject<FiltroDaProducaoPorEmbaladeiraDTO>(stringData);

                var producao = new ProducaoPorEmbaladeiraReader().ListaProducao(filtro);

                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(producao) };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Same flow as ListaProducaoPorEmbaladeira with the same filter type, but asks the reader
        /// for the reconciled production list.
        /// </summary>
        public ApiResponseDTO ListaProducaoConciliadaPorEmbaladeira(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var filtro = JsonConvert.DeserializeObject<FiltroDaProducaoPorEmbaladeiraDTO>(stringData);

                var producao = new ProducaoPorEmbaladeiraReader().ListaProducaoConciliada(filtro);

                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(producao) };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        #endregion

        #region Ordens de produção

        /// <summary>
        /// Creates or updates a production order from a JSON body and returns the order's
        /// Identificador.
        /// </summary>
        public ApiResponseDTO SalvaOrdemDeProducao(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<OrdemDeProducaoPackingDTO>(stringData);

                // Id 0 builds a new order; any other Id is loaded and must exist.
                var ordem = dto.Id == 0 ? new Domain.Packing.OrdemDeProducaoPackingBO() : repositorio.OrdemDeProducaoPacking.ConsultaOrdem(dto.Id);

                if (ordem == null) throw new Exception("Ordem não encontrada!");

                // Repositorio is assigned before Atualiza, giving the business object this same
                // repositorio while it applies the DTO.
                ordem.Repositorio = repositorio;

                ordem.Atualiza(dto);

                repositorio.OrdemDeProducaoPacking.SalvaOrdem(ordem);
                repositorio.SubmitChanges();

                // Commits whatever the working unit holds for this session after the order has
                // been submitted.
                WorkingUnit.CommitTransaction();

                // Identificador is read after SubmitChanges and serialized as the response payload
                // so the client learns which order was saved.
                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(ordem.Identificador) };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Returns production orders arranged as a tree, serialized as the reader builds it.
        /// </summary>
        public ApiResponseDTO ListaArvoreDeOrdensDeProducaoPacking(string sessionId)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var ordens = new OrdensDeProducaoPackingReader().ListaArvore();
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(ordens), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Lists production orders of one packing house; the next two methods narrow the same query
        /// by year and then by year and month.
        /// </summary>
        public ApiResponseDTO ListaOrdensDeProducaoPacking(string sessionId, string idPacking)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var ordens = new OrdensDeProducaoPackingReader().ListaOrdens(idPacking.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(ordens), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Both idPacking and ano arrive as text and are converted with ToInt before the reader is
        /// called.
        /// </summary>
        public ApiResponseDTO ListaOrdensDeProducaoAno(string sessionId, string idPacking, string ano)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var ordens = new OrdensDeProducaoPackingReader().ListaOrdens(idPacking.ToInt(), ano.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(ordens), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Adds the month to the packing-house and year filters; all three values are converted
        /// with ToInt.
        /// </summary>
        public ApiResponseDTO ListaOrdensDeProducaoMes(string sessionId, string idPacking, string ano, string mes)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var ordens = new OrdensDeProducaoPackingReader().ListaOrdens(idPacking.ToInt(), ano.ToInt(), mes.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(ordens), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Looks up one production order by id through the reader, which is a separate class from
        /// the repository used by the write methods.
        /// </summary>
        public ApiResponseDTO ConsultaOrdemDeProducao(string sessionId, string idOrdem)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var ordem = new OrdemDeProducaoPackingReader().ConsultaOrdem(idOrdem.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(ordem), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Deletes several production orders given as a JSON array of ids, after confirming all of
        /// them exist.
        /// </summary>
        public ApiResponseDTO ExcluiOrdensDeProducao(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var ordens = JsonConvert.DeserializeObject<List<int>>(stringData);
                var ordensBO = repositorio.OrdemDeProducaoPacking.ListaOrdens(ordens);

                // A count mismatch means at least one id was not found; for [10, 11, 12] with two
                // matches, nothing is deleted and the error is returned.
                if (ordensBO.Count != ordens.Count)
                    throw new Exception("Ordens de produção não encontradas!");

                // The loaded orders are handed to the repositorio with Associa before the bulk
                // deletion.
                repositorio.Associa(ordensBO);

                // All ids are deleted in one call and submitted once, unlike packers and technical
                // sheets, which are checked and deleted one by one.
                repositorio.OrdemDeProducaoPacking.ExcluiOrdens(ordens);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Entradas

        /// <summary>
        /// Records a raw-material entry and derives from it a stock movement and an accounting
        /// entry, all inside one transaction.
        /// </summary>
        public ApiResponseDTO SalvaEntrada(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                // The three saves below depend on each other, so the explicit transaction lets a
                // failure in any stage roll back the earlier ones.
                WorkingUnit.StartTransaction();

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<EntradaDeMateriaPrimaPackingDTO>(stringData);

                var entrada = dto.Id == 0 ? new Domain.Packing.EntradaDeMateriaPrimaPackingBO() : repositorio.EntradaDeMateriaPrimaPacking.ConsultaEntrada(dto.Id);

                if (entrada == null) throw new Exception("Entrada de matéria prima não encontrada!");

                // The entry gets the repositorio before Atualiza and keeps it for the movement and
                // accounting steps that follow.
                entrada.Repositorio = repositorio;

                entrada.Atualiza(dto);

                repositorio.EntradaDeMateriaPrimaPacking.SalvaEntrada(entrada);
                // The entry is submitted before the movement is generated, so
                // GeraMovimentoDeEstoque works from the saved entry.
                repositorio.SubmitChanges();

                // The stock movement is built from the entry and saved as the second stage.
                var movimento = entrada.GeraMovimentoDeEstoque();
                repositorio.MovimentosDeEstoque.SalvaMovimento(movimento);
                repositorio.SubmitChanges();

                // The accounting entry takes the saved movement as input, so this stage has to
                // follow the movement's SubmitChanges.
                var contabilizacao = entrada.ContabilizaEntradaEmEstoque(movimento);
                repositorio.LancamentosContabeis.Salva(contabilizacao);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                // Undoes the entry, the movement and the accounting entry together if any of them
                // failed.
                WorkingUnit.RollbackTransaction();
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes one raw-material entry along with the stock movements and accounting entries it
        /// produced, in dependency order.
        /// </summary>
        public ApiResponseDTO ExcluiEntrada(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                // The body is a single JSON number, for example 42, not an object or array.
                var entradaID = JsonConvert.DeserializeObject<int>(stringData);

                var entrada = repositorio.EntradaDeMateriaPrimaPacking.ConsultaEntrada(entradaID);

                // Stops before any deletion when the id matches no entry.
                if (entrada == null) throw new Exception("Entrada de matéria prima não encontrada!");

                entrada.Repositorio = repositorio;

                // Movements are found by an origin label plus the entry id; the label must match
                // the one used when the movements were created, or none are found.
                var movimentos = repositorio.MovimentosDeEstoque.ListaMovimentos("Matéria prima packing", entradaID);

                // With no movements the stock step is skipped entirely, including the balance
                // validation.
                if (movimentos.Any())
                {
                    repositorio.MovimentosDeEstoque.ExcluiMovimentos("Matéria prima packing", entradaID);
                    repositorio.SubmitChanges();
                    // Valida runs after the deletion is submitted, so it checks balances as they
                    // stand without these movements; an exception from it rolls back the whole
                    // request.
                    repositorio.SaldosDeEstoque.Valida(movimentos);
                }

                // The accounting entry is looked up by its own origin label and the entry id; null
                // means nothing was ever booked and this block is skipped.
                var contabilizacao = repositorio.LancamentosContabeis.Consulta("Entrada de matéria prima packing", entradaID);

                if (contabilizacao != null)
                {
                    contabilizacao.Repositorio = repositorio;

                    // The agricultural-year validation runs before the accounting entry is
                    // deleted, so a failure leaves it in place and triggers the rollback.
                    contabilizacao.ValidaAnoAgricola();

                    repositorio.LancamentosContabeis.Exclui(contabilizacao.Id);

                    // Linked IRPF records are removed only when IRPF is enabled and the entry's
                    // reference date is later than the closing date; an entry dated on or before
                    // the closing date keeps its IRPF record.
                    if (repositorio.ParametrosDeSistema.IsIrpfAtivado && contabilizacao.DataReferencia > repositorio.ParametrosDeSistema.DataDeEncerramentoIrpf)
                        repositorio.LancamentosIRPF.ExcluiLancamentoDaOrigem(contabilizacao.Id);
                }

                // One submit covers the accounting and IRPF deletions queued above.
                repositorio.SubmitChanges();

                // The entry itself goes last, after the movements and accounting records that
                // depend on it have been removed.
                repositorio.EntradaDeMateriaPrimaPacking.ExcluiEntrada(entradaID);
                repositorio.SubmitChanges();

                // The audit record stores the deleted entry's id.
                new BusinessObjects.service.TransacaoRealizadaService().Salva(sessionId, "ORDEM DE PRODUÇÃO PACKING", "EXCLUSÃO", entradaID);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Fichas técnicas

        /// <summary>
        /// Creates or updates a technical sheet from a JSON body and returns its Identificador.
        /// </summary>
        public ApiResponseDTO SalvaFichaTecnica(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<FichaTecnicaPackingDTO>(stringData);

                // Id 0 creates a new sheet; a nonzero Id must match a stored sheet or the null
                // check below stops the request.
                var ficha = dto.Id == 0 ? new Domain.Packing.FichaTecnicaPackingBO() : repositorio.FichasTecnicasPacking.ConsultaFicha(dto.Id);

                if (ficha == null) throw new Exception("Ficha técnica não encontrada!");

                // The sheet gets the repositorio before Atualiza applies the DTO.
                ficha.Repositorio = repositorio;

                ficha.Atualiza(dto);

                repositorio.FichasTecnicasPacking.SalvaFicha(ficha);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(ficha.Identificador) };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Returns every technical sheet serialized in Dados.
        /// </summary>
        public ApiResponseDTO ListaFichasTecnicas(string sessionId)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var fichas = new FichaTecnicaPackingReader().ListaFichasTecnicas();
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(fichas), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Lists the technical sheets of one product; idProduto is converted with ToInt.
        /// </summary>
        public ApiResponseDTO ListaFichasTecnicasPeloProduto(string sessionId, string idProduto)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var fichas = new FichaTecnicaPackingReader().ListaFichasTecnicasPeloProduto(idProduto.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(fichas), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Lists the technical sheets used by one production order.
        /// </summary>
        public ApiResponseDTO ListaFichasTecnicasDaOrdem(string sessionId, string idOrdem)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var fichas = new FichaTecnicaPackingReader().ListaFichasTecnicasDaOrdem(idOrdem.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(fichas), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Returns the single sheet found by id; the local name is plural, but it holds whatever
        /// ConsultaFichaTecnica returns.
        /// </summary>
        public ApiResponseDTO ConsultaFichaTecnica(string sessionId, string idFicha)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var fichas = new FichaTecnicaPackingReader().ConsultaFichaTecnica(idFicha.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(fichas), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Looks up sheets by their description text, passed as is without conversion.
        /// </summary>
        public ApiResponseDTO ConsultaFichaTecnicaPelaDescricao(string sessionId, string descricao)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var fichas = new FichaTecnicaPackingReader().ConsultaFichaTecnicaPelaDescricao(descricao);
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(fichas), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Deletes several technical sheets given as a JSON array of ids, refusing any sheet
        /// already used by a production order.
        /// </summary>
        public ApiResponseDTO ExcluiFichasTecnicas(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var fichas = JsonConvert.DeserializeObject<List<int>>(stringData);
                var fichasBO = repositorio.FichasTecnicasPacking.ListaFichas(fichas);

                // Every requested id must resolve to a stored sheet; one missing id fails the
                // whole request before any deletion.
                if (fichasBO.Count != fichas.Count)
                    throw new Exception("Fichas técnicas não encontradas!");

                // The loaded sheets are handed to the repositorio with Associa before the loop
                // deletes them.
                repositorio.Associa(fichasBO);

                // Each sheet is checked for production orders and then deleted and submitted
                // individually, so a sheet in use stops the loop at that position in the list.
                foreach (var ficha in fichas)
                {
                    var ordens = repositorio.OrdemDeProducaoPacking.OrdensDeFicha(ficha);
                    if (ordens != null && ordens.Count > 0) throw new Exception("Não é possível excluir fichas técnicas já utilizadas em ordens de produção!");

                    repositorio.FichasTecnicasPacking.ExcluiFicha(ficha);
                    repositorio.SubmitChanges();
                }

                // The audit record is written only when every sheet in the list was deleted.
                new BusinessObjects.service.TransacaoRealizadaService().Salva(sessionId, "CADASTRO DE FICHAS TÉCNICAS", "EXCLUSÃO", fichas);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Pallet de produção

        /// <summary>
        /// Saves the header fields of several production pallets from a JSON array, without
        /// touching boxes, stock or accounting.
        /// </summary>
        public ApiResponseDTO SalvaPalletsDaProducao(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dtos = JsonConvert.DeserializeObject<List<PalletDaProducaoPackingDTO>>(stringData);

                // Each pallet is loaded or created, updated and submitted on its own, so a missing
                // pallet later in the array stops processing at that point.
                foreach (var dto in dtos)
                {
                    var pallet = dto.Id == 0 ? new Domain.Packing.PalletDaProducaoPackingBO() : repositorio.PalletDaProducaoPacking.ConsultaPalletDaProducao(dto.Id);

                    if (pallet == null) throw new Exception("Pallet da produção não encontrado!");

                    pallet.Repositorio = repositorio;

                    pallet.Atualiza(dto);

                    // Only the header is saved here; the detailed save with boxes is done by
                    // SalvaPalletDaProducao.
                    repositorio.PalletDaProducaoPacking.SalvaPalletDaProducaoCabecalho(pallet);
                    repositorio.SubmitChanges();
                }

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Saves one production pallet with its boxes and rebuilds the stock movements and
        /// accounting entry of that pallet, all inside one transaction.
        /// </summary>
        public ApiResponseDTO SalvaPalletDaProducao(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<PalletDaProducaoPackingDTO>(stringData);

                var pallet = dto.Id == 0 ? new Domain.Packing.PalletDaProducaoPackingBO() : repositorio.PalletDaProducaoPacking.ConsultaPalletDaProducao(dto.Id);

                if (pallet == null) throw new Exception("Pallet da produção não encontrado!");

                pallet.Repositorio = repositorio;

                // Existem caixas no banco de dados que pertencem a outros pallets?
                var idsDasCaixas = dto.CaixasDetalhadas.Select(c => c.Id).ToList();
                // Only boxes that ListaCaixas finds are compared; for pallet 12 sending boxes 100
                // and 101, where box 101 is stored under pallet 15, the request is refused, while
                // boxes not yet stored pass.
                var caixasNoBanco = repositorio.PalletDaProducaoPacking.ListaCaixas(idsDasCaixas);
                if (caixasNoBanco.Any(c => c.IdPalletDaProducao != pallet.Id)) throw new Exception("Há caixas de outros pallets!");

                // The box count and volume are set before Atualiza: for 40 detailed boxes and a
                // technical-sheet weight of 13.5, Caixas is 40 and Volume is 540.
                pallet.Caixas = dto.CaixasDetalhadas.Count;
                pallet.Volume = dto.PesoDaFichaTecnica * dto.CaixasDetalhadas.Count;
                pallet.Atualiza(dto);

                // The detailed save covers the pallet together with its boxes, and is submitted
                // before the stock steps read the pallet.
                repositorio.PalletDaProducaoPacking.SalvaPalletDaProducaoDetalhado(pallet);
                repositorio.SubmitChanges();

                // The pallet's production order supplies the rules for consuming and producing
                // stock.
                var ordem = repositorio.OrdemDeProducaoPacking.ConsultaOrdem(pallet.IdOrdemDeProducao);
                ordem.Repositorio = repositorio;

                // Earlier movements and accounting for this pallet are removed first, so saving
                // the same pallet again replaces them instead of adding a second set.
                repositorio.MovimentosDeEstoque.ExcluiMovimentos("Pallet de produção packing", pallet.Id);
                repositorio.SubmitChanges();

                repositorio.LancamentosContabeis.Exclui("Pallet de produção packing", pallet.Id);
                repositorio.SubmitChanges();

                // Consumption of raw material for this pallet is saved as one movement.
                var baixaProduto = ordem.BaixaEstoqueDeMateriaPrima(pallet);
                repositorio.MovimentosDeEstoque.SalvaMovimento(baixaProduto);
                repositorio.SubmitChanges();

                // Validation follows the submit, so stock balances are checked with the new
                // consumption already applied; a failure rolls back everything.
                repositorio.SaldosDeEstoque.Valida(baixaProduto);

                // Packaging consumption can produce several movements, saved and then validated
                // the same way as the raw material.
                var baixasEmbalagem = ordem.BaixaEstoqueDeEmbalagens(pallet);
                repositorio.MovimentosDeEstoque.SalvaMovimentos(baixasEmbalagem);
                repositorio.SubmitChanges();

                repositorio.SaldosDeEstoque.Valida(baixasEmbalagem);

                // The cost passed on is the raw-material movement value plus the sum of the
                // packaging movement values: 500 plus packaging values of 30 and 20 gives 550.
                var custoUnitarioEstimado = baixaProduto.Valor + baixasEmbalagem.Sum(m => m.Valor);
                // The finished-product stock movement uses the pallet and that cost, and is saved
                // before the accounting step.
                var movimento = ordem.GeraEstoqueDeProdutoElaborado(pallet, custoUnitarioEstimado);
                repositorio.MovimentosDeEstoque.SalvaMovimento(movimento);
                repositorio.SubmitChanges();

                // The accounting entry is built from the pallet and all three kinds of movement,
                // which is why it comes last.
                var lancamento = ordem.ContabilizaProducao(pallet, movimento, baixaProduto, baixasEmbalagem);
                repositorio.LancamentosContabeis.Salva(lancamento);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(pallet.Identificador) };
            }
            catch (Exception ex)
            {
                // Undoes the pallet save, the removed and the new movements, and the accounting
                // changes together.
                WorkingUnit.RollbackTransaction();
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists the production pallets of one order.
        /// </summary>
        public ApiResponseDTO ListaPalletsDaProducao(string sessionId, string idOrdem)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var palletsDaProducao = new PalletDaProducaoPackingReader().ListaPalletsDaProducao(idOrdem.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(palletsDaProducao), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Returns one production pallet by id, serialized as the reader builds it.
        /// </summary>
        public ApiResponseDTO ConsultaPalletDaProducao(string sessionId, string idPallet)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var pallet = new PalletDaProducaoPackingReader().ConsultaPalletDaProducao(idPallet.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(pallet), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Asks the repository for numeroDeIds new box ids and returns them as a JSON array; the
        /// count arrives as text and is converted with ToInt.
        /// </summary>
        public ApiResponseDTO GeraIdsDeNovasCaixas(string sessionId, string numeroDeIds)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var repositorio = new Repositorio();
                var ids = repositorio.PalletDaProducaoPacking.GeraIdsDeNovasCaixas(numeroDeIds.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(ids), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Returns the highest pallet number found for one packing house.
        /// </summary>
        public ApiResponseDTO ConsultaMaiorNumeroDoPallet(string sessionId, string idPackingHouse)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var numero = new PalletDaProducaoPackingReader().ConsultaMaiorNumeroDoPallet(idPackingHouse.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(numero), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Empties each pallet in a JSON array: clears its boxes, zeroes its count and volume, and
        /// removes the stock and accounting records made for it.
        /// </summary>
        public ApiResponseDTO LimpaPalletsDaProducao(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dtos = JsonConvert.DeserializeObject<List<PalletDaProducaoPackingDTO>>(stringData);

                foreach (var dto in dtos)
                {
                    var pallet = dto.Id == 0 ? new Domain.Packing.PalletDaProducaoPackingBO() : repositorio.PalletDaProducaoPacking.ConsultaPalletDaProducao(dto.Id);

                    if (pallet == null) throw new Exception("Pallet da produção não encontrado!");

                    pallet.Repositorio = repositorio;

                    pallet.Atualiza(dto);

                    // The zeros are set after Atualiza, so they hold regardless of what the DTO
                    // carried for box count and volume.
                    pallet.Caixas = 0;
                    pallet.Volume = 0;

                    // The pallet's boxes are removed before the detailed save, which is then
                    // submitted with the zeroed values.
                    repositorio.PalletDaProducaoPacking.ExcluiCaixasDoPallet(pallet.Id);

                    repositorio.PalletDaProducaoPacking.SalvaPalletDaProducaoDetalhado(pallet);
                    repositorio.SubmitChanges();

                    var ordem = repositorio.OrdemDeProducaoPacking.ConsultaOrdem(pallet.IdOrdemDeProducao);
                    ordem.Repositorio = repositorio;

                    // The same origin label that SalvaPalletDaProducao uses is used here, so the
                    // movements and accounting entry built there are what gets removed.
                    repositorio.MovimentosDeEstoque.ExcluiMovimentos("Pallet de produção packing", pallet.Id);
                    repositorio.SubmitChanges();

                    repositorio.LancamentosContabeis.Exclui("Pallet de produção packing", pallet.Id);
                    repositorio.SubmitChanges();
                }

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Expedições

        /// <summary>
        /// Creates or updates a shipment from a JSON body and returns its Identificador.
        /// </summary>
        public ApiResponseDTO SalvaExpedicao(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<ExpedicaoPackingDTO>(stringData);

                // Id 0 creates a new shipment; any other Id must already exist.
                var expedicao = dto.Id == 0 ? new Domain.Packing.ExpedicaoPackingBO() : repositorio.ExpedicaoPacking.ConsultaExpedicao(dto.Id);

                if (expedicao == null) throw new Exception("Expedição não encontrada!");

                expedicao.Repositorio = repositorio;

                expedicao.Atualiza(dto);

                repositorio.ExpedicaoPacking.SalvaExpedicao(expedicao);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(expedicao.Identificador) };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Returns one shipment by id, serialized as the reader builds it.
        /// </summary>
        public ApiResponseDTO ConsultaExpedicao(string sessionId, string idExpedicao)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var expedicao = new ExpedicaoPackingReader().ConsultaExpedicao(idExpedicao.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(expedicao), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Confirmações de entrega

        /// <summary>
        /// Saves delivery confirmations from a JSON array and marks each confirmed pallet with its
        /// latest confirmation.
        /// </summary>
        public ApiResponseDTO SalvaConfirmacoesDeEntrega(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dtos = JsonConvert.DeserializeObject<List<ConfirmacaoDeEntregaPackingDTO>>(stringData);

                // Each confirmation is processed and submitted on its own, together with the
                // update to its pallet.
                foreach (var dto in dtos)
                {
                    var evento = dto.Id == 0 ? new Domain.Packing.ConfirmacaoDeEntregaPackingBO() : repositorio.ConfirmacaoDeEntregaPacking.ConsultaConfirmacaoDeEntrega(dto.Id);

                    if (evento == null) throw new Exception("Confirmação de entrega não encontrada!");

                    evento.Repositorio = repositorio;

                    evento.Atualiza(dto);

                    // The confirmation is submitted before the pallet is touched, so the pallet
                    // takes evento.Id as it stands after that save.
                    repositorio.ConfirmacaoDeEntregaPacking.SalvaConfirmacaoDeEntrega(evento);
                    repositorio.SubmitChanges();

                    // The pallet referenced by the confirmation receives the confirmation's id and
                    // date and time, and only its header is saved again.
                    var pallet = repositorio.PalletDaProducaoPacking.ConsultaPalletDaProducao(evento.IdPalletDaProducao);
                    pallet.IdUltimoEvento = evento.Id;
                    pallet.DataDaConfirmacao = evento.DataEHora;
                    repositorio.PalletDaProducaoPacking.SalvaPalletDaProducaoCabecalho(pallet);
                    repositorio.SubmitChanges();
                }

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Lists the delivery confirmations of one production order.
        /// </summary>
        public ApiResponseDTO ListaConfirmacoesDeEntrega(string sessionId, string idOrdem)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var eventos = new ConfirmacaoDeEntregaPackingReader().ListaConfirmacoesDeEntrega(idOrdem.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(eventos), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Descartes de matéria prima

        /// <summary>
        /// Creates or updates one raw-material discard from a JSON body and returns its
        /// Identificador.
        /// </summary>
        public ApiResponseDTO SalvaDescartes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<DescarteDeMateriaPrimaPackingDTO>(stringData);

                // Id 0 creates a new discard; any other Id must match a stored one.
                var descarte = dto.Id == 0 ? new Domain.Packing.DescarteDeMateriaPrimaPackingBO() : repositorio.DescarteDeMateriaPrimaPacking.ConsultaDescarte(dto.Id);

                if (descarte == null) throw new Exception("Descarte não encontrado!");

                descarte.Repositorio = repositorio;

                descarte.Atualiza(dto);

                repositorio.DescarteDeMateriaPrimaPacking.SalvaDescarte(descarte);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(descarte.Identificador) };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
        /// <summary>
        /// Returns the discards found for the given order id through the reader.
        /// </summary>
        public ApiResponseDTO ConsultaDescartes(string sessionId, string idOrdem)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                var eventos = new DescarteDeMateriaPrimaPackingReader().ConsultaDescarte(idOrdem.ToInt());
                return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(eventos), IsSucesso = true };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion

        #region Notas fiscais de saída

        /// <summary>
        /// Saves an order's outgoing invoice links and sets the shipping invoice of each confirmed
        /// pallet; the body is a production order DTO, not an invoice DTO.
        /// </summary>
        public ApiResponseDTO SalvaNota(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                var repositorio = new Repositorio();

                StreamReader streamReader = new StreamReader(inputStream);
                string stringData = streamReader.ReadToEnd();
                
                var dto = JsonConvert.DeserializeObject<OrdemDeProducaoPackingDTO>(stringData);

                var ordem = dto.Id == 0 ? new Domain.Packing.OrdemDeProducaoPackingBO() : repositorio.OrdemDeProducaoPacking.ConsultaOrdem(dto.Id);

                // A nonzero order Id that matches nothing stops the request before any write.
                if (ordem == null) throw new Exception("Ordem de produção não encontrada!");

                ordem.Repositorio = repositorio;

                ordem.Atualiza(dto);

                // Only the relation between the order and its outgoing invoices is saved here, not
                // the full order.
                repositorio.OrdemDeProducaoPacking.SalvaRelacaoNotasFiscaisDeSaida(ordem);
                repositorio.SubmitChanges();

                // The order's pallets are indexed by Id; pallets that are not listed in the DTO
                // keep their current invoice.
                var pallets = repositorio.PalletDaProducaoPacking.ListaPalletsDaOrdem(ordem.Id).ToDictionary(p => p.Id);

                foreach (var palletDTO in dto.PalletsConfirmados)
                {
                    // A confirmed pallet from the DTO that does not belong to this order fails the
                    // request.
                    if (!pallets.ContainsKey(palletDTO.Id))
                        throw new Exception("Pallet da produção não encontrado!");

                    var pallet = pallets[palletDTO.Id];

                    // A pallet whose NotaFiscalDeRemessa is null gets a null invoice id, which
                    // clears any link it had.
                    pallet.IdNotaFiscalDeRemessa = palletDTO.NotaFiscalDeRemessa?.Id;
                }

                // Every pallet of the order is saved in one call, whether or not the DTO changed
                // it.
                repositorio.PalletDaProducaoPacking.SalvaPalletsDaProducaoCabecalho(pallets.Values);
                repositorio.SubmitChanges();

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(ordem.Identificador) };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        #endregion
    }
}
