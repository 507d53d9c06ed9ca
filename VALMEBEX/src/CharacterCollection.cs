/*
 * Wraps a List<char> behind add, insert, remove and read methods that take char arrays or other
 * CharacterCollection instances, so callers never touch the list itself. Index and range arguments
 * go straight to List<T>, which throws ArgumentOutOfRangeException when they fall outside the
 * current Count.
 */
using System.Collections.Generic;

namespace VALMEBEX
{
	public class CharacterCollection
	{
		private List<char> _List;

		public int Count
		{
			get
			{
				return _List.Count;
			}
		}

		public CharacterCollection()
		{
			_List = new List<char>();
		}

		public CharacterCollection(char[] buffer)
		{
			_List = new List<char>(buffer);
		}

		public void Add(char b)
		{
			_List.Add(b);
		}

		public void AddRange(char[] buffer)
		{
			_List.AddRange(buffer);
		}

		public void AddRange(CharacterCollection collection)
		{
			_List.AddRange(collection._List);
		}

		public void RemoveRange(int index, int count)
		{
			_List.RemoveRange(index, count);
		}

		public void InsertRange(int index, char[] buffer)
		{
			_List.InsertRange(index, buffer);
		}

		public void InsertRange(int index, CharacterCollection collection)
		{
			_List.InsertRange(index, collection._List);
		}

		public char[] GetRange(int index, int count)
		{
			// Builds a new array from a copied sub-list, so changing the result leaves the
			// collection unchanged.
			return _List.GetRange(index, count).ToArray();
		}

		public char Get(int index)
		{
			return _List[index];
		}

		public char[] ToArray()
		{
			return _List.ToArray();
		}
	}
}
