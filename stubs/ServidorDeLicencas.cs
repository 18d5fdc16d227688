// Stand-in for the licence server, which cannot be reached here: it refuses every request, so no
// start, setting or date passes the licence check.
namespace BusinessObjects.service
{
	public class ServidorDeLicencas
	{
		public bool Autoriza(string nomeDoComputador) => false;
	}
}
