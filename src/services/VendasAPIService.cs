/*
 * Serves the sales operations: grain sale contracts, delivery confirmations, outgoing fiscal notes
 * with NFe transmission and DANFE output, operation natures, freights, sales orders, invoices,
 * MDFe and CTe documents, and tax lookups. Every method validates the session id, opens a
 * WorkingUnit for it and closes it with FinalizeWork in a finally block. Queries hand the request
 * to a Reader and return its result as JSON in ApiResponseDTO.Dados. Writes load or create a
 * business object from a Repositorio, give it that repository, update it, call SubmitChanges,
 * usually log a TransacaoRealizadaService entry, and commit. Most methods return exceptions as
 * IsSucesso false with the exception message.
 */
using BusinessObjects.service;
using Constants.VO;
using DataAccess.Cache;
using DataAccess.Context;
using DataAccess.Reader;
using DataTransfer.DTO;
using DataTransfer.Proxy;
using Domain;
using Domain.Administracao;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;
using Domain.Financeiro;
using Domain.IRPF;
using Domain.Vendas;
using GerenteRuralDataServices.localServices;
using Infra;
using Infra.NFe.Types.RetEnviNFe;
using Infra.TypeExtension;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GerenteRuralDataServices.services
{
	/// <summary>
	/// The class has no fields. Each call creates its own Repositorio, readers and service objects,
	/// so calls share only the static SessionController, WorkingUnit and CacheProvider state.
	/// </summary>
	public class VendasAPIService : IVendasAPIService
	{
		/// <summary>
		/// Returns the grain sale contracts of one agricultural year as JSON. The year id arrives
		/// as text and is converted with ToInt before the reader query.
		/// </summary>
		public ApiResponseDTO ListaContratosDoAno(string sessionId, string idAnoAgricola)
		{
			// Validation runs before the try. If it throws, the method leaves before
			// WorkingUnit.Init, and no FinalizeWork runs for a unit that was never opened.
			SessionController.ValidateSession(sessionId);
			try
			{
				// Init sits inside the try, so the finally pairs it with FinalizeWork even when
				// Init itself or the query throws.
				WorkingUnit.Init(sessionId);

				ContratosDeVendaDeGraosDTO contratos = new ContratosDeVendaDeGraosReader().ListaContratosDoAno(idAnoAgricola.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(contratos), IsSucesso = true };
			}
			catch(Exception ex)
			{
				// Any exception from the conversion, the reader or the serialization is reported
				// through Mensagem and not rethrown.
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Filters contracts by company, client, agricultural year and stock item. All four ids
		/// arrive as strings and are converted with ToInt in the order the reader takes them.
		/// </summary>
		public ApiResponseDTO ListaContratosDoCliente(string sessionId, string idEmpresa, string idCliente, string idAnoAgricola, string idItemDeEstoque)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				List<ContratoDeVendaDeGraosProxy> contratos = new ContratoDeVendaDeGraosReader().ListaContratos(idEmpresa.ToInt(), idCliente.ToInt(), idAnoAgricola.ToInt(), idItemDeEstoque.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(contratos), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// The parameter order differs from ListaContratosDoCliente: stock item, then client, then
		/// year. The reader receives them in that same order.
		/// </summary>
		public ApiResponseDTO ListaContratosComEntregaAutorizada(string sessionId, string idItemDeEstoque, string idCliente, string idAnoAgricola)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				List<ContratoDeVendaDeGraosProxy> contratos = new ContratoDeVendaDeGraosReader().ListaContratosComEntregaAutorizada(idItemDeEstoque.ToInt(), idCliente.ToInt(), idAnoAgricola.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(contratos), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists the contracts of one company and client pair. Both ids are converted from text
		/// with ToInt.
		/// </summary>
		public ApiResponseDTO ListaContratosDaEmpresaECliente(string sessionId, string idEmpresa, string idCliente)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				List<ContratoDeVendaDeGraosProxy> contratos = new ContratoDeVendaDeGraosReader().ListaContratosDaEmpresaECliente(idEmpresa.ToInt(), idCliente.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(contratos), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Reads the whole request body as JSON, deserializes it into a delivery-confirmation
		/// filter and passes it to the reader. The result DTO is serialized back into Dados.
		/// </summary>
		public ApiResponseDTO ListaConfirmacoesDeEntrega(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				// Json.NET returns null for an empty body, and that null filter is passed on to
				// the reader as it is.
				FiltroDeConfirmacoesDeEntregaDTO filtro = JsonConvert.DeserializeObject<FiltroDeConfirmacoesDeEntregaDTO>(json);

				ConfirmacoesDeEntregaDTO result = new ConfirmacoesDeEntregaReader().ListaConfirmacoes(filtro);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(result), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists outgoing fiscal notes. It uses the same body-as-filter pattern as the delivery
		/// confirmations: read the stream, deserialize the filter, query, serialize.
		/// </summary>
		public ApiResponseDTO ListaNotasFiscaisDeSaida(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				FiltroDeNotasFiscaisDeSaidaDTO filtro = JsonConvert.DeserializeObject<FiltroDeNotasFiscaisDeSaidaDTO>(json);

				NotasFiscaisDeSaidaDTO result = new NotasFiscaisDeSaidaReader().ListaNotas(filtro);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(result), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Saves an outgoing fiscal note and rebuilds everything derived from it in one
		/// transaction. For an existing note it first removes the accounting entries and stock
		/// movements of the previous save. It then loads or creates the note, may file a
		/// duplicate-change approval, and saves the note. Next it regenerates stock movements and
		/// accounting entries according to direction, return status and operation nature, and
		/// settles linked receivable forecasts. Finally it writes an audit entry and commits. The
		/// response returns the request DTO with the saved Id and TimeStamp.
		/// </summary>
		public ApiResponseDTO SalvaNotaFiscalDeSaida(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				// The transaction spans all the SubmitChanges calls below, so RollbackTransaction
				// in the catch undoes the intermediate submits together.
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();
				// The session user is used only when a duplicate-change approval is filed, as the
				// id of the requester.
				UsuarioDTO usuario = SessionController.GetSession(sessionId).Usuario;

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				NotaFiscalDeSaidaDTO notaDTO = JsonConvert.DeserializeObject<NotaFiscalDeSaidaDTO>(json);

				// Only an update has earlier entries to clear. The note's own accounting entry is
				// found by origin name and note id. When it exists, ValidaAnoAgricola runs before
				// the removal, so an entry that fails that check stops the save before anything is
				// deleted.
				if (notaDTO.Id > 0)
				{
					//Exclui lançamento indicado para atualização
					LancamentoContabilBO lancamentoDeNotaFiscal = repositorio.LancamentosContabeis.Consulta("Nota Fiscal de Saída", notaDTO.Id);
					if (lancamentoDeNotaFiscal != null)
					{
						lancamentoDeNotaFiscal.Repositorio = repositorio;
						lancamentoDeNotaFiscal.ValidaAnoAgricola();
						repositorio.LancamentosContabeis.Exclui("Nota Fiscal de Saída", notaDTO.Id);
					}

					// The stock write-off and direct-shipment entries are deleted without a lookup
					// or a year check. They are regenerated further down only when the new note
					// data calls for them.
					repositorio.LancamentosContabeis.Exclui("Baixa de Estoque NF Saída", notaDTO.Id);
					repositorio.LancamentosContabeis.Exclui("Embarque Direto NF Saída", notaDTO.Id);
				}

				// The old stock movements are deleted and submitted before the note is re-saved,
				// so the movements generated below replace those of the previous save instead of
				// adding to them.
				if (notaDTO.Id > 0)
				{
					//Exclui movimentos de estoque indicados para atualização
					repositorio.MovimentosDeEstoque.ExcluiMovimentos("Nota Fiscal de Saída", notaDTO.Id);
					repositorio.SubmitChanges();
				}

				// IdInscricaoEstadual is read with .Value. A request without it throws
				// InvalidOperationException, which the catch returns as a failed response.
				InscricaoEstadualBO inscricaoEstadual = repositorio.InscricoesEstaduais.Consulta(notaDTO.IdInscricaoEstadual.Value);
				if (inscricaoEstadual == null) throw new Exception("Inscrição estadual não encontrada!");
				// A new note (Id 0) under an inscription with automatic numbering gets the
				// inscription's last note number plus one, e.g. a last number of 1520 gives
				// "1521". Otherwise the number sent in the request is kept.
				inscricaoEstadual.Repositorio = repositorio;

				//Gera novo número da nota caso seja uma inclusão e que a inscrição estadual embarcadora seja gerida em sistema
				if (notaDTO.Id == 0 && inscricaoEstadual.IsNumeracaoAutomatica) notaDTO.NumeroNotaFiscal = (repositorio.NotasFiscaisDeSaida.ConsultaNumeroDaUltimaNota(inscricaoEstadual.Id) + 1).ToString();

				// Id 0 means insertion and starts from an empty business object. Any other id must
				// match an existing note, or the save aborts with "Nota fiscal não encontrada!".
				NotaFiscalDeSaidaBO notaFiscal = notaDTO.Id == 0 ? new NotaFiscalDeSaidaBO() : repositorio.NotasFiscaisDeSaida.Consulta(notaDTO.Id);
				if (notaFiscal == null) throw new Exception("Nota fiscal não encontrada!");
				// The repository is assigned before any method of the note is called, as this
				// class does for every business object it loads.
				notaFiscal.Repositorio = repositorio;

				// A duplicate-change request is not applied to the note here. It becomes an
				// approval record, and only one pending approval per note is allowed, checked by
				// operation code and note id.
				if (notaDTO.AlteracaoDeDuplicatas != null)
				{
					List<AprovacaoBO> aprovacoesPendentes = repositorio.Aprovacoes.ListaAprovacoesPendentes(OperacaoAAprovarVO.AlteracaoDeDuplicatasDeNFDeVenda.Codigo, notaFiscal.Id);
					if (aprovacoesPendentes.Any()) throw new Exception("Alteração de vencimento não permitida porque há outra solicitação pendente para o mesmo documento!");

					AprovacaoBuilder builder = new AprovacaoBuilder();
					// The approval is filed under the note's company and the requesting user, and
					// carries the requested changes as received.
					AprovacaoBO aprovacao = builder.GeraAlteracaoDeDuplicatasDeNFDeVenda(notaFiscal.IdEmpresa, usuario.Id, notaDTO.AlteracaoDeDuplicatas);
					repositorio.Aprovacoes.IncluiAprovacao(aprovacao);
					repositorio.SubmitChanges();
				}

				// Atualiza copies the DTO into the note, and Valida checks it before anything is
				// saved. A validation exception also rolls back the approval and the deletions
				// made above.
				notaFiscal.Atualiza(notaDTO);
				notaFiscal.Valida();
				repositorio.NotasFiscaisDeSaida.Salva(notaFiscal);
				// After this submit the note has the Id that the audit entry and the response use.
				repositorio.SubmitChanges();

				// Stock is touched only when at least one item names a storage location. IsSaida
				// picks the direction: an outgoing note creates exit movements, and any other note
				// creates entry movements.
				if (notaFiscal.ItensComIndicacaoDeLocalDeArmazenagem.Any())
				{
					if (notaFiscal.IsSaida)
					{
						//Gera movimento de estoque de saída
						List<MovimentoDeEstoqueBO> movimentosDeSaida = notaFiscal.GeraSaidasDeEstoque();
						repositorio.MovimentosDeEstoque.SalvaMovimentos(movimentosDeSaida);
						// The balance check on the next step runs after these movements are
						// submitted. An exception from it rolls back the whole save.
						repositorio.SubmitChanges();

						//Valida estoque
						repositorio.SaldosDeEstoque.Valida(movimentosDeSaida);

						// Return notes still move stock out, but they do not get the stock
						// write-off accounting entry.
						if (!notaFiscal.IsDevolucao)
						{
							//Gera lançamento de baixa de estoque
							LancamentoContabilBO lancamentoDeBaixaDeEstoque = notaFiscal.ContabilizaSaidasDeEstoque();
							repositorio.LancamentosContabeis.Salva(lancamentoDeBaixaDeEstoque);
							repositorio.SubmitChanges();
						}
					}
					else
					{
						//Gera movimento de estoque de entrada
						List<MovimentoDeEstoqueBO> movimentosDeEntrada = notaFiscal.GeraEntradasEmEstoque();
						// Entry-direction notes add stock and then always book a reversal entry,
						// with no return or nature check in this branch.
						repositorio.MovimentosDeEstoque.SalvaMovimentos(movimentosDeEntrada);
						repositorio.SubmitChanges();

						//Gera lançamento de reversão de estoque
						LancamentoContabilBO lancamentoDeReversao = notaFiscal.ContabilizaEntradasEmEstoque();
						repositorio.LancamentosContabeis.Salva(lancamentoDeReversao);
						repositorio.SubmitChanges();
					}
				}

				//Gera lançamento de embarque direto
				if (notaFiscal.NaturezaDeOperacao.IsContabilizavel && notaFiscal.ItensComIndicacaoDeLavouraDeOrigem.Any())
				{
					// Direct-shipment entries need an accountable operation nature and at least
					// one item with an origin crop. Outgoing notes book the shipment, and other
					// notes book its return.
					if (notaFiscal.IsSaida)
					{
						LancamentoContabilBO lancamento = notaFiscal.ContabilizaEmbarqueDireto();
						repositorio.LancamentosContabeis.Salva(lancamento);
						repositorio.SubmitChanges();
					}
					else
					{
						LancamentoContabilBO lancamento = notaFiscal.ContabilizaDevolucaoDeEmbarqueDireto();
						repositorio.LancamentosContabeis.Salva(lancamento);
						repositorio.SubmitChanges();
					}
				}

				// Sales accounting covers outgoing notes only. Every other note goes to the
				// entry-of-goods branch.
				if (notaFiscal.IsSaida)
				{
					// The parameter enables consolidated mode only when its value is 1. Any other
					// value, 0 included, leaves it off.
					bool modoConsolidado = repositorio.ParametrosDeSistema.ValorDeParametroAsInt("MODO_CONTABILIZACAO_VENDAS_COM_FATURAMENTO_CONSOLIDADO") == 1; //1=SIM; 0=NÃO

					//Gera lançamento de venda
					if (notaFiscal.NaturezaDeOperacao.IsContabilizavel && (notaFiscal.IsNotaFiscalFatura || modoConsolidado) && !notaFiscal.IsDevolucao)
					{
						// A sale entry needs an accountable nature, a note that is not a return,
						// and either an invoice-type note or consolidated mode. For example, a
						// note that is not invoice-type gets no sale entry with the parameter at
						// 0, but gets one with the parameter at 1.
						LancamentoContabilBO lancamento = notaFiscal.ContabilizaVenda();
						repositorio.LancamentosContabeis.Salva(lancamento);
						repositorio.SubmitChanges();
					}
					//Gera lançamento de reversão de venda (devolução de venda e de compra de terceiros)
					else if (notaFiscal.IsDevolucao && !notaFiscal.IsDevolucaoDeAtivoImobilizado && (notaFiscal.NaturezaDeOperacao.IsContabilizavel || notaFiscal.ItensComIndicacaoDeLocalDeArmazenagem.Any()))
					{
						// This runs only when the sale branch was skipped. A return that is not of
						// fixed assets, and has an accountable nature or a stock-located item,
						// books its reversal through ContabilizaDevolucaoDeCompra.
						LancamentoContabilBO lancamento = notaFiscal.ContabilizaDevolucaoDeCompra();
						repositorio.LancamentosContabeis.Salva(lancamento);
						repositorio.SubmitChanges();
					}
				}
				else
				{
					//Gera lançamento de entrada de mercadoria
					if (notaFiscal.IsEntrada && notaFiscal.NaturezaDeOperacao.IsContabilizavel)
					{
						// In this branch IsSaida is false, and the entry is booked only when
						// IsEntrada is true and the nature is accountable.
						LancamentoContabilBO lancamento = notaFiscal.ContabilizaEntradas();
						repositorio.LancamentosContabeis.Salva(lancamento);
						repositorio.SubmitChanges();
					}
				}

				// Only duplicates that reference a forecast and state how to settle it take part.
				// A null Duplicatas list gives an empty selection, and the whole settlement block
				// is skipped.
				List<NotaFiscalDeSaidaDTO.DuplicataDTO> duplicatas = notaDTO.Duplicatas == null ? new List<NotaFiscalDeSaidaDTO.DuplicataDTO>() : notaDTO.Duplicatas.Where(d => d.IdPrevisao.HasValue && d.FormaDeBaixaDaPrevisao != null).ToList();
				// Distinct ids let one query load each forecast once, even when several duplicates
				// point to it.
				List<int> idsDasPrevisoesInformadas = duplicatas.Select(d => d.IdPrevisao.Value).Distinct().ToList();
				List<int> idsDasPrevisoesIndicadasParaBaixa = new List<int>();

				if (idsDasPrevisoesInformadas.Any())
				{
					// Loaded forecasts are indexed by Id. Settled forecasts are removed from the
					// dictionary, so it ends up holding exactly the forecasts to be saved back.
					Dictionary<int, ContaAReceberBO> dicionarioDeContas = repositorio.ContasAReceber.Lista(idsDasPrevisoesInformadas).ToDictionary(p => p.Id);

					foreach (NotaFiscalDeSaidaDTO.DuplicataDTO duplicata in duplicatas)
					{
						// This error is thrown for a referenced forecast that was not loaded, and
						// also for one already removed by an earlier duplicate in this loop.
						if (!dicionarioDeContas.ContainsKey(duplicata.IdPrevisao.Value)) throw new Exception(string.Format("Previsão {0} não encontrada!", duplicata.IdPrevisao.Value));
						ContaAReceberBO previsao = dicionarioDeContas[duplicata.IdPrevisao.Value];
						// A forecast of type "Titulo" has already been converted and cannot be
						// settled from a note.
						if (previsao.Tipo == "Titulo") throw new Exception(string.Format("A previsão {0} não poderá ser baixada por já foi convertida em título!", duplicata.IdPrevisao.Value));

						// "Excluir" marks the forecast for deletion whatever its value. A
						// settlement mode other than the two handled leaves the forecast unchanged
						// in the dictionary, so it is saved back as it was.
						if (duplicata.FormaDeBaixaDaPrevisao == "Excluir")
						{
							idsDasPrevisoesIndicadasParaBaixa.Add(previsao.Id);
							dicionarioDeContas.Remove(duplicata.IdPrevisao.Value);
						}
						else if (duplicata.FormaDeBaixaDaPrevisao == "Atualizar o valor")
						{
							// The duplicate value is subtracted from the principal, and this adds
							// up across duplicates. For example, a principal of 1000 with a 400
							// duplicate leaves 600 and is saved. A second duplicate of 700 on the
							// same forecast brings it to -100, so it is deleted instead.
							previsao.ValorPrincipal -= duplicata.Valor;

							if (previsao.ValorPrincipal <= 0)
							{
								idsDasPrevisoesIndicadasParaBaixa.Add(previsao.Id);
								dicionarioDeContas.Remove(duplicata.IdPrevisao.Value);
							}
						}
					}

					// Deletions are issued first and the remaining forecasts, with their reduced
					// principals, are saved after them. One submit then persists both.
					if (idsDasPrevisoesIndicadasParaBaixa.Any()) repositorio.ContasAReceber.Exclui(idsDasPrevisoesIndicadasParaBaixa.Distinct());
					if (dicionarioDeContas.Values.Any()) repositorio.ContasAReceber.Salva(dicionarioDeContas.Values);

					repositorio.SubmitChanges();
				}

				// The operation label comes from the request's Id, which still holds the value
				// from before the save.
				string operacao = notaDTO.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO";
				new TransacaoRealizadaService().Salva(sessionId, "NOTAS FISCAIS DE SAÍDA", operacao, notaFiscal.Id);

				WorkingUnit.CommitTransaction();

				// For an insertion the returned Id changes from 0 to the new one. Any number
				// generated above is already in the DTO.
				notaDTO.Id = notaFiscal.Id;
				notaDTO.TimeStamp = notaFiscal.TimeStamp;

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(notaDTO) };
			}
			catch(Exception ex)
			{
				// Rollback undoes every submit made since StartTransaction, including the deletion
				// of the earlier entries and movements.
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Files an approval request for a sale to a defaulting client and sells nothing here. At
		/// most one pending request per origin document is allowed, checked with the
		/// VendaAInadimplente operation code and dto.IdOrigem. No audit entry is written, and the
		/// response carries no data.
		/// </summary>
		public ApiResponseDTO SalvaSolicitacaoDeVendaAInadimplente(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();
				UsuarioDTO usuario = SessionController.GetSession(sessionId).Usuario;

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				VendaAInadimplenteDTO dto = JsonConvert.DeserializeObject<VendaAInadimplenteDTO>(json);

				List<AprovacaoBO> aprovacoesPendentes = repositorio.Aprovacoes.ListaAprovacoesPendentes(OperacaoAAprovarVO.VendaAInadimplente.Codigo, dto.IdOrigem);
				if (aprovacoesPendentes.Any()) throw new Exception("Há outra solicitação pendente para o mesmo documento!");

				AprovacaoBuilder builder = new AprovacaoBuilder();
				// The request records the session user's id as requester.
				AprovacaoBO aprovacao = builder.GeraSolicitacaoDeVendaAInadimplente(usuario.Id, dto);
				repositorio.Aprovacoes.IncluiAprovacao(aprovacao);
				repositorio.SubmitChanges();

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Runs the full item report of outgoing notes for the filter sent in the body and returns
		/// the report DTO as JSON.
		/// </summary>
		public ApiResponseDTO RelatorioDeItens(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				FiltroDoRelatorioDeItensDeNotasFiscaisDeSaidaDTO filtro = JsonConvert.DeserializeObject<FiltroDoRelatorioDeItensDeNotasFiscaisDeSaidaDTO>(json);

				RelatorioDeItensDeNotasFiscaisDeSaidaDTO dto = new RelatorioDeItensDeNotasFiscaisDeSaidaReader().QueryRelatorioCompleto(filtro);

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(dto) };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Read-only lookup. It returns the note as built by the reader, not the business object
		/// that the save path loads.
		/// </summary>
		public ApiResponseDTO ConsultaNotaFiscalDeSaida(string sessionId, string idNota)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				NotaFiscalDeSaidaDTO notaFiscal = new NotaFiscalDeSaidaReader().Consulta(idNota.ToInt());

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(notaFiscal) };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Records on the note a cancellation event received in the body. The note's
		/// RegistraCancelamentoDeNFe decides what changes. Then come the save, an audit entry with
		/// a fixed description, and the commit.
		/// </summary>
		public ApiResponseDTO RegistraCancelamentoDeNFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();
				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				NotaFiscalDeSaidaDTO.EventoDTO evento = JsonConvert.DeserializeObject<NotaFiscalDeSaidaDTO.EventoDTO>(json);

				// The event's IdNota selects the note. An unknown id aborts before any change.
				NotaFiscalDeSaidaBO notaFiscal = repositorio.NotasFiscaisDeSaida.Consulta(evento.IdNota);
				if (notaFiscal == null) throw new Exception("Nota fiscal não encontrada!");
				notaFiscal.Repositorio = repositorio;

				notaFiscal.RegistraCancelamentoDeNFe(evento);
				repositorio.NotasFiscaisDeSaida.Salva(notaFiscal);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "NOTAS FISCAIS DE SAÍDA", "ALTERAÇÃO", evento.IdNota, "Registrou cancelamento de NFe");

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Builds the NFe XML for sending and saves nothing, so no transaction is started. The body
		/// is only the note id as a JSON number. The XML string is serialized again, so Dados holds
		/// a JSON string literal.
		/// </summary>
		public ApiResponseDTO GeraXmlDeNFeDeSaidaEnvio(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idNota = JsonConvert.DeserializeObject<int>(json);

				NotaFiscalDeSaidaBO notaFiscal = repositorio.NotasFiscaisDeSaida.Consulta(idNota);
				if (notaFiscal == null) throw new Exception("Nota fiscal não encontrada!");
				notaFiscal.Repositorio = repositorio;

				string cpfOuCnpjDoContabilista = null;
				// An accountant's CPF or CNPJ is added when the AUTORIZAR_CONTABILISTA_NFE
				// parameter is on or the issuer's inscription is in state BA. Only BA requires an
				// accountant: with the parameter on elsewhere and no accountant registered, null
				// is passed on.
				if (repositorio.ParametrosDeSistema.ValorDeParametroAsBool("AUTORIZAR_CONTABILISTA_NFE") || notaFiscal.InscricaoEstadual.Endereco.Municipio.Estado.Sigla == "BA")
				{
					List<ContabilistaBO> contabilistas = repositorio.Contabilistas.ListaContabilistas();
					if (!contabilistas.Any() && notaFiscal.InscricaoEstadual.Endereco.Municipio.Estado.Sigla == "BA") throw new Exception("Contabilista responsável não cadastado!");

					ContabilistaBO primeiroDaLista = contabilistas.FirstOrDefault();
					// The first listed accountant is used. Its CNPJ wins when not blank, else its
					// CPF is used. With an empty list, both ?. accesses give null.
					cpfOuCnpjDoContabilista = !string.IsNullOrWhiteSpace(primeiroDaLista?.Cnpj) ? primeiroDaLista.Cnpj : primeiroDaLista?.Cpf;
				}

				// The component is initialized with the issuing company and inscription before the
				// note is loaded, and GeraXml then works from what CarregaNota loaded.
				NFeService service = new NFeService(repositorio);
				service.InicializaComponente(notaFiscal.Empresa, notaFiscal.InscricaoEstadual);
				service.CarregaNota(notaFiscal, cpfOuCnpjDoContabilista);

				string xml = service.GeraXml();

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(xml) };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Sends previously generated NFe XML to the tax authority and records the outcome on the
		/// note. The envelope gives the note id and the XML text. Batch or note rejections still
		/// return IsSucesso true at API level, and the tax outcome travels in the RetornoSefazDTO
		/// payload. Only exceptions give IsSucesso false.
		/// </summary>
		public ApiResponseDTO TransmiteNFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();
				RetornoSefazDTO retornoSefaz = new RetornoSefazDTO();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				EnvelopeArquivoXmlDTO envelope = JsonConvert.DeserializeObject<EnvelopeArquivoXmlDTO>(json);

				NotaFiscalDeSaidaBO notaFiscal = repositorio.NotasFiscaisDeSaida.Consulta(envelope.Id);
				if (notaFiscal == null) throw new Exception("Nota fiscal não encontrada!");
				notaFiscal.Repositorio = repositorio;
				// The checks below run in order, and the first one that fails aborts before
				// anything is sent: not already sent, not authorized or cancelled, issue-date
				// limit, IBS/CBS, inscription, tax regime, client address.
				if (notaFiscal.SituacaoNFe == "Enviada") throw new Exception("Nota já transmitida!");
				// The situation is lower-cased into the message, e.g. "Autorizada" gives "Operação
				// não permitida para nota autorizada!".
				if (new List<string> { "Autorizada", "Cancelada" }.Contains(notaFiscal.SituacaoNFe)) throw new Exception("Operação não permitida para nota " + notaFiscal.SituacaoNFe.ToLower() + "!");
				if (notaFiscal.DataDeEmissao.Date.DiferencaEmDias(DateTime.Today) > 7) throw new Exception("Operação não permitida para notas com data de emissão anterior a 7 dias!");
				// With the IBS_CBS_HABILITADO_NFE parameter on, a single item without IbsCbs
				// blocks the transmission.
				if (repositorio.ParametrosDeSistema.ValorDeParametroAsBool("IBS_CBS_HABILITADO_NFE") && notaFiscal.Itens.Any(i => i.IbsCbs == null)) throw new Exception("IBS/CBS não informado!");
				// A missing inscription id and an inscription that cannot be loaded are checked
				// separately, so each gets its own message.
				if (!notaFiscal.IdInscricaoEstadual.HasValue) throw new Exception("Inscrição estadual do emitente não informada!");
				if (notaFiscal.InscricaoEstadual == null) throw new Exception("Inscrição estadual do emitente não encontrada!");
				if (!notaFiscal.InscricaoEstadual.IsEmissaoDeNFeHabilitada) throw new Exception("Inscrição estadual não habilitada para emissão de NFe!");
				if (notaFiscal.Empresa.CodigoRegimeTributario == RegimeTributarioVO.NaoDefinido.Codigo) throw new Exception("Regime tributário do emitente não definido!");
				if (string.IsNullOrEmpty(notaFiscal.Cliente.Numero)) throw new Exception("Endereço do cliente não contém o número!");
				if (string.IsNullOrEmpty(notaFiscal.Cliente.Bairro)) throw new Exception("Bairro do destinatário não informado!");

				NFeService service = new NFeService(repositorio);
				service.InicializaComponente(notaFiscal.Empresa, notaFiscal.InscricaoEstadual);

				TRetEnviNFe result = service.TransmiteNFe(envelope.ArquivoXml);

				// Any batch status other than "104" means no note protocol is handled. The
				// transaction is rolled back explicitly, nothing is recorded on the note, and the
				// status and reason go back inside the payload.
				if (result.cStat != "104")
				{
					retornoSefaz.IsSucesso = false;
					retornoSefaz.CStat = result.cStat;
					retornoSefaz.XMotivo = result.xMotivo;

					WorkingUnit.RollbackTransaction();

					return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(retornoSefaz), IsSucesso = true };
				}

				// After "104", result.Item is read as the protocol, and its note-level status in
				// infProt decides what is recorded.
				TProtNFe protocolo = result.Item as TProtNFe;

				switch (protocolo.infProt.cStat)
				{
					// "100" is the case handled as authorization. The generated XML is fetched
					// back by access key and stored with the protocol number as an authorization
					// event. The XML and key are also returned.
					case "100":
						string xmlDoGerador = service.ConsultaXml(protocolo.infProt.chNFe);
						NotaFiscalDeSaidaDTO.EventoDTO eventoNFe = new NotaFiscalDeSaidaDTO.EventoDTO { ArquivoXml = xmlDoGerador, ChaveDeAcesso = protocolo.infProt.chNFe, CodigoSituacao = protocolo.infProt.cStat, DataEHora = DateTime.Now, IdNota = notaFiscal.Id, NomeEvento = protocolo.infProt.xMotivo, NumeroProtocolo = protocolo.infProt.nProt };

						notaFiscal.RegistraAutorizacaoDeUsoDeNFe(eventoNFe);

						repositorio.NotasFiscaisDeSaida.Salva(notaFiscal);
						repositorio.SubmitChanges();

						new TransacaoRealizadaService().Salva(sessionId, "NOTAS FISCAIS DE SAÍDA", "ALTERAÇÃO", notaFiscal.Id, "Registrou autorização de uso de NFe");

						retornoSefaz.IsSucesso = true;
						retornoSefaz.CStat = protocolo.infProt.cStat;
						retornoSefaz.XMotivo = protocolo.infProt.xMotivo;
						retornoSefaz.ChaveDeAcesso = protocolo.infProt.chNFe;
						retornoSefaz.ArquivoXml = xmlDoGerador;
						break;
					// Every other note-level status is recorded as a rejection event, without XML
					// or access key, and returned with IsSucesso false in the payload.
					default:
						NotaFiscalDeSaidaDTO.EventoDTO eventoDeRejeicao = new NotaFiscalDeSaidaDTO.EventoDTO { CodigoSituacao = protocolo.infProt.cStat, DataEHora = DateTime.Now, IdNota = notaFiscal.Id, NomeEvento = protocolo.infProt.xMotivo, NumeroProtocolo = protocolo.infProt.nProt };
						notaFiscal.RegistraRejeicaoDeNFe(eventoDeRejeicao);
						repositorio.NotasFiscaisDeSaida.Salva(notaFiscal);
						repositorio.SubmitChanges();

						new TransacaoRealizadaService().Salva(sessionId, "NOTAS FISCAIS DE SAÍDA", "ALTERAÇÃO", notaFiscal.Id, "Registrou rejeição de NFe");

						retornoSefaz.IsSucesso = false;
						retornoSefaz.CStat = protocolo.infProt.cStat;
						retornoSefaz.XMotivo = protocolo.infProt.xMotivo;
						break;
				}

				// Both the authorization path and the rejection path reach this commit.
				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(retornoSefaz), IsSucesso = true };
			}
			catch (Exception ex)
			{
				// An exception from the checks, the transmission or the recording rolls back
				// anything submitted so far.
				WorkingUnit.RollbackTransaction();
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Renders a DANFE preview from XML generated from the note's current data. It skips the
		/// transmission checks and passes no accountant document. The bytes go back in
		/// DadosAsByteArray, not as JSON.
		/// </summary>
		public ApiResponseDTO GeraDanfePreview(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idNota = JsonConvert.DeserializeObject<int>(json);

				NotaFiscalDeSaidaBO notaFiscal = repositorio.NotasFiscaisDeSaida.Consulta(idNota);
				if (notaFiscal == null) throw new Exception("Nota fiscal não encontrada!");
				notaFiscal.Repositorio = repositorio;

				NFeService service = new NFeService(repositorio);
				service.InicializaComponente(notaFiscal.Empresa, notaFiscal.InscricaoEstadual);
				service.CarregaNota(notaFiscal, null);

				string arquivoXmlDaNota = service.GeraXml();

				byte[] danfe = service.GeraDanfePreview(arquivoXmlDaNota, notaFiscal.Empresa.Logotipo);

				return new ApiResponseDTO { IsSucesso = true, DadosAsByteArray = danfe };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Renders the final DANFE from the XML stored for the note, so it is allowed only once the
		/// note is authorized or cancelled. A null situation and any other situation get separate
		/// messages.
		/// </summary>
		public ApiResponseDTO GeraDanfe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idNota = JsonConvert.DeserializeObject<int>(json);

				NotaFiscalDeSaidaBO notaFiscal = repositorio.NotasFiscaisDeSaida.Consulta(idNota);
				if (notaFiscal == null) throw new Exception("Nota fiscal não encontrada!");
				notaFiscal.Repositorio = repositorio;
				if (notaFiscal.SituacaoNFe == null) throw new Exception("Operação não permitida para nota não transmitida!");
				if (!new List<string> { "Autorizada", "Cancelada" }.Contains(notaFiscal.SituacaoNFe)) throw new Exception("Operação não permitida para esta nota!");

				// The stored XML is read through NotaFiscalDeSaidaReader and not regenerated.
				// CarregaNota is still called on the service before rendering.
				string arquivoXmlDaNota = new NotaFiscalDeSaidaReader().ConsultaArquivoXml(notaFiscal.Id);
				if (arquivoXmlDaNota == null) throw new Exception("Arquivo xml da nota fiscal não encontrado!");

				NFeService service = new NFeService(repositorio);
				service.InicializaComponente(notaFiscal.Empresa, notaFiscal.InscricaoEstadual);
				service.CarregaNota(notaFiscal, null);

				byte[] bytes = service.GeraDanfe(arquivoXmlDaNota, notaFiscal.Empresa.Logotipo);

				return new ApiResponseDTO { IsSucesso = true, DadosAsByteArray = bytes };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Session validation sits inside the try here, so whatever it throws is returned as a
		/// failed response. Both dates come as strings, and ToDateTime's nullable result is read
		/// with .Value, which throws when the conversion gives null.
		/// </summary>
		public ApiResponseDTO RelatorioDeVendas(string sessionId, string dataInicial, string dataFinal)
		{
			try
			{
				SessionController.ValidateSession(sessionId);
				WorkingUnit.Init(sessionId);

				RelatorioDeVendasDTO relatorio = new RelatorioDeVendasReader().Consulta(dataInicial.ToDateTime().Value, dataFinal.ToDateTime().Value);

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(relatorio) };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Returns every operation nature the reader lists, serialized as JSON.
		/// </summary>
		public ApiResponseDTO ListaNaturezasDeOperacoes(string sessionId)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				List<NaturezaDeOperacaoDTO> lista = new NaturezaDeOperacaoReader().Lista();

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(lista), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Looks up one operation nature by its id, converted from text with ToInt.
		/// </summary>
		public ApiResponseDTO ConsultaNaturezaDeOperacao(string sessionId, string idNatureza)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				NaturezaDeOperacaoDTO dto = new NaturezaDeOperacaoReader().Consulta(idNatureza.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(dto), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Inserts (Id 0) or updates an operation nature, and returns its Identificador rather than
		/// the whole DTO. The audit label is chosen from the request's Id, so a new record is
		/// logged as INCLUSÃO with the id assigned at submit.
		/// </summary>
		public ApiResponseDTO SalvaNaturezaDeOperacao(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				NaturezaDeOperacaoDTO naturezaDTO = JsonConvert.DeserializeObject<NaturezaDeOperacaoDTO>(json);
				NaturezaDeOperacaoBO natureza = naturezaDTO.Id == 0 ? new NaturezaDeOperacaoBO() : repositorio.NaturezasDeOperacoes.Consulta(naturezaDTO.Id);
				if (natureza == null) throw new Exception("Natureza de operação não encontrada!");

				natureza.Atualiza(naturezaDTO);

				repositorio.NaturezasDeOperacoes.Salva(natureza);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "NATUREZAS DE OPERAÇÕES", naturezaDTO.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO", natureza.Id);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(natureza.Identificador) };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Deletes by the bare id in the body. Unlike the save path, the record is not loaded
		/// before Exclui is called.
		/// </summary>
		public ApiResponseDTO ExcluiNaturezaDeOperacao(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idDaNatureza = JsonConvert.DeserializeObject<int>(json);

				repositorio.NaturezasDeOperacoes.Exclui(idDaNatureza);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "NATUREZAS DE OPERAÇÕES", "EXCLUSÃO", idDaNatureza);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Both flags come as strings converted by ToBool. They choose whether freights still to be
		/// settled, already settled, or both are listed.
		/// </summary>
		public ApiResponseDTO ListaFretesDeVendas(string sessionId, string incluirFretesALiquidar, string incluirFretesLiquidados)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				FretesDeVendasDTO fretesDTO = new FretesDeVendasReader().ListaFretes(incluirFretesALiquidar.ToBool(), incluirFretesLiquidados.ToBool());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(fretesDTO), IsSucesso = true };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists only the freights whose ids arrive as a JSON array of integers.
		/// </summary>
		public ApiResponseDTO ListaFretesDeVendasIdentificados(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				List<int> idsDosFretes = JsonConvert.DeserializeObject<List<int>>(json);

				FretesDeVendasDTO fretesDTO = new FretesDeVendasReader().ListaFretes(idsDosFretes);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(fretesDTO), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists sales orders for the filter in the body.
		/// </summary>
		public ApiResponseDTO ListaPedidosDeVenda(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				FiltroDePedidosDeVendaDTO filtro = JsonConvert.DeserializeObject<FiltroDePedidosDeVendaDTO>(json);

				PedidosDeVendaDTO dto = new PedidosDeVendaReader().ListaPedidosDeVenda(filtro);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(dto), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists sales grouped by order for the filter in the body.
		/// </summary>
		public ApiResponseDTO ListaVendasPorPedido(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				FiltroDeVendasPorPedidoDTO filtro = JsonConvert.DeserializeObject<FiltroDeVendasPorPedidoDTO>(json);

				VendasPorPedidoDTO dto = new VendasPorPedidoReader().ListaVendasPorPedido(filtro);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(dto), IsSucesso = true };
			}
			catch(Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Looks up one sales order by its id, converted from text.
		/// </summary>
		public ApiResponseDTO ConsultaPedidoDeVenda(string sessionId, string idPedido)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				PedidoDeVendaDTO dto = new PedidoDeVendaReader().ConsultaPedido(idPedido.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(dto), IsSucesso = true };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Looks up an order by company id and by the order number, which is kept as text.
		/// </summary>
		public ApiResponseDTO ConsultaPedidoDeVendaDaEmpresaENumero(string sessionId, string idEmpresa, string numeroDoPedido)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				PedidoDeVendaDTO dto = new PedidoDeVendaReader().ConsultaPedido(idEmpresa.ToInt(), numeroDoPedido);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(dto), IsSucesso = true };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists invoices for a year and month, both converted from text with ToInt.
		/// </summary>
		public ApiResponseDTO ListaFaturas(string sessionId, string ano, string mes)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				FaturasDTO dto = new FaturasReader().ListaFaturas(ano.ToInt(), mes.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(dto), IsSucesso = true };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists freight manifests for the filter in the body.
		/// </summary>
		public ApiResponseDTO ListaMDFes(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				FiltroDeMDFesDTO filtro = JsonConvert.DeserializeObject<FiltroDeMDFesDTO>(json);

				MDFesDTO DTO = new MDFesReader().ListaMDFes(filtro);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(DTO), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Looks up one manifest by its id, converted from text.
		/// </summary>
		public ApiResponseDTO ConsultaMDFe(string sessionId, string idMDFe)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				MDFeDTO DTO = new MDFeReader().ConsultaMDFe(idMDFe.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(DTO), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Saves a freight manifest. A new manifest (Id 0) under an inscription with automatic MDFe
		/// numbering gets the inscription's last number plus one, e.g. 57 gives "58". The response
		/// is the manifest's Identificador with Dados set to its number.
		/// </summary>
		public ApiResponseDTO SalvaMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				MDFeDTO dto = JsonConvert.DeserializeObject<MDFeDTO>(json);

				InscricaoEstadualBO inscricaoEstadual = repositorio.InscricoesEstaduais.Consulta(dto.IdInscricaoEstadual);
				if (inscricaoEstadual == null) throw new Exception("Inscrição estadual não encontrada!");
				// A repository already set on the inscription is kept, and this request's
				// repository fills in only when none is set.
				inscricaoEstadual.Repositorio = inscricaoEstadual.Repositorio ?? repositorio;

				// Atualiza o número do manifesto
				if (dto.Id == 0 && inscricaoEstadual.IsNumeracaoAutomaticaMDFe) dto.NumeroDoManifesto = string.Format("{0}", repositorio.MDFes.ConsultaNumeroDoUltimoManifesto(inscricaoEstadual.Id) + 1);

				// Id 0 starts a new manifest. Any other id must match an existing one.
				MDFeBO mDFe = dto.Id == 0 ? new MDFeBO() : repositorio.MDFes.ConsultaMDFe(dto.Id);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;
				mDFe.Atualiza(dto);

				//Salva Mdfe
				repositorio.MDFes.SalvaMDFe(mDFe);
				repositorio.SubmitChanges();

				// Identificador do MDFe
				IdentificadorDTO mDFeIdentificadorDTO = mDFe.Identificador;
				// Dados is overwritten so the caller gets the final manifest number, including one
				// generated above.
				mDFeIdentificadorDTO.Dados = mDFe.NumeroDoManifesto;

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", dto.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO", mDFe.Id);
				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(mDFeIdentificadorDTO) };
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

		/// <summary>
		/// Records on the manifest that it was sent, storing the authority receipt number. This
		/// method does not contact the authority.
		/// </summary>
		public ApiResponseDTO RegistraTransmissaoDeMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeTransmissaoDeMDFeDTO dto = JsonConvert.DeserializeObject<AvisoDeTransmissaoDeMDFeDTO>(json);

				MDFeBO mDFe = repositorio.MDFes.ConsultaMDFe(dto.IdMDFe);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;

				mDFe.RegistraTransmissao(dto.NumeroReciboSefaz);

				repositorio.MDFes.SalvaMDFe(mDFe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", "TRANSMISSÃO", dto.IdMDFe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(mDFe.Identificador) };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Marks the manifest as rejected. The reason in dto.Motivo goes only to the audit entry.
		/// </summary>
		public ApiResponseDTO RegistraRejeicaoDeMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeRejeicaoDeMDFeDTO dto = JsonConvert.DeserializeObject<AvisoDeRejeicaoDeMDFeDTO>(json);

				MDFeBO mDFe = repositorio.MDFes.ConsultaMDFe(dto.IdMDFe);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;

				mDFe.RegistraRejeicao();

				repositorio.MDFes.SalvaMDFe(mDFe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", "REJEIÇÃO", dto.IdMDFe, dto.Motivo);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(mDFe.Identificador) };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Writes only an audit entry for a rejected manifest event. The event name is the
		/// operation label and the reason is the description. No manifest is loaded, so an unknown
		/// id is not detected here.
		/// </summary>
		public ApiResponseDTO RegistraRejeicaoDeEventoDeMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeRejeicaoDeEventoDeMDFeDTO dto = JsonConvert.DeserializeObject<AvisoDeRejeicaoDeEventoDeMDFeDTO>(json);

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", dto.Evento, dto.IdMDFe, dto.Motivo);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Stores the authorization data on the manifest: issue date, access key, protocol number
		/// and XML.
		/// </summary>
		public ApiResponseDTO RegistraAutorizacaoDeUsoDeMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeAutorizacaoDeUsoDeMDFeDTO dto = JsonConvert.DeserializeObject<AvisoDeAutorizacaoDeUsoDeMDFeDTO>(json);

				MDFeBO mDFe = repositorio.MDFes.ConsultaMDFe(dto.IdMDFe);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;

				mDFe.RegistraAutorizacaoDeUso(dto.DataDeEmissao, dto.ChaveDeAcesso, dto.NumeroProtocoloAutorizacao, dto.ArquivoXml);

				repositorio.MDFes.SalvaMDFe(mDFe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", "AUTORIZAÇÃO DE USO", dto.IdMDFe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// After the cancellation is saved, linked CTes are detached from the manifest in a second
		/// submit within the same transaction. A manifest with a null or empty CTes list skips that
		/// step.
		/// </summary>
		public ApiResponseDTO RegistraCancelamentoDeMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idDoMDFe = JsonConvert.DeserializeObject<int>(json);

				MDFeBO mDFe = repositorio.MDFes.ConsultaMDFe(idDoMDFe);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;

				mDFe.RegistraCancelamento();

				repositorio.MDFes.SalvaMDFe(mDFe);
				repositorio.SubmitChanges();

				if (mDFe.CTes != null && mDFe.CTes.Any())
				{
					repositorio.CTes.DesvinculaCTesDeMDFe(mDFe.Id);
					repositorio.SubmitChanges();
				}

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", "CANCELAMENTO", idDoMDFe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Marks the manifest as closed and logs ENCERRAMENTO. The body is only the manifest id.
		/// </summary>
		public ApiResponseDTO RegistraEncerramentoDeMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idDoMDFe = JsonConvert.DeserializeObject<int>(json);

				MDFeBO mDFe = repositorio.MDFes.ConsultaMDFe(idDoMDFe);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;

				mDFe.RegistraEncerramento();

				repositorio.MDFes.SalvaMDFe(mDFe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", "ENCERRAMENTO", idDoMDFe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Adds the driver to the manifest. The event's authorization XML is kept only as the audit
		/// description.
		/// </summary>
		public ApiResponseDTO RegistraAdicaoDeCondutorDeMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AdicaoDeCondutorEmMDFeDTO dto = JsonConvert.DeserializeObject<AdicaoDeCondutorEmMDFeDTO>(json);

				MDFeBO mDFe = repositorio.MDFes.ConsultaMDFe(dto.IdMDFe);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;

				mDFe.RegistraAdicaoDeCondutor(dto.IdCondutor);

				repositorio.MDFes.SalvaMDFe(mDFe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", "ADIÇÃO DE CONDUTOR", dto.IdMDFe, dto.XmlDaAutorizacao);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Deletion rules apply only in the production environment. There, authorized, closed or
		/// cancelled manifests cannot be deleted, and when the inscription's IsNumeracaoAutomatica
		/// flag is set, a manifest numbered below the last number is refused. With last number 57,
		/// deleting 55 is refused and 57 is allowed. Outside production, any manifest found can be
		/// deleted.
		/// </summary>
		public ApiResponseDTO ExcluiMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idDoMDFe = JsonConvert.DeserializeObject<int>(json);

				MDFeBO mDFe = repositorio.MDFes.ConsultaMDFe(idDoMDFe);
				if (mDFe == null) throw new Exception("MDFe não encontrado!");
				mDFe.Repositorio = repositorio;

				if (mDFe.IsAmbienteProducao)
				{
					if (mDFe.IsAutorizado) throw new Exception("Operação não permitida para MDFe autorizado!");
					if (mDFe.IsEncerrado) throw new Exception("Operação não permitida para MDFe encerrado!");
					if (mDFe.IsCancelado) throw new Exception("Operação não permitida para MDFe cancelado!");
				}

				// Verifica se a exclusão violará a sequêcia gerada pelo sistema
				if (mDFe.IsAmbienteProducao && mDFe.InscricaoEstadual.IsNumeracaoAutomatica)
				{
					int ultimoNumeroGeradoPeloSistema = repositorio.MDFes.ConsultaNumeroDoUltimoManifesto(mDFe.IdInscricaoEstadual);
					// NumeroDoManifesto is text and is converted with ToInt before the comparison.
					if (mDFe.NumeroDoManifesto.ToInt() < ultimoNumeroGeradoPeloSistema) throw new Exception("Exclusão não permitida para impedir quebra de sequência da numeração!");
				}

				repositorio.MDFes.ExcluiMDFe(idDoMDFe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "MDFes", "EXCLUSÃO", idDoMDFe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists transport documents for the filter in the body.
		/// </summary>
		public ApiResponseDTO ListaCTes(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				FiltroDeCTesDTO filtro = JsonConvert.DeserializeObject<FiltroDeCTesDTO>(json);

				CTesDTO CTes = new CTesReader().ListaCTes(filtro);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(CTes), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists only the CTes whose ids arrive as a JSON array of integers.
		/// </summary>
		public ApiResponseDTO ListaCTesIdentificados(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				IEnumerable<int> idsCTes = JsonConvert.DeserializeObject<IEnumerable<int>>(json);

				List<CTeDTO> CTes = new CTeReader().ListaCTes(idsCTes);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(CTes), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Lists CTes not linked to any manifest, using the same filter type as ListaCTes.
		/// </summary>
		public ApiResponseDTO ListaCTesSemMDFe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				FiltroDeCTesDTO filtro = JsonConvert.DeserializeObject<FiltroDeCTesDTO>(json);

				CTesDTO CTes = new CTesReader().ListaCTesSemMDFe(filtro);

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(CTes), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Looks up one CTe by its id, converted from text.
		/// </summary>
		public ApiResponseDTO ConsultaCTe(string sessionId, string idCTe)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				CTeDTO CTe = new CTeReader().ConsultaCTe(idCTe.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(CTe), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Returns the last CTe number recorded for the inscription. SalvaCTe adds one to this same
		/// value for automatic numbering.
		/// </summary>
		public ApiResponseDTO ConsultaNumeroDoUltimoCTe(string sessionId, string idInscricaoEstadual)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				Repositorio repositorio = new Repositorio();
				int numero = repositorio.CTes.ConsultaNumeroDoUltimoCTe(idInscricaoEstadual.ToInt());

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(numero), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Saves a transport document together with its sender, recipient and accounting entry in
		/// one transaction. Sender and recipient are matched by CNPJ, CPF and state inscription, or
		/// created when none matches. Each is updated from the request and saved first, and its id
		/// is written back into the DTO. The CTe is then saved, its entry booked, and audit entries
		/// written for the CTe, its receivables and the entry.
		/// </summary>
		public ApiResponseDTO SalvaCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				CTeDTO dto = JsonConvert.DeserializeObject<CTeDTO>(json);

				InscricaoEstadualBO inscricaoEstadual = repositorio.InscricoesEstaduais.Consulta(dto.IdInscricaoEstadual);
				if (inscricaoEstadual == null) throw new Exception("Inscrição estadual não encontrada!");
				// The inscription keeps any repository it already has. With automatic CTe
				// numbering, a new CTe (Id 0) gets the inscription's last number plus one, written
				// into dto.Identificacao.
				inscricaoEstadual.Repositorio = inscricaoEstadual.Repositorio ?? repositorio;

				//Atualiza o numero da CTe(caso seja numeração automática)
				if (dto.Id == 0 && inscricaoEstadual.IsNumeracaoAutomaticaCTe) dto.Identificacao.NumeroDoCTe = string.Format("{0}", repositorio.CTes.ConsultaNumeroDoUltimoCTe(inscricaoEstadual.Id) + 1);

				// Consulta ou inclui cliente remetente
				ClienteFornecedorBO remetente = repositorio.ClientesFornecedores.ConsultaPeloCnpjCpfInscricaoEstadual(dto.Remetente.Cnpj, dto.Remetente.Cpf, dto.Remetente.InscricaoEstadual) ?? new ClienteFornecedorBO();
				remetente.Repositorio = remetente.Repositorio ?? repositorio;
				remetente.Atualiza(dto.Remetente);
				// The party is saved and submitted on its own so it has an id before the CTe is
				// updated.
				repositorio.ClientesFornecedores.Salva(remetente);
				repositorio.SubmitChanges();
				// The saved id is written back into the request DTO before cTe.Atualiza reads it.
				dto.Remetente.Id = remetente.Id;

				// Consulta ou inclui cliente destinatário
				ClienteFornecedorBO destinatario = repositorio.ClientesFornecedores.ConsultaPeloCnpjCpfInscricaoEstadual(dto.Destinatario.Cnpj, dto.Destinatario.Cpf, dto.Destinatario.InscricaoEstadual) ?? new ClienteFornecedorBO();
				destinatario.Repositorio = destinatario.Repositorio ?? repositorio;
				destinatario.Atualiza(dto.Destinatario);
				repositorio.ClientesFornecedores.Salva(destinatario);
				repositorio.SubmitChanges();
				dto.Destinatario.Id = destinatario.Id;

				// Atualiza o cte
				CTeBO cTe = dto.Id <= 0 ? new CTeBO() { Carga = new CTeBO.CargaBO(), Documentos = new CTeBO.DocumentosBO(), Cobranca = new CTeBO.CobrancaBO() { Duplicatas = new List<CTeBO.DuplicataBO>(), Fatura = new CTeBO.FaturaBO() } } : repositorio.CTes.ConsultaCTe(dto.Id);
				if (cTe == null) throw new Exception("CTe não encontrado!");
				cTe.Repositorio = repositorio;
				cTe.Atualiza(dto);

				//Salva CTe
				repositorio.CTes.SalvaCTe(cTe);
				repositorio.SubmitChanges();

				// Identificador da CTe
				IdentificadorDTO cTeIdentificadorDTO = cTe.Identificador;
				// Dados carries the CTe number, including one generated above.
				cTeIdentificadorDTO.Dados = cTe.Identificacao.NumeroDoCTe;

				//Lançamento de venda
				LancamentoContabilBO lancamento = cTe.Contabiliza();
				repositorio.LancamentosContabeis.Salva(lancamento);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "CTes", dto.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO", cTe.Id);
				// For each requested duplicate, a receivable audit entry is written when the saved
				// CTe has a duplicate with the same parcel number. It is labelled by the request's
				// IdContaAReceber, 0 meaning insertion, and references the saved duplicate's id.
				// The accounting-entry audit is written once per requested duplicate and not at
				// all when there are none.
				foreach (CTeDTO.DuplicataDTO duplicataDTO in dto.Cobranca.Duplicatas)
				{
					CTeBO.DuplicataBO duplicata = cTe.Cobranca.Duplicatas.FirstOrDefault(d => d.NumeroDaParcela == duplicataDTO.NumeroDaParcela);
					if (duplicata != null) new TransacaoRealizadaService().Salva(sessionId, "CONTAS A RECEBER", duplicataDTO.IdContaAReceber == 0 ? "INCLUSÃO" : "ALTERAÇÃO", duplicata.IdContaAReceber);
					new TransacaoRealizadaService().Salva(sessionId, "LANÇAMENTOS CONTÁBEIS", dto.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO", lancamento.Id);
				}

				WorkingUnit.CommitTransaction();
				// This database's ClientesFornecedores cache is set to null after commit and after
				// rollback, since this method may have inserted or updated parties.
				CacheProvider.RecuperaCache(WorkingUnit.DatabaseName).ClientesFornecedores = null;
				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(cTeIdentificadorDTO) };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();
				CacheProvider.RecuperaCache(WorkingUnit.DatabaseName).ClientesFornecedores = null;
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally
			{
				WorkingUnit.FinalizeWork();
			}
		}

		/// <summary>
		/// Records the CTe as sent with its access key and returns its Identificador.
		/// </summary>
		public ApiResponseDTO RegistraTransmissaoDeCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeTransmissaoDeCTeDTO dto = JsonConvert.DeserializeObject<AvisoDeTransmissaoDeCTeDTO>(json);

				CTeBO cTe = repositorio.CTes.ConsultaCTe(dto.IdCTe);
				if (cTe == null) throw new Exception("CTe não encontrado!");
				cTe.Repositorio = repositorio;

				cTe.RegistraTransmissao(dto.ChaveDeAcesso);

				repositorio.CTes.SalvaCTe(cTe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "CTes", "TRANSMISSÃO", dto.IdCTe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(cTe.Identificador) };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Stores the access key and returned XML on the rejected CTe. The reason goes only to the
		/// audit entry.
		/// </summary>
		public ApiResponseDTO RegistraRejeicaoDeCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeRejeicaoDeCTeDTO dto = JsonConvert.DeserializeObject<AvisoDeRejeicaoDeCTeDTO>(json);

				CTeBO cTe = repositorio.CTes.ConsultaCTe(dto.IdCTe);
				if (cTe == null) throw new Exception("CTe não encontrado!");
				cTe.Repositorio = repositorio;

				cTe.RegistraRejeicao(dto.ChaveDeAcesso, dto.ArquivoXml);

				repositorio.CTes.SalvaCTe(cTe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "CTes", "REJEIÇÃO", dto.IdCTe, dto.Motivo);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true, Dados = JsonConvert.SerializeObject(cTe.Identificador) };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Writes only a CTe audit entry for a rejected event. The body is read as
		/// AvisoDeRejeicaoDeEventoDeMDFeDTO, and its IdMDFe is the id logged under "CTes".
		/// </summary>
		public ApiResponseDTO RegistraRejeicaoDeEventoDeCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeRejeicaoDeEventoDeMDFeDTO dto = JsonConvert.DeserializeObject<AvisoDeRejeicaoDeEventoDeMDFeDTO>(json);

				new TransacaoRealizadaService().Salva(sessionId, "CTes", dto.Evento, dto.IdMDFe, dto.Motivo);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Stores the protocol number, access key and XML of the authorized CTe.
		/// </summary>
		public ApiResponseDTO RegistraAutorizacaoDeUsoDeCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeAutorizacaoDeUsoDeCTeDTO dto = JsonConvert.DeserializeObject<AvisoDeAutorizacaoDeUsoDeCTeDTO>(json);

				CTeBO cTe = repositorio.CTes.ConsultaCTe(dto.IdCTe);
				if (cTe == null) throw new Exception("CTe não encontrado!");
				cTe.Repositorio = repositorio;

				cTe.RegistraAutorizacaoDeUso(dto.NumeroProtocoloAutorizacao, dto.ChaveDeAcesso, dto.ArquivoXml);

				repositorio.CTes.SalvaCTe(cTe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "CTes", "AUTORIZAÇÃO DE USO", dto.IdCTe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Marks the CTe as cancelled. Unlike the manifest cancellation, no linked documents are
		/// detached here.
		/// </summary>
		public ApiResponseDTO RegistraCancelamentoDeCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idDoCTe = JsonConvert.DeserializeObject<int>(json);

				CTeBO cTe = repositorio.CTes.ConsultaCTe(idDoCTe);
				if (cTe == null) throw new Exception("CTe não encontrado!");
				cTe.Repositorio = repositorio;

				cTe.RegistraCancelamento();

				repositorio.CTes.SalvaCTe(cTe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "CTes", "CANCELAMENTO", idDoCTe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Marks the CTe as closed and logs ENCERRAMENTO. The body is only the CTe id.
		/// </summary>
		public ApiResponseDTO RegistraEncerramentoDeCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idDoCTe = JsonConvert.DeserializeObject<int>(json);

				CTeBO cTe = repositorio.CTes.ConsultaCTe(idDoCTe);
				if (cTe == null) throw new Exception("CTe não encontrado!");
				cTe.Repositorio = repositorio;

				cTe.RegistraEncerramento();

				repositorio.CTes.SalvaCTe(cTe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "CTes", "ENCERRAMENTO", idDoCTe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Logs only that the CTe was e-mailed, with the address as description. Nothing is sent
		/// from here.
		/// </summary>
		public ApiResponseDTO RegistraEnvioDeCTePorEmail(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				AvisoDeEnvioDeCTePorEmailDTO dto = JsonConvert.DeserializeObject<AvisoDeEnvioDeCTePorEmailDTO>(json);

				new TransacaoRealizadaService().Salva(sessionId, "CTes", "ENVIO POR E-MAIL", dto.IdCTe, dto.Email);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Uses the same production-only rules as the manifest deletion: authorized, closed or
		/// cancelled CTes stay. Under automatic numbering, a CTe numbered below the inscription's
		/// last number is refused, e.g. with last number 120, deleting 118 fails and deleting 120
		/// succeeds.
		/// </summary>
		public ApiResponseDTO ExcluiCTe(string sessionId, Stream inputStream)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);
				WorkingUnit.StartTransaction();

				Repositorio repositorio = new Repositorio();

				StreamReader reader = new StreamReader(inputStream);
				string json = reader.ReadToEnd();

				int idDoCTe = JsonConvert.DeserializeObject<int>(json);

				CTeBO cTe = repositorio.CTes.ConsultaCTe(idDoCTe);
				if (cTe == null) throw new Exception("CTe não encontrado!");
				cTe.Repositorio = repositorio;

				if (cTe.IsAmbienteProducao)
				{
					if (cTe.IsAutorizado) throw new Exception("Operação não permitida para CTe autorizado!");
					if (cTe.IsEncerrado) throw new Exception("Operação não permitida para CTe encerrado!");
					if (cTe.IsCancelado) throw new Exception("Operação não permitida para CTe cancelado!");
				}

				// Verifica se a exclusão violará a sequêcia gerada pelo sistema
				if (cTe.IsAmbienteProducao && cTe.InscricaoEstadual.IsNumeracaoAutomatica)
				{
					int ultimoNumeroGeradoPeloSistema = repositorio.CTes.ConsultaNumeroDoUltimoCTe(cTe.IdInscricaoEstadual);
					// NumeroDoCTe is text and is converted with ToInt before the comparison.
					if (cTe.Identificacao.NumeroDoCTe.ToInt() < ultimoNumeroGeradoPeloSistema) throw new Exception("Exclusão não permitida para impedir quebra de sequência da numeração!");
				}

				repositorio.CTes.ExcluiCTe(idDoCTe);
				repositorio.SubmitChanges();

				new TransacaoRealizadaService().Salva(sessionId, "CTes", "EXCLUSÃO", idDoCTe);

				WorkingUnit.CommitTransaction();

				return new ApiResponseDTO { IsSucesso = true };
			}
			catch (Exception ex)
			{
				WorkingUnit.RollbackTransaction();

				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Returns the tax situations listed by the reader as JSON.
		/// </summary>
		public ApiResponseDTO ListaSituacoesTributarias(string sessionId)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				List<SituacaoTributariaDTO> situacoes = new SituacaoTributariaReader().ListaSituacoesTributarias();

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(situacoes), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}

		/// <summary>
		/// Returns the tax classes listed by the reader as JSON.
		/// </summary>
		public ApiResponseDTO ListaClassesTributarias(string sessionId)
		{
			SessionController.ValidateSession(sessionId);
			try
			{
				WorkingUnit.Init(sessionId);

				List<ClasseTributariaDTO> classes = new ClasseTributariaReader().ListaClassesTributarias();

				return new ApiResponseDTO { Dados = JsonConvert.SerializeObject(classes), IsSucesso = true };
			}
			catch (Exception ex)
			{
				return new ApiResponseDTO { IsSucesso = false, Mensagem = ex.Message };
			}
			finally { WorkingUnit.FinalizeWork(); }
		}
	}
}
