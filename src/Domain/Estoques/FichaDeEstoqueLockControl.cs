/*
 * Tracks, across the whole process, which stock cards (location and item pairs) are claimed. Each
 * instance records the pairs it claimed itself and can release only those. A claim on a pair that
 * is already held is refused at once and does not wait.
 */
using System;
using System.Collections.Generic;

namespace Domain.Estoques
{
	/// <summary>Locks of stock cards (location, item) shared by every request; each instance releases only what it locked.</summary>
	public class FichaDeEstoqueLockControl
	{
		/// <summary>
		/// Static, so every instance shares it. Tuple equality compares the two ids by value, so
		/// separately created pairs with the same ids match.
		/// </summary>
		private static readonly HashSet<Tuple<int, int>> bloqueadas = new HashSet<Tuple<int, int>>();

		private readonly List<Tuple<int, int>> minhas = new List<Tuple<int, int>>();

		public bool BloqueiaFicha(int idLocalDeArmazenagem, int idItemDeEstoque)
		{
			Tuple<int, int> ficha = Tuple.Create(idLocalDeArmazenagem, idItemDeEstoque);
			lock (bloqueadas)
			{
				// HashSet.Add returns false when the pair is already present, so a second claim
				// fails whichever instance holds it.
				if (!bloqueadas.Add(ficha)) return false;
			}
			minhas.Add(ficha);
			return true;
		}

		public void DesbloqueiaFicha(int idLocalDeArmazenagem, int idItemDeEstoque)
		{
			Tuple<int, int> ficha = Tuple.Create(idLocalDeArmazenagem, idItemDeEstoque);
			// A pair this instance did not claim is left alone, even if another instance holds it.
			if (!minhas.Remove(ficha)) return;
			lock (bloqueadas) bloqueadas.Remove(ficha);
		}

		public void DesbloqueiaFichas()
		{
			// The list is copied first because DesbloqueiaFicha removes entries from it during the
			// loop.
			foreach (Tuple<int, int> ficha in minhas.ToArray()) DesbloqueiaFicha(ficha.Item1, ficha.Item2);
		}
	}
}
