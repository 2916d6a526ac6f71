/*
 * Loads one bitmap per pack resource path in a static constructor, so DeviceImages holds 13
 * images. Each image's index matches its path's position in the array, and code that picks an icon
 * by index depends on that order.
 */
using System;
using System.Windows.Media.Imaging;
using System.Collections.Generic;


namespace briveRio.Utils
{
	static class DeviceIcons
	{
		/// <summary>
		/// 16 is only the initial capacity; the list holds as many images as there are paths.
		/// </summary>
		public static readonly List<BitmapImage> DeviceImages = new List<BitmapImage>(16);
		
		
		static DeviceIcons()
		{
			_deviceImageNames = new[] 
			{
				"/briveRio;component/Resources/Icons/unknown.png",
				"/briveRio;component/Resources/Icons/post.png",
				"/briveRio;component/Resources/Icons/panel_vm.png",
				"/briveRio;component/Resources/Icons/panel_snap.png",
				"/briveRio;component/Resources/Icons/device.png",
				"/briveRio;component/Resources/Icons/gpiobox.png",
				"/briveRio;component/Resources/Icons/umdproxy.png",
				"/briveRio;component/Resources/Icons/comm_server.png",
				"/briveRio;component/Resources/Icons/mupu.png",
				"/briveRio;component/Resources/Icons/gadget_server.png",
				"/briveRio;component/Resources/Icons/16x16.png",
				"/briveRio;component/Resources/Icons/uploadService.png",
				"/briveRio;component/Resources/Icons/panel_snap3.png"
			};
			
			// An exception here surfaces as TypeInitializationException, and the class then stays
			// unusable for the process.
			CreateDeviceImagesFromRessource();
		}

		static void CreateDeviceImagesFromRessource()
		{
			try
			{
				foreach (string s in _deviceImageNames)
				{
					var bitmapImage = new BitmapImage();
					bitmapImage.BeginInit();
					bitmapImage.UriSource = new Uri(s, UriKind.Relative);
					bitmapImage.EndInit();

					DeviceImages.Add(bitmapImage);
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		private static string[] _deviceImageNames;
	}
}
