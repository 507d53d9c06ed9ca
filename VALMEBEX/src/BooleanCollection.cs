/*
 * Wraps a List<bool> behind add, insert, remove and read methods that take bool arrays or other
 * BooleanCollection instances, so callers never touch the list itself. Index and range arguments
 * go straight to List<T>, which throws ArgumentOutOfRangeException when they fall outside the
 * current Count.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
	public class BooleanCollection
	{
		private List<bool> _List;

		public int Count
		{
			get
			{
				return _List.Count;
			}
		}

		public BooleanCollection()
		{
			_List = new List<bool>();
		}

		public BooleanCollection(bool[] buffer)
		{
			_List = new List<bool>(buffer);
		}

		public void Add(bool b)
		{
			_List.Add(b);
		}

		public void AddRange(bool[] buffer)
		{
			_List.AddRange(buffer);
		}

		public void AddRange(BooleanCollection collection)
		{
			_List.AddRange(collection._List);
		}

		public void RemoveRange(int index, int count)
		{
			_List.RemoveRange(index, count);
		}

		public void InsertRange(int index, bool[] buffer)
		{
			_List.InsertRange(index, buffer);
		}

		public void InsertRange(int index, BooleanCollection collection)
		{
			_List.InsertRange(index, collection._List);
		}

		public bool[] GetRange(int index, int count)
		{
			// Builds a new array from a copied sub-list, so changing the result leaves the
			// collection unchanged.
			return _List.GetRange(index, count).ToArray();
		}

		public bool Get(int index)
		{
			return _List[index];
		}

		public bool[] ToArray()
		{
			return _List.ToArray();
		}
	}
}
