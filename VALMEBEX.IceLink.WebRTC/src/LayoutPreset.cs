/*
 * Holds the layout settings for one local video view and any number of remote views, and turns
 * them into pixel frames for a given layout area. Each size and margin comes as a pair: a fixed
 * pixel value and a fraction of the area. Setting one half of a pair zeroes the other, and the
 * layout code uses the pixel value whenever it is positive. CalculateLayout picks a helper based
 * on Mode. Each helper builds frames in top-left coordinates, mostly by calling
 * CalculateInlineFrames, which tiles a rectangle with a grid chosen by CalculateTable;
 * TransformFrame then mirrors the frames for the requested origin. The float and block helpers
 * write a 0.25 default back into the preset when neither half of a size pair is set, so the first
 * layout call can change the preset's state.
 */
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC {

	/// <summary>
	/// Describes a view layout that can be applied to a video view, when rendering video frames.
	/// </summary>
	public class LayoutPreset : Dynamic {

		/// <summary>
		/// Constructs a layout preset. Allows you to specify common layout options and then
		/// apply them to view layouts when rendering frames.
		/// </summary>
		public LayoutPreset() {
			// Every size, margin and fraction starts at 0, so the first float or block layout
			// fills in the 0.25 size defaults.
			Mode = LayoutMode.FloatLocal;
			Direction = LayoutDirection.Horizontal;
			Alignment = LayoutAlignment.BottomRight;
		}

		/// <summary>
		/// Gets or sets the layout mode to use.
		/// </summary>
		public LayoutMode Mode {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the layout direction to use when ordering frames.
		/// </summary>
		public LayoutDirection Direction {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the layout alignment to use when arranging views.
		/// </summary>
		public LayoutAlignment Alignment {
			get;
			set;
		}

		/// <summary>
		/// Fraction half of the float width pair, paired with _FloatWidth. Because each setter
		/// zeroes its partner, at most one field of each pair is nonzero at any time.
		/// </summary>
		private double _FloatWidthPercent;
		/// <summary>
		/// Gets or sets the relative width of each view, in percentage terms. Only used in floating layout modes.
		/// </summary>
		public double FloatWidthPercent {
			get {
				return _FloatWidthPercent;
			}
			set {
				// The value is a fraction of the layout dimension, not a number out of 100, so it
				// is clamped to the range 0 to 1; for example, 0.25 on a 1280 pixel wide area
				// gives 320.
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_FloatWidthPercent = value;
				// Clearing the pixel partner lets CalculateFloatFrames fall back to this fraction,
				// since that method prefers a positive pixel value.
				_FloatWidth = 0;
			}
		}

		private double _FloatHeightPercent;
		/// <summary>
		/// Gets or sets the relative height of each view, in percentage terms. Only used in floating layout modes.
		/// </summary>
		public double FloatHeightPercent {
			get {
				return _FloatHeightPercent;
			}
			set {
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_FloatHeightPercent = value;
				_FloatHeight = 0;
			}
		}

		private double _FloatMarginXPercent;
		/// <summary>
		/// Gets or sets the relative horizontal margin, in percentage terms. Only used in floating layout modes.
		/// </summary>
		public double FloatMarginXPercent {
			get {
				return _FloatMarginXPercent;
			}
			set {
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_FloatMarginXPercent = value;
				_FloatMarginX = 0;
			}
		}

		private double _FloatMarginYPercent;
		/// <summary>
		/// Gets or sets the relative vertical margin, in percentage terms. Only used in floating layout modes.
		/// </summary>
		public double FloatMarginYPercent {
			get {
				return _FloatMarginYPercent;
			}
			set {
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_FloatMarginYPercent = value;
				_FloatMarginY = 0;
			}
		}

		/// <summary>
		/// Pixel half of the float width pair. It is used as is when positive and is not clamped.
		/// </summary>
		private int _FloatWidth;
		/// <summary>
		/// Gets or sets the planned width of a view. Only used in floating layout modes.
		/// </summary>
		public int FloatWidth {
			get {
				return _FloatWidth;
			}
			set {
				_FloatWidth = value;
				// Assigning any pixel value, even 0, clears the fraction. Setting this to 0
				// therefore leaves both halves unset, and the 0.25 default applies on the next
				// layout.
				_FloatWidthPercent = 0;
			}
		}

		private int _FloatHeight;
		/// <summary>
		/// Gets or sets the planned height of a view. Only used in floating layout modes.
		/// </summary>
		public int FloatHeight {
			get {
				return _FloatHeight;
			}
			set {
				_FloatHeight = value;
				_FloatHeightPercent = 0;
			}
		}

		private int _FloatMarginX;
		/// <summary>
		/// Gets or sets the planned horizontal margin. Only used in floating layout modes.
		/// </summary>
		public int FloatMarginX {
			get {
				return _FloatMarginX;
			}
			set {
				_FloatMarginX = value;
				_FloatMarginXPercent = 0;
			}
		}

		private int _FloatMarginY;
		/// <summary>
		/// Gets or sets the planned vertical margin. Only used in floating layout modes.
		/// </summary>
		public int FloatMarginY {
			get {
				return _FloatMarginY;
			}
			set {
				_FloatMarginY = value;
				_FloatMarginYPercent = 0;
			}
		}

		/// <summary>
		/// Fraction half of the block width pair. It follows the same pairing and clamping rules as
		/// the float fractions, but only CalculateBlockFrame reads it.
		/// </summary>
		private double _BlockWidthPercent;
		/// <summary>
		/// Gets or sets the relative width of each view, in percentage terms. Only used in block layout mode.
		/// </summary>
		public double BlockWidthPercent {
			get {
				return _BlockWidthPercent;
			}
			set {
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_BlockWidthPercent = value;
				_BlockWidth = 0;
			}
		}

		private double _BlockHeightPercent;
		/// <summary>
		/// Gets or sets the relative height of each view, in percentage terms. Only used in block layout mode.
		/// </summary>
		public double BlockHeightPercent {
			get {
				return _BlockHeightPercent;
			}
			set {
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_BlockHeightPercent = value;
				_BlockHeight = 0;
			}
		}

		private double _BlockMarginXPercent;
		/// <summary>
		/// Gets or sets the relative horizontal margin, in percentage terms. Only used in block layout mode.
		/// </summary>
		public double BlockMarginXPercent {
			get {
				return _BlockMarginXPercent;
			}
			set {
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_BlockMarginXPercent = value;
				_BlockMarginX = 0;
			}
		}

		private double _BlockMarginYPercent;
		/// <summary>
		/// Gets or sets the relative vertical margin, in percentage terms. Only used in block layout mode.
		/// </summary>
		public double BlockMarginYPercent {
			get {
				return _BlockMarginYPercent;
			}
			set {
				if (value < 0) {
					value = 0;
				}
				if (value > 1) {
					value = 1;
				}
				_BlockMarginYPercent = value;
				_BlockMarginY = 0;
			}
		}

		/// <summary>
		/// Pixel width of the local block frame. When positive, it overrides BlockWidthPercent in
		/// CalculateBlockFrame.
		/// </summary>
		private int _BlockWidth;
		/// <summary>
		/// Gets or sets the planned width of the local view. Only used in block layout mode.
		/// </summary>
		public int BlockWidth {
			get {
				return _BlockWidth;
			}
			set {
				_BlockWidth = value;
				_BlockWidthPercent = 0;
			}
		}

		private int _BlockHeight;
		/// <summary>
		/// Gets or sets the planned height of the local view. Only used in block layout mode.
		/// </summary>
		public int BlockHeight {
			get {
				return _BlockHeight;
			}
			set {
				_BlockHeight = value;
				_BlockHeightPercent = 0;
			}
		}

		private int _BlockMarginX;
		/// <summary>
		/// Gets or sets the planned horizontal margin between group of views. Only used in block layout mode.
		/// </summary>
		public int BlockMarginX {
			get {
				return _BlockMarginX;
			}
			set {
				_BlockMarginX = value;
				_BlockMarginXPercent = 0;
			}
		}

		private int _BlockMarginY;
		/// <summary>
		/// Gets or sets the planned vertical margin between group of views. Only used in block layout mode.
		/// </summary>
		public int BlockMarginY {
			get {
				return _BlockMarginY;
			}
			set {
				_BlockMarginY = value;
				_BlockMarginYPercent = 0;
			}
		}

		/// <summary>
		/// Gets or sets the planned margin between inline views.
		/// </summary>
		public int InlineMargin {
			// Total gap between adjacent inline frames. The outer edges of a tiled area stay
			// flush, because CalculateInlineFrames widens its grid by this amount and
			// CalculateInlineFrame shrinks each cell by it.
			get;
			set;
		}

		/// <summary>
		/// Copies this preset's layout values to a provided preset.
		/// </summary>
		/// <param name="preset"></param>
		public void CopyToPreset(LayoutPreset preset) {
			// Mode, direction and alignment are copied without conditions; the sizes are handled
			// below.
			preset.Mode = Mode;
			preset.Direction = Direction;
			preset.Alignment = Alignment;
			// Every size is zeroed first, so the target keeps none of its own previous sizes. Each
			// zero assignment also zeroes the partner, which does no harm.
			preset.FloatWidth = 0;
			preset.FloatHeight = 0;
			preset.FloatMarginX = 0;
			preset.FloatMarginY = 0;
			preset.FloatWidthPercent = 0;
			preset.FloatHeightPercent = 0;
			preset.FloatMarginXPercent = 0;
			preset.FloatMarginYPercent = 0;
			preset.BlockWidth = 0;
			preset.BlockHeight = 0;
			preset.BlockMarginX = 0;
			preset.BlockMarginY = 0;
			preset.BlockWidthPercent = 0;
			preset.BlockHeightPercent = 0;
			preset.BlockMarginXPercent = 0;
			preset.BlockMarginYPercent = 0;
			preset.InlineMargin = 0;
			// Only positive values are copied. Since the source holds at most one nonzero value
			// per pair, copying pixels and then fractions cannot overwrite a pair. A negative
			// pixel value or InlineMargin ends up as 0 in the target.
			if (FloatWidth > 0) {
				preset.FloatWidth = FloatWidth;
			}
			if (FloatHeight > 0) {
				preset.FloatHeight = FloatHeight;
			}
			if (FloatMarginX > 0) {
				preset.FloatMarginX = FloatMarginX;
			}
			if (FloatMarginY > 0) {
				preset.FloatMarginY = FloatMarginY;
			}
			if (FloatWidthPercent > 0) {
				preset.FloatWidthPercent = FloatWidthPercent;
			}
			if (FloatHeightPercent > 0) {
				preset.FloatHeightPercent = FloatHeightPercent;
			}
			if (FloatMarginXPercent > 0) {
				preset.FloatMarginXPercent = FloatMarginXPercent;
			}
			if (FloatMarginYPercent > 0) {
				preset.FloatMarginYPercent = FloatMarginYPercent;
			}
			if (BlockWidth > 0) {
				preset.BlockWidth = BlockWidth;
			}
			if (BlockHeight > 0) {
				preset.BlockHeight = BlockHeight;
			}
			if (BlockMarginX > 0) {
				preset.BlockMarginX = BlockMarginX;
			}
			if (BlockMarginY > 0) {
				preset.BlockMarginY = BlockMarginY;
			}
			if (BlockWidthPercent > 0) {
				preset.BlockWidthPercent = BlockWidthPercent;
			}
			if (BlockHeightPercent > 0) {
				preset.BlockHeightPercent = BlockHeightPercent;
			}
			if (BlockMarginXPercent > 0) {
				preset.BlockMarginXPercent = BlockMarginXPercent;
			}
			if (BlockMarginYPercent > 0) {
				preset.BlockMarginYPercent = BlockMarginYPercent;
			}
			if (InlineMargin > 0) {
				preset.InlineMargin = InlineMargin;
			}
		}

		/// <summary>
		/// Applies the provided preset's layout values to this preset.
		/// </summary>
		/// <param name="preset"></param>
		public void ApplyPreset(LayoutPreset preset) {
			// Mirror of CopyToPreset: this preset takes the given preset's enums, and then its
			// sizes.
			Mode = preset.Mode;
			Direction = preset.Direction;
			Alignment = preset.Alignment;
			// Clears this preset's sizes first, so a value the source lacks does not survive here.
			FloatWidth = 0;
			FloatHeight = 0;
			FloatMarginX = 0;
			FloatMarginY = 0;
			FloatWidthPercent = 0;
			FloatHeightPercent = 0;
			FloatMarginXPercent = 0;
			FloatMarginYPercent = 0;
			BlockWidth = 0;
			BlockHeight = 0;
			BlockMarginX = 0;
			BlockMarginY = 0;
			BlockWidthPercent = 0;
			BlockHeightPercent = 0;
			BlockMarginXPercent = 0;
			BlockMarginYPercent = 0;
			InlineMargin = 0;
			// Copies positive values only, so negative pixel values become 0, the same as in
			// CopyToPreset.
			if (preset.FloatWidth > 0) {
				FloatWidth = preset.FloatWidth;
			}
			if (preset.FloatHeight > 0) {
				FloatHeight = preset.FloatHeight;
			}
			if (preset.FloatMarginX > 0) {
				FloatMarginX = preset.FloatMarginX;
			}
			if (preset.FloatMarginY > 0) {
				FloatMarginY = preset.FloatMarginY;
			}
			if (preset.FloatWidthPercent > 0) {
				FloatWidthPercent = preset.FloatWidthPercent;
			}
			if (preset.FloatHeightPercent > 0) {
				FloatHeightPercent = preset.FloatHeightPercent;
			}
			if (preset.FloatMarginXPercent > 0) {
				FloatMarginXPercent = preset.FloatMarginXPercent;
			}
			if (preset.FloatMarginYPercent > 0) {
				FloatMarginYPercent = preset.FloatMarginYPercent;
			}
			if (preset.BlockWidth > 0) {
				BlockWidth = preset.BlockWidth;
			}
			if (preset.BlockHeight > 0) {
				BlockHeight = preset.BlockHeight;
			}
			if (preset.BlockMarginX > 0) {
				BlockMarginX = preset.BlockMarginX;
			}
			if (preset.BlockMarginY > 0) {
				BlockMarginY = preset.BlockMarginY;
			}
			if (preset.BlockWidthPercent > 0) {
				BlockWidthPercent = preset.BlockWidthPercent;
			}
			if (preset.BlockHeightPercent > 0) {
				BlockHeightPercent = preset.BlockHeightPercent;
			}
			if (preset.BlockMarginXPercent > 0) {
				BlockMarginXPercent = preset.BlockMarginXPercent;
			}
			if (preset.BlockMarginYPercent > 0) {
				BlockMarginYPercent = preset.BlockMarginYPercent;
			}
			if (preset.InlineMargin > 0) {
				InlineMargin = preset.InlineMargin;
			}
		}

		/// <summary>
		/// Gets a pre-defined layout preset use for video conferencing.
		/// </summary>
		public static LayoutPreset Skype {
			get {
				// The platform check runs on every get, and each branch builds a new instance, so
				// callers can change the returned preset without affecting later gets. On mobile
				// this returns the float-local preset built further down.
				if (DefaultProviders.IsMobile()) {
					return Facetime;
				}
                else {
                    // Desktop: the local view is a block one third of the area in each dimension,
                    // centered on the bottom edge, with 10 pixel margins. The remote views tile
                    // the space above it with 10 pixel gaps.
                    return new LayoutPreset() {
						Mode = LayoutMode.Block,
						Direction = LayoutDirection.Horizontal,
						Alignment = LayoutAlignment.Bottom,
						BlockMarginX = 10,
						BlockMarginY = 10,
						BlockWidthPercent = 1d / 3d,
						BlockHeightPercent = 1d / 3d,
						InlineMargin = 10
					};
				}
			}
		}

		/// <summary>
		/// Gets a pre-defined layout preset use for video conferencing.
		/// </summary>
		public static LayoutPreset GoogleHangouts {
			get {
				if (DefaultProviders.IsMobile()) {
					// Mobile: the local view fills the area, and the remote views form a strip of
					// quarter-size frames in the bottom-right corner. A 0 horizontal margin places
					// them flush against the right edge, 10 pixels above the bottom. Direction
					// keeps the constructor's Horizontal.
					return new LayoutPreset() {
						Mode = LayoutMode.FloatRemote,
						Alignment = LayoutAlignment.BottomRight,
						FloatMarginX = 0,
						FloatMarginY = 10,
						FloatWidthPercent = 0.25,
						FloatHeightPercent = 0.25,
						InlineMargin = 5
					};
				}
				else {
					// Desktop: the local view is a block two thirds of the area in each dimension,
					// centered at the top with no margins. The remote views tile the strip below
					// it.
					return new LayoutPreset() {
						Mode = LayoutMode.Block,
						Alignment = LayoutAlignment.Top,
						BlockWidthPercent = 2d / 3d,
						BlockHeightPercent = 2d / 3d,
						InlineMargin = 0
					};
				}
			}
		}

		/// <summary>
		/// Gets a pre-defined layout preset use for short video conferencing.
		/// </summary>
		public static LayoutPreset Facetime {
			get {
				// On a 1280x720 area with at least one remote view, the local frame comes out as
				// 320x180 at x 1280-320-10=950 and y 720-180-10=530. The remote views tile the
				// whole area.
				return new LayoutPreset() {
					Mode = LayoutMode.FloatLocal,
					Alignment = LayoutAlignment.BottomRight,
					FloatMarginX = 10,
					FloatMarginY = 10,
					FloatWidthPercent = 0.25,
					FloatHeightPercent = 0.25,
					InlineMargin = 0
				};
			}
		}

		/// <summary>
		/// No longer supported.
		/// </summary>
		[System.Obsolete]
		public LayoutMode PreviewMode {
			get {
				// Alias kept for compatibility; it reads and writes Mode.
				return Mode;
			}
			set {
				Mode = value;
			}
		}

		/// <summary>
		/// No longer supported.
		/// </summary>
		[System.Obsolete]
		public int PreviewPadding {
			get {
				// Reads back only FloatMarginX. The setter writes the same pixel margin into all
				// four margin properties, which also clears their fractions.
				return FloatMarginX;
			}
			set {
				FloatMarginX = value;
				FloatMarginY = value;
				BlockMarginX = value;
				BlockMarginY = value;
			}
		}

		/// <summary>
		/// No longer supported.
		/// </summary>
		[System.Obsolete]
		public LayoutAlignment PreviewAlignment {
			get {
				return Alignment;
			}
			set {
				Alignment = value;
			}
		}

		/// <summary>
		/// No longer supported.
		/// </summary>
		[System.Obsolete]
		public double PreviewSize {
			get {
				// Reads back only FloatWidthPercent. The setter writes one fraction into all four
				// size fractions, which clears their pixel sizes.
				return FloatWidthPercent;
			}
			set {
				FloatWidthPercent = value;
				FloatHeightPercent = value;
				BlockWidthPercent = value;
				BlockHeightPercent = value;
			}
		}

		/// <summary>
		/// No longer supported.
		/// </summary>
		[System.Obsolete]
		public int CellMargin {
			get {
				// Alias for InlineMargin.
				return InlineMargin;
			}
			set {
				InlineMargin = value;
			}
		}

		/// <summary>
		/// Calculates the layout using the specified presets.
		/// </summary>
		/// <param name="layoutWidth"></param>
		/// <param name="layoutHeight"></param>
		/// <param name="remoteCount"></param>
		/// <param name="origin"></param>
		/// <returns></returns>
		public Layout CalculateLayout(int layoutWidth, int layoutHeight, int remoteCount, LayoutOrigin origin) {
			// Negative dimensions are treated as an empty area; every helper below assumes
			// non-negative sizes.
			if (layoutWidth < 0) {
				layoutWidth = 0;
			}
			if (layoutHeight < 0) {
				layoutHeight = 0;
			}

			Layout layout = new Layout();
			// With no remote views, the local view fills the area whatever Mode is set to.
			if (remoteCount == 0) {
				layout = GetSingleLayout(layoutWidth, layoutHeight);
			}
			else if (Mode == LayoutMode.FloatLocal) { // local float mode
				layout = GetFloatLocalLayout(layoutWidth, layoutHeight, remoteCount);
			}
			else if (Mode == LayoutMode.FloatRemote) { // remote float mode
				layout = GetFloatRemoteLayout(layoutWidth, layoutHeight, remoteCount);
			}
			else if (Mode == LayoutMode.Block) { // block mode
				layout = GetBlockLayout(layoutWidth, layoutHeight, remoteCount);
			}
			else { // inline mode
				// Any Mode other than the three checked above is laid out inline.
				layout = GetInlineLayout(layoutWidth, layoutHeight, remoteCount);
			}

			// All helpers work with a top-left origin. The frames are mirrored in place only after
			// every frame exists, because TransformFrame needs the full layout size.
			TransformFrame(layout.LocalFrame, origin, layoutWidth, layoutHeight);
			foreach (LayoutFrame remoteFrame in layout.RemoteFrames) {
				TransformFrame(remoteFrame, origin, layoutWidth, layoutHeight);
			}

			return layout;
		}

		/// <summary>
		/// The local frame covers the whole area; RemoteFrames is not assigned here.
		/// </summary>
		private static Layout GetSingleLayout(int layoutWidth, int layoutHeight) {
			Layout layout = new Layout();
			layout.LocalFrame = new LayoutFrame(0, 0, layoutWidth, layoutHeight);
			return layout;
		}

		/// <summary>
		/// The local view is a single float frame placed by Alignment and the float margins. The
		/// remote views tile the entire area underneath it, starting at 0,0.
		/// </summary>
		private Layout GetFloatLocalLayout(int layoutWidth, int layoutHeight, int remoteCount) {
			Layout layout = new Layout();
			layout.LocalFrame = CalculateFloatFrame(layoutWidth, layoutHeight);
			layout.RemoteFrames = CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount, 0, 0);
			return layout;
		}

		/// <summary>
		/// The opposite arrangement to float-local: the local view fills the area, and the remote
		/// views are float frames laid over it.
		/// </summary>
		private Layout GetFloatRemoteLayout(int layoutWidth, int layoutHeight, int remoteCount) {
			Layout layout = new Layout();
			layout.LocalFrame = CalculateFillFrame(layoutWidth, layoutHeight);
			layout.RemoteFrames = CalculateFloatFrames(layoutWidth, layoutHeight, remoteCount);
			return layout;
		}

		/// <summary>
		/// Places the local block with CalculateBlockFrame, then tiles the remote views into the
		/// area the block does not occupy. The block's margins come back as out values, so the
		/// remote area can leave a gap next to the block.
		/// </summary>
		private Layout GetBlockLayout(int layoutWidth, int layoutHeight, int remoteCount) {
			int blockMarginX;
			int blockMarginY;
			LayoutFrame blockFrame = CalculateBlockFrame(layoutWidth, layoutHeight, out blockMarginX, out blockMarginY);

			List<LayoutFrame> remoteFramesList = new List<LayoutFrame>();
			// For Center alignment, the remote views are split into two groups on either side of
			// the block. The first group gets floor(n/2) views, so a single remote view always
			// goes in the second group.
			if (Alignment == LayoutAlignment.Center) {
				int firstRemoteCount = DivideByTwo(remoteCount);
				int lastRemoteCount = remoteCount - firstRemoteCount;
				int lastX = 0;
				int lastY = 0;

				if (Direction == LayoutDirection.Vertical) {
					// Vertical direction puts the groups left and right of the block. For a 1000
					// pixel width with a 250 pixel block and 10 pixel margins, the block band is
					// 270, each side is floor(730/2)=365 wide, and the second group starts at x
					// 635.
					int remoteTotalWidth = blockFrame.Width + blockMarginX + blockMarginX;
					layoutWidth = DivideByTwo(layoutWidth - remoteTotalWidth);
					lastX = layoutWidth + remoteTotalWidth;
				}
				else {
					// Horizontal direction puts the groups above and below the block, using the
					// same arithmetic on heights.
					int remoteTotalHeight = blockFrame.Height + blockMarginY + blockMarginY;
					layoutHeight = DivideByTwo(layoutHeight - remoteTotalHeight);
					lastY = layoutHeight + remoteTotalHeight;
				}

				if (firstRemoteCount > 0) {
					remoteFramesList.AddRange(CalculateInlineFrames(layoutWidth, layoutHeight, firstRemoteCount, 0, 0));
				}
				if (lastRemoteCount > 0) {
					remoteFramesList.AddRange(CalculateInlineFrames(layoutWidth, layoutHeight, lastRemoteCount, lastX, lastY));
				}
			}
			else {
				// The other alignments reserve the block's size plus one margin along a single
				// edge. The remote grid is shrunk by that amount and, when the block sits at the
				// top or left, is shifted past it.
				int marginX = 0;
				int marginY = 0;
				int totalWidth = blockFrame.Width + blockMarginX;
				int totalHeight = blockFrame.Height + blockMarginY;

				// For example, on 1280x720 with a 240 pixel high block and a 10 pixel margin, the
				// remote views tile 1280x470 starting at y 250.
				if (Alignment == LayoutAlignment.Top) {
					marginY = totalHeight;
					layoutHeight -= totalHeight;
				}
				else if (Alignment == LayoutAlignment.Bottom) {
					layoutHeight -= totalHeight;
				}
				else if (Alignment == LayoutAlignment.Left) {
					marginX = totalWidth;
					layoutWidth -= totalWidth;
				}
				else if (Alignment == LayoutAlignment.Right) {
					layoutWidth -= totalWidth;
				}
				else if (Direction == LayoutDirection.Vertical) {
					if (Alignment == LayoutAlignment.TopLeft ||
						Alignment == LayoutAlignment.BottomLeft) {
						marginX = totalWidth;
					}
					layoutWidth -= totalWidth;
				}
				else {
					if (Alignment == LayoutAlignment.TopLeft ||
						Alignment == LayoutAlignment.TopRight) {
						marginY = totalHeight;
					}
					layoutHeight -= totalHeight;
				}

				remoteFramesList.AddRange(CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount, marginX, marginY));
			}

			Layout layout = new Layout();
			layout.LocalFrame = blockFrame;
			layout.RemoteFrames = remoteFramesList.ToArray();
			return layout;
		}

		/// <summary>
		/// Tiles the local view and all remote views as one grid of remoteCount+1 cells, picks one
		/// cell for the local view based on Alignment, and gives every other cell, in order, to the
		/// remote views. If no branch matches, cell 0 is used.
		/// </summary>
		private Layout GetInlineLayout(int layoutWidth, int layoutHeight, int remoteCount) {
			LayoutFrame[] layoutFrames = CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount + 1, 0, 0);

			int centerIndex = 0;
			if (Alignment == LayoutAlignment.TopLeft) {
				centerIndex = 0;
			}
			else if (Alignment == LayoutAlignment.Top) {
				// Takes the middle cell of the top row, rounding toward the later one. With four
				// frames in a 2x2 grid, the top row is [0,1] and index 1 (top right) is chosen.
				int[] topRowIndexes = GetTopRowIndexes(layoutFrames);
				centerIndex = topRowIndexes[DivideByTwo(topRowIndexes.Length)];
			}
			else if (Alignment == LayoutAlignment.TopRight) {
				// Frames are ordered row by row in Horizontal direction and column by column in
				// Vertical direction. So the top-right cell is the last of the top row in one case
				// and the first of the right column in the other.
				if (Direction == LayoutDirection.Horizontal) {
					int[] topRowIndexes = GetTopRowIndexes(layoutFrames);
					centerIndex = topRowIndexes[topRowIndexes.Length - 1];
				}
				else {
					int[] rightColumnIndexes = GetRightColumnIndexes(layoutFrames);
					centerIndex = rightColumnIndexes[0];
				}
			}
			else if (Alignment == LayoutAlignment.Left) {
				int[] leftColumnIndexes = GetLeftColumnIndexes(layoutFrames);
				centerIndex = leftColumnIndexes[DivideByTwo(leftColumnIndexes.Length)];
			}
			else if (Alignment == LayoutAlignment.Center) {
				if (Direction == LayoutDirection.Horizontal) {
					int[] centerRowIndexes = GetCenterRowIndexes(layoutFrames);
					centerIndex = centerRowIndexes[DivideByTwo(centerRowIndexes.Length)];
				}
				else {
					int[] centerColumnIndexes = GetCenterColumnIndexes(layoutFrames);
					centerIndex = centerColumnIndexes[DivideByTwo(centerColumnIndexes.Length)];
				}
			}
			else if (Alignment == LayoutAlignment.Right) {
				int[] rightColumnIndexes = GetRightColumnIndexes(layoutFrames);
				centerIndex = rightColumnIndexes[DivideByTwo(rightColumnIndexes.Length)];
			}
			else if (Alignment == LayoutAlignment.BottomLeft) {
				if (Direction == LayoutDirection.Horizontal) {
					int[] bottomRowIndexes = GetBottomRowIndexes(layoutFrames);
					centerIndex = bottomRowIndexes[0];
				}
				else {
					int[] leftColumnIndexes = GetLeftColumnIndexes(layoutFrames);
					centerIndex = leftColumnIndexes[leftColumnIndexes.Length - 1];
				}
			}
			else if (Alignment == LayoutAlignment.Bottom) {
				int[] bottomRowIndexes = GetBottomRowIndexes(layoutFrames);
				centerIndex = bottomRowIndexes[DivideByTwo(bottomRowIndexes.Length)];
			}
			else if (Alignment == LayoutAlignment.BottomRight) {
				// The grid ends at the bottom-right in both directions, so the last frame is used.
				centerIndex = layoutFrames.Length - 1;
			}

			Layout layout = new Layout();
			layout.LocalFrame = layoutFrames[centerIndex];
			layout.RemoteFrames = SpliceLayoutFrame(layoutFrames, centerIndex);
			return layout;
		}

		/// <summary>
		/// Collects, in frame order, the indexes of frames whose Y equals the smallest Y. It counts
		/// the matches in a first pass so the result array can be sized exactly before the second
		/// pass fills it. The other row and column finders below use the same two passes.
		/// </summary>
		private int[] GetTopRowIndexes(LayoutFrame[] frames) {
			int yMin = GetYMin(frames);
			int count = 0;
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].Y == yMin) {
					count++;
				}
			}
			int i = 0;
			int[] results = new int[count];
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].Y == yMin) {
					results[i++] = a;
				}
			}
			return results;
		}

		private int[] GetBottomRowIndexes(LayoutFrame[] frames) {
			int yMax = GetYMax(frames);
			int count = 0;
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].Y == yMax) {
					count++;
				}
			}
			int i = 0;
			int[] results = new int[count];
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].Y == yMax) {
					results[i++] = a;
				}
			}
			return results;
		}

		private int[] GetLeftColumnIndexes(LayoutFrame[] frames) {
			int xMin = GetXMin(frames);
			int count = 0;
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].X == xMin) {
					count++;
				}
			}
			int i = 0;
			int[] results = new int[count];
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].X == xMin) {
					results[i++] = a;
				}
			}
			return results;
		}

		private int[] GetRightColumnIndexes(LayoutFrame[] frames) {
			int xMax = GetXMax(frames);
			int count = 0;
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].X == xMax) {
					count++;
				}
			}
			int i = 0;
			int[] results = new int[count];
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].X == xMax) {
					results[i++] = a;
				}
			}
			return results;
		}

		/// <summary>
		/// Uses the Y returned by GetYMid, which is always the Y of an existing frame, so at least
		/// one index matches.
		/// </summary>
		private int[] GetCenterRowIndexes(LayoutFrame[] frames) {
			int yMid = GetYMid(frames);
			int count = 0;
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].Y == yMid) {
					count++;
				}
			}
			int i = 0;
			int[] results = new int[count];
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].Y == yMid) {
					results[i++] = a;
				}
			}
			return results;
		}

		private int[] GetCenterColumnIndexes(LayoutFrame[] frames) {
			int xMid = GetXMid(frames);
			int count = 0;
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].X == xMid) {
					count++;
				}
			}
			int i = 0;
			int[] results = new int[count];
			for (int a = 0; a < frames.Length; a++) {
				if (frames[a].X == xMid) {
					results[i++] = a;
				}
			}
			return results;
		}

		/// <summary>
		/// Linear scan that starts from the first frame's X; the Y, max and min variants work the
		/// same way.
		/// </summary>
		private static int GetXMin(LayoutFrame[] frames) {
			if (frames.Length == 0) {
				return frames[0].X;
			}
			int result = frames[0].X;
			for (int a = 1; a < frames.Length; a++) {
				LayoutFrame frame = frames[a];
				if (frame.X < result) {
					result = frame.X;
				}
			}
			return result;
		}

		private static int GetYMin(LayoutFrame[] frames) {
			if (frames.Length == 0) {
				return frames[0].Y;
			}
			int result = frames[0].Y;
			for (int a = 1; a < frames.Length; a++) {
				LayoutFrame frame = frames[a];
				if (frame.Y < result) {
					result = frame.Y;
				}
			}
			return result;
		}

		private static int GetXMax(LayoutFrame[] frames) {
			if (frames.Length == 0) {
				return frames[0].X;
			}
			int result = frames[0].X;
			for (int a = 1; a < frames.Length; a++) {
				LayoutFrame frame = frames[a];
				if (frame.X > result) {
					result = frame.X;
				}
			}
			return result;
		}

		private static int GetYMax(LayoutFrame[] frames) {
			if (frames.Length == 0) {
				return frames[0].Y;
			}
			int result = frames[0].Y;
			for (int a = 1; a < frames.Length; a++) {
				LayoutFrame frame = frames[a];
				if (frame.Y > result) {
					result = frame.Y;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the existing frame X nearest to the midpoint of the X range; ties keep the
		/// earlier frame because of the strict comparison. With columns at 0, 320 and 640, the
		/// midpoint 320 is itself a column. With columns at 0 and 640, both lie 320 away, so the X
		/// of frame 0 is returned.
		/// </summary>
		private static int GetXMid(LayoutFrame[] frames) {
			int xMin = GetXMin(frames);
			int xMax = GetXMax(frames);
			if (xMin == xMax) {
				return xMin;
			}
			else {
				int xMid = DivideByTwo(xMin + xMax);
				int xClosest = frames[0].X;
				int xDistanceClosest = MathAssistant.Abs(xMid - xClosest);
				for (int a = 1; a < frames.Length; a++) {
					LayoutFrame frame = frames[a];
					int x = frame.X;
					int xDistance = MathAssistant.Abs(xMid - x);
					if (xDistance < xDistanceClosest) {
						xClosest = x;
						xDistanceClosest = xDistance;
					}
				}
				return xClosest;
			}
		}

		private static int GetYMid(LayoutFrame[] frames) {
			int yMin = GetYMin(frames);
			int yMax = GetYMax(frames);
			if (yMin == yMax) {
				return yMin;
			}
			else {
				int yMid = DivideByTwo(yMin + yMax);
				int yClosest = frames[0].Y;
				int yDistanceClosest = MathAssistant.Abs(yMid - yClosest);
				for (int a = 1; a < frames.Length; a++) {
					LayoutFrame frame = frames[a];
					int y = frame.Y;
					int yDistance = MathAssistant.Abs(yMid - y);
					if (yDistance < yDistanceClosest) {
						yClosest = y;
						yDistanceClosest = yDistance;
					}
				}
				return yClosest;
			}
		}

		/// <summary>
		/// Returns a new array without the element at index. For example, for four frames and index
		/// 2, it joins frames [0,1] with frame [3]. The input array is not changed.
		/// </summary>
		private static LayoutFrame[] SpliceLayoutFrame(LayoutFrame[] frames, int index) {
			int lastIndex = index + 1;
			return MergeLayoutFrames(
				TakeLayoutFrames(frames, 0, index),
				TakeLayoutFrames(frames, lastIndex, frames.Length - lastIndex)
			);
		}

		/// <summary>
		/// Copies length consecutive elements starting at start. A length of 0 gives an empty
		/// array, which happens when the removed index is first or last.
		/// </summary>
		private static LayoutFrame[] TakeLayoutFrames(LayoutFrame[] frames, int start, int length) {
			LayoutFrame[] result = new LayoutFrame[length];
			for (int a = 0; a < result.Length; a++) {
				result[a] = frames[start + a];
			}
			return result;
		}

		/// <summary>
		/// Joins the two arrays, keeping the first array's elements ahead of the second's.
		/// </summary>
		private static LayoutFrame[] MergeLayoutFrames(LayoutFrame[] firstFrames, LayoutFrame[] lastFrames) {
			int firstLength = firstFrames.Length;
			int lastLength = lastFrames.Length;
			LayoutFrame[] result = new LayoutFrame[firstLength + lastLength];
			for (int a = 0; a < firstLength; a++) {
				result[a] = firstFrames[a];
			}
			for (int a = 0; a < lastLength; a++) {
				result[a + firstLength] = lastFrames[a];
			}
			return result;
		}

		private LayoutFrame CalculateFillFrame(int layoutWidth, int layoutHeight) {
			return new LayoutFrame(0, 0, layoutWidth, layoutHeight);
		}

		/// <summary>
		/// Lays out a single float frame with the same sizing and alignment rules as the float
		/// remote strip.
		/// </summary>
		private LayoutFrame CalculateFloatFrame(int layoutWidth, int layoutHeight) {
			LayoutFrame[] frames = CalculateFloatFrames(layoutWidth, layoutHeight, 1);
			return frames[0];
		}

		/// <summary>
		/// When neither the pixel nor the fraction value of a block dimension is set, 0.25 is
		/// stored into the preset itself. The default therefore stays for later layouts and for
		/// CopyToPreset.
		/// </summary>
		private LayoutFrame CalculateBlockFrame(int layoutWidth, int layoutHeight, out int marginX, out int marginY) {
			if (BlockWidth == 0 && BlockWidthPercent == 0) {
				BlockWidthPercent = 0.25;
			}
			if (BlockHeight == 0 && BlockHeightPercent == 0) {
				BlockHeightPercent = 0.25;
			}

			// A positive pixel value wins; otherwise the fraction is multiplied and truncated. For
			// example, one third of 1280 gives 426.
			int width = BlockWidth > 0 ? BlockWidth : (int)(layoutWidth * BlockWidthPercent);
			int height = BlockHeight > 0 ? BlockHeight : (int)(layoutHeight * BlockHeightPercent);
			marginX = BlockMarginX > 0 ? BlockMarginX : (int)(layoutWidth * BlockMarginXPercent);
			marginY = BlockMarginY > 0 ? BlockMarginY : (int)(layoutHeight * BlockMarginYPercent);

			// The block sits flush against the aligned edge; its margins are not applied here,
			// only returned for use by GetBlockLayout. Left and BottomLeft fall into the default
			// case, at x 0.
			int x = 0;
			switch (Alignment) {
				case LayoutAlignment.TopLeft:
				default:
					x = 0;
					break;
				case LayoutAlignment.Top:
				case LayoutAlignment.Center:
				case LayoutAlignment.Bottom:
					x = DivideByTwo(layoutWidth - width);
					break;
				case LayoutAlignment.TopRight:
				case LayoutAlignment.Right:
				case LayoutAlignment.BottomRight:
					x = layoutWidth - width;
					break;
			}

			int y = 0;
			switch (Alignment) {
				case LayoutAlignment.TopLeft:
				case LayoutAlignment.Top:
				case LayoutAlignment.TopRight:
				default:
					y = 0;
					break;
				case LayoutAlignment.Left:
				case LayoutAlignment.Center:
				case LayoutAlignment.Right:
					// The difference can be negative when the block is larger than the area;
					// DivideByTwo floors it.
					y = DivideByTwo(layoutHeight - height);
					break;
				case LayoutAlignment.BottomLeft:
				case LayoutAlignment.Bottom:
				case LayoutAlignment.BottomRight:
					y = layoutHeight - height;
					break;
			}

			return new LayoutFrame(x, y, width, height);
		}

		/// <summary>
		/// Sizes each float frame, stores the 0.25 defaults the same way CalculateBlockFrame does,
		/// and tiles count frames inside one strip box at 0,0. It then moves every frame so the box
		/// sits on the aligned edge, inset by the float margins.
		/// </summary>
		private LayoutFrame[] CalculateFloatFrames(int layoutWidth, int layoutHeight, int count) {
			if (FloatWidth == 0 && FloatWidthPercent == 0) {
				FloatWidthPercent = 0.25;
			}
			if (FloatHeight == 0 && FloatHeightPercent == 0) {
				FloatHeightPercent = 0.25;
			}

			int floatWidth = FloatWidth > 0 ? FloatWidth : (int)(layoutWidth * FloatWidthPercent);
			int floatHeight = FloatHeight > 0 ? FloatHeight : (int)(layoutHeight * FloatHeightPercent);
			int floatMarginX = FloatMarginX > 0 ? FloatMarginX : (int)(layoutWidth * FloatMarginXPercent);
			int floatMarginY = FloatMarginY > 0 ? FloatMarginY : (int)(layoutHeight * FloatMarginYPercent);
			// The strip grows along Direction to hold every frame but is capped at the layout
			// size. For example, two 320 pixel frames on a 1280 pixel width make a 640 pixel
			// strip.
			if (Direction == LayoutDirection.Horizontal) {
				floatWidth = MathAssistant.Min(layoutWidth, floatWidth * count);
			}
			else {
				floatHeight = MathAssistant.Min(layoutHeight, floatHeight * count);
			}
			LayoutFrame[] layoutFrames = CalculateInlineFrames(floatWidth, floatHeight, count, 0, 0);

			// Top alignments inset by the margin, middle alignments center the strip and ignore
			// the margin, and bottom alignments leave the margin below the strip. The horizontal
			// switch below follows the same pattern.
			switch (Alignment) {
				case LayoutAlignment.TopLeft:
				case LayoutAlignment.Top:
				case LayoutAlignment.TopRight:
					foreach (LayoutFrame frame in layoutFrames) {
						frame.Y += floatMarginY;
					}
					break;
				case LayoutAlignment.Left:
				case LayoutAlignment.Center:
				case LayoutAlignment.Right:
					foreach (LayoutFrame frame in layoutFrames) {
						frame.Y += DivideByTwo(layoutHeight - floatHeight);
					}
					break;
				case LayoutAlignment.BottomLeft:
				case LayoutAlignment.Bottom:
				case LayoutAlignment.BottomRight:
					foreach (LayoutFrame frame in layoutFrames) {
						frame.Y += layoutHeight - floatHeight - floatMarginY;
					}
					break;
			}

			switch (Alignment) {
				case LayoutAlignment.TopLeft:
				case LayoutAlignment.Left:
				case LayoutAlignment.BottomLeft:
					foreach (LayoutFrame frame in layoutFrames) {
						frame.X += floatMarginX;
					}
					break;
				case LayoutAlignment.Top:
				case LayoutAlignment.Center:
				case LayoutAlignment.Bottom:
					foreach (LayoutFrame frame in layoutFrames) {
						frame.X += DivideByTwo(layoutWidth - floatWidth);
					}
					break;
				case LayoutAlignment.TopRight:
				case LayoutAlignment.Right:
				case LayoutAlignment.BottomRight:
					foreach (LayoutFrame frame in layoutFrames) {
						frame.X += layoutWidth - floatWidth - floatMarginX;
					}
					break;
			}

			return layoutFrames;
		}

		/// <summary>
		/// Tiles count frames into the rectangle at baseX, baseY, filling rows left to right
		/// (Horizontal) or columns top to bottom (Vertical). The last row or column is handed to a
		/// recursive call so its frames can stretch across the full width or height.
		/// </summary>
		private LayoutFrame[] CalculateInlineFrames(int layoutWidth, int layoutHeight, int count, int baseX, int baseY) {
			List<LayoutFrame> layoutFrames = new List<LayoutFrame>();

			// The grid is sized with one extra margin, so n cells hold n frames plus n-1 gaps
			// exactly. For example, with width 1000, a 10 pixel margin and 3 columns, the cells
			// are floor(1010/3)=336 wide.
			LayoutTable table = CalculateTable(layoutWidth + InlineMargin, layoutHeight + InlineMargin, count);
			int columnCount = table.ColumnCount;
			int rowCount = table.RowCount;
			int cellWidth = table.CellWidth;
			int cellHeight = table.CellHeight;
			int cellMargin = DivideByTwo(InlineMargin);
			if (Direction == LayoutDirection.Horizontal) {
				int c = 0;
				int cWrapBaseY = baseY + cellMargin;
				// Flooring in CalculateTable leaves remainder pixels; the first rows each take one
				// extra pixel, so the rows fill the height exactly.
				int extraCellHeightWrapCount = layoutHeight - (rowCount * cellHeight) + InlineMargin;
				for (int rr = 0; rr < rowCount; rr++) {
					int extraCellHeight = (rr < extraCellHeightWrapCount) ? 1 : 0;
					int wrapColumnCount = columnCount;
					if (rr == rowCount - 1) {
						wrapColumnCount = count - c;
					}

					int cWrapBaseX = baseX + cellMargin;
					// The last row's frames are laid out again as a fresh grid in the height that
					// is left, starting at the current Y. For example, five frames on 1280x720 use
					// a 3x2 grid, and the last two frames become two 640x360 frames across the
					// full width.
					if (rr == rowCount - 1 && rowCount > 1) {
						int wrapLayoutWidth = cWrapBaseX - cellMargin;
						int wrapLayoutHeight = cWrapBaseY - cellMargin;
						layoutFrames.AddRange(CalculateInlineFrames(
							layoutWidth,
							baseY + layoutHeight - wrapLayoutHeight,
							wrapColumnCount,
							wrapLayoutWidth,
							wrapLayoutHeight
						));
					}
					else {

						// Spreads the width remainder the same way: width 1000, margin 10 and
						// three 336 pixel cells leave 2, so the cell widths are 337, 337 and 336
						// and the frames start at x 0, 337 and 674.
						int extraCellWidthRowCount = layoutWidth - (wrapColumnCount * cellWidth) + InlineMargin;
						for (int cc = 0; cc < wrapColumnCount; cc++) {
							int extraCellWidth = (cc < extraCellWidthRowCount) ? 1 : 0;

							LayoutFrame frame = CalculateInlineFrame(
								cWrapBaseX,
								cWrapBaseY,
								cellWidth + extraCellWidth,
								cellHeight + extraCellHeight
							);
							layoutFrames.Add(frame);
							cWrapBaseX += cellWidth + extraCellWidth;
							c++;
						}
					}
					cWrapBaseY += cellHeight + extraCellHeight;
				}
			}
			else {
				// Mirrors the Horizontal branch with columns in place of rows: the remainder
				// pixels go to the first columns, and the last column recurses into the remaining
				// width.
				int r = 0;
				int rCWrapBaseX = baseX + cellMargin;
				int extraCellWidthWrapCount = layoutWidth - (columnCount * cellWidth) + InlineMargin;
				for (int cc = 0; cc < columnCount; cc++) {
					int extraCellWidth = (cc < extraCellWidthWrapCount) ? 1 : 0;
					int wrapRowCount = rowCount;
					if (cc == columnCount - 1) {
						wrapRowCount = count - r;
					}

					int rWrapBaseY = baseY +  cellMargin;
					if (cc == columnCount - 1 && columnCount > 1) {
						int wrapLayoutWidth = rCWrapBaseX - cellMargin;
						int wrapLayoutHeight = rWrapBaseY - cellMargin;
						layoutFrames.AddRange(CalculateInlineFrames(
							baseX + layoutWidth - wrapLayoutWidth,
							layoutHeight,
							wrapRowCount,
							wrapLayoutWidth,
							wrapLayoutHeight
						));
					}
					else {

						int extraCellHeightColumnCount = layoutHeight - (wrapRowCount * cellHeight) + InlineMargin;
						for (int rr = 0; rr < wrapRowCount; rr++) {
							int extraCellHeight = (rr < extraCellHeightColumnCount) ? 1 : 0;

							LayoutFrame frame = CalculateInlineFrame(
								rCWrapBaseX,
								rWrapBaseY,
								cellWidth + extraCellWidth,
								cellHeight + extraCellHeight
							);
							layoutFrames.Add(frame);
							rWrapBaseY += cellHeight + extraCellHeight;
							r++;
						}
					}
					rCWrapBaseX += cellWidth + extraCellWidth;
				}
			}
			return layoutFrames.ToArray();
		}

		/// <summary>
		/// The half-margin shift cancels the half margin added to the cell origin, so the frame
		/// starts at the cell's true left edge. It is InlineMargin narrower, leaving the gap before
		/// the next cell.
		/// </summary>
		private LayoutFrame CalculateInlineFrame(int cellX, int cellY, int cellWidth, int cellHeight) {
			int cellMargin = DivideByTwo(InlineMargin);
			int x = cellX - cellMargin;
			int y = cellY - cellMargin;
			int width = cellWidth - InlineMargin;
			int height = cellHeight - InlineMargin;
			return new LayoutFrame(x, y, width, height);
		}

		/// <summary>
		/// Tries every column count from count down to 1, with rows = ceil(count/columns). It keeps
		/// the grid whose cells allow the largest square, meaning the smaller of cell width and
		/// height. Because of the &gt;= comparison, ties go to fewer columns.
		/// </summary>
		private static LayoutTable CalculateTable(int tableWidth, int tableHeight, int count) {
			double bestWidth = 0d;
			double bestColumnCount = 1d;
			double bestRowCount = 1d;

			// For four frames on 1280x720, both 3x2 and 2x2 give a 360 pixel square, and the later
			// 2x2 is chosen. For five frames, 3x2 wins with 360 over 4x2 with 320. A count of 0
			// skips the loop and returns one cell covering the whole table.
			for (double cc = count; cc >= 1; cc--) {
				double rc = MathAssistant.Ceil(count / cc);
				double cellWidth = tableWidth / cc;
				double cellHeight = tableHeight / rc;
				double fitWidth = (cellWidth < cellHeight) ? cellWidth : cellHeight;
				if (fitWidth >= bestWidth)
				{
					bestWidth = fitWidth;
					bestColumnCount = cc;
					bestRowCount = rc;
				}
			}

			// Cell sizes are floored here; CalculateInlineFrames hands the leftover pixels back
			// one at a time.
			int actualCellWidth = (int)MathAssistant.Floor(tableWidth / bestColumnCount);
			int actualCellHeight = (int)MathAssistant.Floor(tableHeight / bestRowCount);
			return new LayoutTable((int)bestColumnCount, (int)bestRowCount, actualCellWidth, actualCellHeight);
		}

		/// <summary>
		/// Changes the frame in place so its coordinates are measured from the given origin;
		/// TopLeft and any unlisted origin leave it unchanged.
		/// </summary>
		private static void TransformFrame(LayoutFrame frame, LayoutOrigin origin, int layoutWidth, int layoutHeight) {
			bool invertX = false;
			bool invertY = false;

			switch (origin) {
				case LayoutOrigin.TopLeft:
					break;
				case LayoutOrigin.TopRight:
					invertX = true;
					break;
				case LayoutOrigin.BottomLeft:
					invertY = true;
					break;
				case LayoutOrigin.BottomRight:
					invertX = true;
					invertY = true;
					break;
			}

			if (invertX) {
				// A frame at x 950 with width 320 in a 1280 pixel area becomes 1280-950-320=10,
				// its distance from the right edge.
				frame.X = layoutWidth - frame.X - frame.Width;
			}
			if (invertY) {
				frame.Y = layoutHeight - frame.Y - frame.Height;
			}
		}

		/// <summary>
		/// Rounds toward negative infinity, unlike integer division: 5 gives 2, but -5 gives -3,
		/// which matters when an element is larger than the area being centered.
		/// </summary>
		private static int DivideByTwo(int value) {
			return (int)MathAssistant.Floor((double)value / 2);
		}
	}
}
