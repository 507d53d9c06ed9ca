using System.Collections.Generic;

namespace VALMEBEX
{
	/// <summary>
	/// The result of comparing a first value with a second one. Before and After are the names
	/// that a comparison of positions in a sequence uses: Before tells that the second value comes
	/// before the first, so the first sorts after it.
	/// </summary>
	public enum CompareResult
	{
		Negative = -1,
		Equal = 0,
		Positive = 1,
		Before = Positive,
		After = Negative
	}

	public static class Sort
	{
		/// <summary>
		/// Sorts the list in place into ascending order: a value for which the comparison with
		/// another gives Negative comes first. The sort is not stable.
		/// </summary>
		public static void QuickSort<T>(List<T> list, DoubleFunction<T, T, CompareResult> compare)
		{
			QuickSort(list, compare, 0, list.Count - 1);
		}

		private static void QuickSort<T>(List<T> list, DoubleFunction<T, T, CompareResult> compare, int low, int high)
		{
			while (low < high)
			{
				T pivot = list[low + (high - low) / 2];
				int i = low;
				int j = high;
				// The bounds keep a comparison that is not consistent (such as one that ranks any
				// null first, even against null) inside the range.
				while (i <= j)
				{
					while (i < high && compare(list[i], pivot) == CompareResult.Negative)
					{
						i++;
					}
					while (j > low && compare(list[j], pivot) == CompareResult.Positive)
					{
						j--;
					}
					if (i <= j)
					{
						T value = list[i];
						list[i] = list[j];
						list[j] = value;
						i++;
						j--;
					}
				}
				// Recurse into the smaller part and loop on the larger, so the depth stays logarithmic.
				if (j - low < high - i)
				{
					QuickSort(list, compare, low, j);
					low = i;
				}
				else
				{
					QuickSort(list, compare, i, high);
					high = j;
				}
			}
		}
	}
}
