/*
 * Keeps one frame's fragments sorted by RTP sequence number and reports whether they form an
 * unbroken run from a first fragment to a last one. Assemble concatenates them in order. Age
 * counts ClearAged passes, against a static MaxAge shared by all instances.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class Vp8FragmentedPacket
	{
		private Int32 Age;
		private List<Vp8Fragment> Fragments = new List<Vp8Fragment>();

		private static Int32 _MaxAge = 2;
		public static Int32 MaxAge
		{
			get
			{
				return _MaxAge;
			}
			set
			{
				_MaxAge = value;
			}
		}

		public Vp8FragmentedPacket(Vp8Fragment fragment)
		{
			Add(fragment);
		}

		public void Add(Vp8Fragment fragment)
		{
			for (var i = 0; i < Fragments.Count; i++)
			{
				var otherFragment = Fragments[i];
				// The Int16 cast makes ordering survive wraparound: new 0 against existing 65535
				// gives -65535, which casts to 1, so 0 goes after 65535; a duplicate number is
				// kept, making IsComplete false.
				if ((Int16)(fragment.SequenceNumber - otherFragment.SequenceNumber) < 0)
				{
					Fragments.Insert(i, fragment);
					return;
				}
			}
			Fragments.Add(fragment);
		}

		public void IncreaseAge()
		{
			Age++;
		}

		public Boolean IsAged
		{
			get
			{
				// With MaxAge 2, an incomplete group is dropped on the second ClearAged pass after
				// it was created.
				return Age >= MaxAge;
			}
		}

		public Boolean IsComplete
		{
			get
			{
				if (!Fragments[0].First) return false;
				if (!Fragments[Fragments.Count - 1].Last) return false;
				var lastSequenceNumber = -1L;
				foreach (var fragment in Fragments)
				{
					if (lastSequenceNumber == -1)
					{
						lastSequenceNumber = fragment.SequenceNumber;
						continue;
					}
					// Masking to 16 bits means 65535 is expected to be followed by 0.
					lastSequenceNumber = (lastSequenceNumber + 1) & 0xFFFF;
					if (lastSequenceNumber != fragment.SequenceNumber)
					{
						return false;
					}
				}
				return true;
			}
		}

		public Byte[] Assemble()
		{
			var encodedDataLength = 0;
			foreach (var fragment in Fragments)
			{
				encodedDataLength += fragment.Data.Length;
			}

			var dataOffset = 0;
			var encodedData = new Byte[encodedDataLength];
			foreach (var fragment in Fragments)
			{
			    var snipData = fragment.Data;
                var snipLength = snipData.Length;
                BitAssistant.Copy(snipData, 0, encodedData, dataOffset, snipLength);
			    dataOffset += snipLength;
			}

			return encodedData;
		}
	}
}
