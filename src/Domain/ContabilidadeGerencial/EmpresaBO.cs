using System;
using System.Collections.Generic;
using System.Linq;

namespace Domain.ContabilidadeGerencial
{
	public partial class EmpresaBO : Registro
	{
	}

	public partial class InscricaoEstadualBO : Registro
	{
	}
}
