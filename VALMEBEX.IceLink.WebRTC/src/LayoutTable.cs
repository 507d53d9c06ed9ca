namespace VALMEBEX.IceLink.WebRTC {
	/// <summary>
	/// 
	/// </summary>
	public class LayoutTable {

		/// <summary>
		/// 
		/// </summary>
		/// <param name="columnCount"/>
		/// <param name="rowCount"/>
		/// <param name="cellWidth"/>
		/// <param name="cellHeight"/>
		public LayoutTable(int columnCount, int rowCount, int cellWidth, int cellHeight)
			: base() {

			// The values are stored as given, with no checks for zero or negative numbers.
			ColumnCount = columnCount;
			RowCount = rowCount;
			CellWidth = cellWidth;
			CellHeight = cellHeight;
		}

		/// <summary>
		/// Gets or sets the ColumnCount.
		/// </summary>
		public int ColumnCount { get; set; }

		/// <summary>
		/// Gets or sets the RowCount.
		/// </summary>
		public int RowCount { get; set; }

		/// <summary>
		/// Gets or sets the CellWidth.
		/// </summary>
		public int CellWidth { get; set; }

		/// <summary>
		/// Gets or sets the CellHeight.
		/// </summary>
		public int CellHeight { get; set; }
	}

}
