/*
 * Renders video frames by converting each one to a Bitmap and setting it on an ImageView. The
 * constructor creates the view on the Android UI thread, with a scale type chosen from the
 * LayoutScale. Each Render posts the image update to the UI thread, and GetControl exposes the
 * view for placement in a layout.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Runtime;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a Android image render provider.
	/// </summary>
	public class ImageViewVideoRenderProvider : VideoRenderProvider
	{
		/// <summary>
		/// Stays null if creation failed, in which case Render does nothing and GetControl returns
		/// null.
		/// </summary>
		private ImageView _View;

		public ImageViewVideoRenderProvider() : this(DefaultProviders.AndroidContext) { }
		public ImageViewVideoRenderProvider(Context context) : this(context, LayoutScale.Contain) { }
		public ImageViewVideoRenderProvider(Context context, LayoutScale scale)
		{
			try
			{
				DefaultProviders.RunOnAndroidUIThread(true, () =>
				{
					try
					{
						_View = new ImageView(context);
						// Contain maps to FitCenter, Cover to CenterCrop and Stretch to FitXy, and
						// any other value keeps the ImageView's default scale type.
						if (scale == LayoutScale.Contain)
						{
							_View.SetScaleType(ImageView.ScaleType.FitCenter);
						}
						else if (scale == LayoutScale.Cover)
						{
							_View.SetScaleType(ImageView.ScaleType.CenterCrop);
						}
						else if (scale == LayoutScale.Stretch)
						{
							_View.SetScaleType(ImageView.ScaleType.FitXy);
						}
					}
					catch (Exception ex)
					{
						Log.Error("Could not create Android ImageView video renderer.", ex);
					}
				});
			}
			catch (Exception ex)
			{
				Log.Error("Could not create Android ImageView video renderer on UI thread.", ex);
			}
		}

		public override void Initialize(VideoRenderInitializeArgs renderArgs)
		{
			//no-op
		}

		public override void Render(VideoBuffer frame)
		{
			Render(AndroidImageUtility.BufferToBitmap(frame));
		}

		public void Render(global::Android.Graphics.Bitmap image)
		{
			if (_View != null)
			{
				try
				{
					DefaultProviders.RunOnAndroidUIThread(() =>
					{ 
						_View.SetImageBitmap(image); 
					});
				}
				catch (Exception ex)
				{
					Log.Error("Could not render image.", ex);
				}
			}
		}

		public override void Destroy()
		{
			//no-op
		}

		public override Object GetControl()
		{
			return _View;
		}
	}
}
