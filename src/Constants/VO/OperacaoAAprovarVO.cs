namespace Constants.VO
{
	/// <summary>The operations that wait for approval; each area may add its codes in a partial file.</summary>
	public partial class OperacaoAAprovarVO
	{
		public string Codigo { get; }
		public string Descricao { get; }

		public OperacaoAAprovarVO(string codigo, string descricao)
		{
			Codigo = codigo;
			Descricao = descricao;
		}

		public static readonly OperacaoAAprovarVO AlteracaoDeDuplicatasDeNFDeVenda = new OperacaoAAprovarVO("ALTERACAO_DUPLICATAS_NF_VENDA", "Alteração de vencimento de duplicatas de nota fiscal de venda");
		public static readonly OperacaoAAprovarVO VendaAInadimplente = new OperacaoAAprovarVO("VENDA_A_INADIMPLENTE", "Venda a cliente inadimplente");
	}
}
