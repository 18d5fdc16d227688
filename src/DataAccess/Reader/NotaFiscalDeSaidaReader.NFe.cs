using DataAccess.Context;
using Domain.Vendas;

namespace DataAccess.Reader
{
	public partial class NotaFiscalDeSaidaReader
	{
		/// <summary>The authorised NFe XML stored for the note, or null.</summary>
		public string ConsultaArquivoXml(int id) => WorkingUnit.GetDb().Consulta<NotaFiscalDeSaidaBO>(id)?.ArquivoXml;
	}
}
