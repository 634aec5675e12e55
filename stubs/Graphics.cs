// A stand-in for Android's API: bitmaps (the image's bytes as they are; no renderer here), drawables and the wallpaper.
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;

namespace Android.Graphics
{
	public sealed class Bitmap : Java.Lang.Object
	{
		readonly byte[] _bytes;

		internal Bitmap(byte[] bytes)
		{
			_bytes = bytes;
		}

		/// <summary>Writes the image's bytes as they are, whatever the format and quality.</summary>
		public async Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream)
		{
			await stream.WriteAsync(_bytes, 0, _bytes.Length);
			return true;
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			public static CompressFormat Jpeg { get; } = new CompressFormat();
		}
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
	}

	public class BitmapDrawable : Drawable
	{
		internal BitmapDrawable(Bitmap bitmap)
		{
			Bitmap = bitmap;
		}

		public Bitmap Bitmap { get; }
	}
}

namespace Android.App
{
	public sealed class WallpaperManager : Java.Lang.Object
	{
		public static WallpaperManager GetInstance(Context context)
		{
			return new WallpaperManager();
		}

		/// <summary>The phone folder's wallpaper.jpg; null when missing.</summary>
		public Drawable Drawable
		{
			get
			{
				string path = Path.Combine(Device.Folder, "wallpaper.jpg");
				return File.Exists(path) ? new BitmapDrawable(new Bitmap(File.ReadAllBytes(path))) : null;
			}
		}
	}
}
