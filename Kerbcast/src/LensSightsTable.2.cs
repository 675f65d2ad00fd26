using System.Collections.Generic;

namespace Kerbcast
{
	/// <summary>
	/// One <see cref="LensSights"/> per lens key.
	/// </summary>
	internal sealed class LensSightsTable
	{
		private readonly Dictionary<long, LensSights> _lenses = new Dictionary<long, LensSights>();
		private readonly List<long> _scratch = new List<long>();

		public int Count
		{
			get { return _lenses.Count; }
		}

		public LensSights For(long key, double t)
		{
			LensSights lens;
			if (_lenses.TryGetValue(key, out lens))
			{
				return lens;
			}

			// Only where a new one is made, so a lens asked for every frame never
			// sweeps.
			Prune(t);
			_lenses[key] = lens = new LensSights();
			return lens;
		}

		public void Prune(double t)
		{
			_scratch.Clear();
			foreach (KeyValuePair<long, LensSights> kv in _lenses)
			{
				if (kv.Value.Stale(t))
				{
					_scratch.Add(kv.Key);
				}
			}

			foreach (long key in _scratch)
			{
				_lenses.Remove(key);
			}
		}

		public void Clear()
		{
			_lenses.Clear();
		}

		public double SpreadOf(long key)
		{
			LensSights lens;
			return _lenses.TryGetValue(key, out lens) ? lens.SpreadM : 0;
		}

		/// <summary>
		/// Hands <paramref name="from"/>'s lens to <paramref name="to"/> when
		/// <paramref name="to"/> has none of its own and <paramref name="from"/> has
		/// one.
		/// </summary>
		public void Rekey(long from, long to)
		{
			LensSights lens;
			// Never overwrites an existing lens at to, and a missing from leaves the table
			// unchanged.
			if (from == to || _lenses.ContainsKey(to) || !_lenses.TryGetValue(from, out lens))
			{
				return;
			}

			_lenses.Remove(from);
			_lenses[to] = lens;
		}
	}
}
