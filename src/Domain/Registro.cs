using DataAccess.Context;
using Newtonsoft.Json;

namespace Domain
{
	/// <summary>A stored record: its Id and TimeStamp are given by SubmitChanges.</summary>
	public abstract class Registro
	{
		private static readonly JsonSerializerSettings copia = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

		public int Id { get; set; }

		public byte[] TimeStamp { get; set; }

		[JsonIgnore]
		public Repositorio Repositorio { get; set; }

		/// <summary>The repository the record is bound to, or one on the request's context.</summary>
		protected Repositorio RepositorioAtual => Repositorio ?? (Repositorio = new Repositorio());

		/// <summary>Takes every field of the DTO that the record has under the same name (lists replaced whole).</summary>
		protected void Copia(object dto)
		{
			JsonConvert.PopulateObject(JsonConvert.SerializeObject(dto), this, copia);
		}
	}
}
