using System;
using System.Collections.Generic;
using System.Linq;

namespace Domain.Vendas
{
	public partial class NotaFiscalDeSaidaBO : Registro
	{
		public partial class Item
		{
		}

		public partial class Volume
		{
		}

		public partial class Duplicata
		{
		}

		public partial class NotaReferenciada
		{
		}

		public partial class DadosAgropecuariosNFeBO
		{
			public partial class DefensivoBO
			{
			}
		}
	}
}
