/*
 * One shared instance reads App.config when the class initialises. PastaDeDados falls back to
 * "dados"; CaminhoArquivosNFe is null when absent.
 */
using System.Configuration;

namespace DataAccess.Context
{
	/// <summary>The settings of App.config.</summary>
	public class AppDataContext
	{
		public static AppDataContext Parameters { get; } = new AppDataContext();

		public string PastaDeDados { get; set; } = ConfigurationManager.AppSettings["PastaDeDados"] ?? "dados";

		public string CaminhoArquivosNFe { get; set; } = ConfigurationManager.AppSettings["CaminhoArquivosNFe"];
	}
}
