/*
 * Produces image bytes and strings for display and upload. SkiaSharp resizes images to JPEG, files
 * and media become base64 data URIs, and URLs are downloaded. Most failures are absorbed: resizing
 * falls back to an embedded placeholder image, the base64 helpers fall back to an empty string,
 * and downloads fall back to null.
 */
using SkiaSharp;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System;
using System.Net.Http.Headers;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using PrileLix.DependencyServices;
using System.IO;
using Plugin.Media.Abstractions;
using System.Reflection;

namespace PrileLix.Utility
{
    public static class CImageHelper
    {
		/// <summary>
		/// Makes a JPEG thumbnail 200 pixels high that keeps the aspect ratio. For example, a
		/// 1600x1200 photo gives a ratio of 1.33 and a 266x200 result.
		/// </summary>
		public static byte[] GetResizedImage( string ImagePath )
		{
            if( DependencyService.Get<IFileUtility>().DoesFileExist( ImagePath ) )
            {
			    try
			    {
				    int width = 200;
				    int height = 200;
				    double ratio = 1;

					SKBitmap original = SKBitmap.Decode( ImagePath );
					ratio = (double)original.Width / (double)original.Height;
					SKBitmap resized = new SKBitmap( (int)( width * ratio ), height );

				    SKBitmap.Decode( ImagePath ).ScalePixels ( resized, SKFilterQuality.Medium );

				    return SKImage.FromBitmap(resized).Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
			    }
			    catch(System.Exception e)
			    {
				    // Any decode or scale failure, such as an unreadable file, returns the
				    // placeholder instead.
				    return GetByteArrayOfNoImageResource();
			    }
            }
            else
            {
                return GetByteArrayOfNoImageResource();
            }
		}

		/// <summary>
		/// Scales down to Height while keeping the aspect ratio. The output width follows from
		/// Height and the source ratio, not from the Width argument.
		/// </summary>
		public static byte[] GetResizedImage( byte[] ImageByteArray, int Width, int Height, bool ForceUpscaling )
		{
			try
			{
				double ratio = 1;
				SKBitmap original = SKBitmap.Decode( ImageByteArray );
				ratio = (double)original.Width / (double)original.Height;
				Width = (int)( Height * ratio );

				// Images smaller than the target come back untouched. A 100x50 image with Height
				// 200 gives Width 400, so the input bytes are returned; an 800x400 image gives a
				// 400x200 JPEG.
				if( original.Width < Width || original.Height < Height )
				{
					return ImageByteArray;
				}

				Width = (int)( Height * ratio );
				SKBitmap resized = new SKBitmap( Width, Height );
				SKBitmap.Decode( ImageByteArray ).ScalePixels(resized, SKFilterQuality.Medium);
				return SKImage.FromBitmap( resized ).Encode( SKEncodedImageFormat.Jpeg, 80 ).ToArray();
			}
			catch( Exception e )
			{
				return GetByteArrayOfNoImageResource();
			}
		}

		/// <summary>
		/// Reads the embedded placeholder GIF, by its manifest resource name, into a new byte array
		/// on each call.
		/// </summary>
		public static byte[] GetByteArrayOfNoImageResource()
		{
			byte[] byteArrayOfResource;
			using ( MemoryStream ms = new MemoryStream() )
			{
				Assembly assembly = typeof( CImageHelper ).GetTypeInfo().Assembly;
				var imagestream = assembly.GetManifestResourceStream("PrileLix.SharedResources.No_Image_Available.gif");
				imagestream.CopyTo(ms);
				byteArrayOfResource = ms.ToArray();
			}

			return byteArrayOfResource;
		}

		/// <summary>
		/// Copies the media file's rotated image stream into a JPEG data URI; any failure leaves
		/// the empty string.
		/// </summary>
		public static string GetBase64JPEGStringFromMediaFile( MediaFile MediaPluginFile )
		{
			string base64 = "";
			try
			{
				byte[] fileBytes;
				using( MemoryStream ms = new MemoryStream() )
				{
					MediaPluginFile.GetStreamWithImageRotatedForExternalStorage().Seek(0, SeekOrigin.Begin);
					MediaPluginFile.GetStreamWithImageRotatedForExternalStorage().CopyTo( ms );
					fileBytes = ms.ToArray();
				}
				// The data URI labels the bytes as JPEG without checking their real format.
				base64 = String.Format("data:image/jpeg;base64,{0} ", Convert.ToBase64String(fileBytes));
			}
			catch( Exception e )
			{

			}
			return base64;
		}

		public static string GetBase64JPEGStringFromFilePath( string FilePath )
		{
			string base64 = "";
			try
			{
				byte[] fileBytes = File.ReadAllBytes( FilePath );
				base64 = String.Format( "data:image/jpeg;base64,{0} ", Convert.ToBase64String(fileBytes));
			}
			catch( Exception e )
			{

			}
			return base64;
		}

		public static string GetBase64JPEGStringFromByteArray( byte[] FileByteArray )
		{
			string base64 = "";
			try
			{
				base64 = String.Format("data:image/jpeg;base64,{0} ", Convert.ToBase64String(FileByteArray));
			}
			catch( Exception e )
			{

			}
			return base64;
		}

		/// <summary>
		/// Downloads the bytes at a URL, returning null for a blank URL or for any failure.
		/// </summary>
		public static async Task<byte[]> GetByteArrayFromURL( string ImageURL, TimeSpan? TimeoutLimit = null )
		{
			byte[] imageByteArray = new byte[0];
			try
			{
				if( string.IsNullOrWhiteSpace( ImageURL ) )
				{
					return null;
				}

				using ( HttpClient Client = new HttpClient() )
				{
					Client.Timeout = TimeSpan.FromMilliseconds( Settings.REQUEST_TIMEOUT_DELAY_MILLISECONDS );

					// With a limit, the download races a delay of that length; 3 seconds becomes a
					// 3000 ms delay. If the delay finishes first, the thrown cancellation is
					// caught and null is returned. The client timeout from Settings still applies
					// in both branches.
					if( TimeoutLimit != null )
					{
						var DLTask = Client.GetByteArrayAsync(ImageURL);
						var TimeoutTask = Task.Delay( (int)TimeoutLimit.Value.TotalMilliseconds );

						//Force a timeout if the DLTask takes longer than expected
						if(await Task.WhenAny(DLTask, TimeoutTask) == TimeoutTask)
						{
							throw new OperationCanceledException();
						}
						return await DLTask;
					}
					else
					{
						imageByteArray = await Client.GetByteArrayAsync( ImageURL );
					}
				}
			}
			catch( Exception e )
			{
				imageByteArray = null;
			}

			return imageByteArray;
		}
	}
}
