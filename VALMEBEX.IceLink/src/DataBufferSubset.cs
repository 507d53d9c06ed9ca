using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A data buffer subset.
	/// </summary>
	public class DataBufferSubset :
		DataBuffer
	{
		/// <summary>
		/// Gets the parent.
		/// </summary>
		/// <value>The parent.</value>
		public DataBuffer Parent { get; private set; }

		/// <summary>
		/// Gets the data.
		/// </summary>
		/// <value>The data.</value>
		public override byte[] Data { get { return Parent.Data; } }

		/// <summary>
		/// Whether this is a subset.
		/// </summary>
		/// <value><c>true</c> if this is a subset; otherwise, <c>false</c>.</value>
		public override bool IsSubset { get { return true; } }

		/// <summary>
		/// Whether this is pooled.
		/// </summary>
		/// <value><c>true</c> if this is pooled; otherwise, <c>false</c>.</value>
		public override bool IsPooled { get { return Parent.IsPooled; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="DataBufferSubset" /> class.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="index">The index.</param>
		/// <param name="length">The length.</param>
		internal DataBufferSubset(DataBuffer buffer, int index, int length) :
			base(null, index, length, buffer.LittleEndian)
		{
			// The base gets a null array because Data is always read through the parent, so the
			// subset holds no bytes of its own and sees every change to the parent's array.
			Parent = buffer;
		}

		/// <summary>
		/// Appends.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns></returns>
		public override DataBuffer Append(DataBuffer buffer)
		{
			// A subset cannot grow, since its bytes belong to the parent's array.
			throw new Exception("Cannot append to a DataBuffer subset.");
		}

		/// <summary>
		/// Keeps this instance.
		/// </summary>
		/// <returns></returns>
		public override DataBuffer Keep()
		{
			// Keep and Free act on the parent because the subset shares its storage, and both
			// return this subset so calls can be chained.
			Parent.Keep();
			return this;
		}

		/// <summary>
		/// Frees this instance.
		/// </summary>
		/// <returns></returns>
		public override DataBuffer Free()
		{
			Parent.Free();
			return this;
		}

		/// <summary>
		/// Returns a new subset.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public override DataBuffer Subset(int offset)
		{
			// Offsets are relative to this subset; adding Index maps them onto the parent, so
			// subsets of subsets stay one level deep. For example, Index 10 and Length 20 with
			// offset 5 give parent index 15 and length 15.
			return Parent.Subset(offset + Index, Length - offset);
		}

		/// <summary>
		/// Returns a new subset.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <param name="length">The length.</param>
		/// <returns></returns>
		public override DataBuffer Subset(int offset, int length)
		{
			// Unlike the single-argument overload, the length is passed through as given, not
			// trimmed to what remains of this subset.
			return Parent.Subset(offset + Index, length);
		}

		/// <summary>
		/// Appends.
		/// </summary>
		/// <param name="buffers">The buffers.</param>
		/// <returns></returns>
		public override DataBuffer Append(DataBuffer[] buffers)
		{
			throw new Exception("Cannot append to a DataBuffer subset.");
		}

		/// <summary>
		/// Prepends.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns></returns>
		public override DataBuffer Prepend(DataBuffer buffer)
		{
			throw new Exception("Cannot prepend to a DataBuffer subset.");
		}

		/// <summary>
		/// Prepends.
		/// </summary>
		/// <param name="buffers">The buffers.</param>
		public override void Prepend(DataBuffer[] buffers)
		{
			throw new Exception("Cannot prepend to a DataBuffer subset.");
		}
	}
}
