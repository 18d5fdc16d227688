/*
 * String, date and stream helpers written as extension methods. They cover number and boolean
 * parsing that trims first, nullable parsing that treats blank text or the text null as no value,
 * length-bounded cuts, digit filtering, joining, day differences and UTF-8 streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Infra.TypeExtension
{
	public static class TypeExtensions
	{
		private static readonly CultureInfo brasil = new CultureInfo("pt-BR");

		public static int ToInt(this string valor) => int.Parse(valor.Trim());

		public static int? ToNulableInt(this string valor) => string.IsNullOrWhiteSpace(valor) || valor.Trim() == "null" ? (int?)null : valor.ToInt();

		public static long ToLong(this string valor) => long.Parse(valor.Trim());

		public static bool ToBool(this string valor) => bool.Parse(valor.Trim());

		public static DateTime? ToDateTime(this string valor)
		{
			if (string.IsNullOrWhiteSpace(valor) || valor.Trim() == "null") return null;
			// Tries the pt-BR form first, then falls back to invariant parsing, which throws if
			// neither form fits.
			return DateTime.TryParse(valor, brasil, DateTimeStyles.None, out DateTime data) ? data : DateTime.Parse(valor, CultureInfo.InvariantCulture);
		}

		public static decimal ToDecimal(this string valor, string separadorDecimal)
		{
			// With "," as the separator, "12,50" reads as 12.50.
			return decimal.Parse(valor.Trim(), new NumberFormatInfo { NumberDecimalSeparator = separadorDecimal });
		}

		public static string Left(this string valor, int tamanho) => valor.Length <= tamanho ? valor : valor.Substring(0, tamanho);

		public static string Right(this string valor, int tamanho) => valor.Length <= tamanho ? valor : valor.Substring(valor.Length - tamanho);

		/// <summary>
		/// Drops the last tamanho characters: "12345" with 2 gives "123", and asking for as many
		/// characters as the string has, or more, gives "".
		/// </summary>
		public static string RemoveRight(this string valor, int tamanho) => valor.Length <= tamanho ? "" : valor.Substring(0, valor.Length - tamanho);

		public static string Truncate(this string valor, int tamanho) => valor.Left(tamanho);

		public static string RemoveNonNumericChars(this string valor) => valor == null ? null : new string(valor.Where(char.IsDigit).ToArray());

		public static string DesformataCnpjCpf(this string valor) => valor.RemoveNonNumericChars();

		public static string ToSeparatedString<T>(this IEnumerable<T> valores, string separador) => string.Join(separador, valores);

		/// <summary>
		/// Compares calendar dates only, so 23:59 to 00:01 the next day counts as 1; the result is
		/// negative when outraData is earlier.
		/// </summary>
		public static int DiferencaEmDias(this DateTime data, DateTime outraData) => (outraData.Date - data.Date).Days;

		public static MemoryStream ToMemoryStream(this string valor) => new MemoryStream(Encoding.UTF8.GetBytes(valor));
	}
}
