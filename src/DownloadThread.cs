/*
 * Reads the whole response body of DownloadUrl into memory in 4096-byte reads, raising
 * ProgressCallback after each read with the running total and the response's ContentLength. Once
 * the stream ends, it raises CompleteCallback once with every byte read. Both events are raised
 * through context.Send, which blocks, so handlers finish before the next read, and Download
 * returns only after CompleteCallback has run.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace VELVOTEC.Utils.WebDownload
{
	public delegate void DownloadProgressHandler( int bytesSoFar, int totalBytes );
	public delegate void DownloadCompleteHandler( byte [] dataDownloaded );

	/// <summary>
	/// Downloads one file and reports its progress and its bytes on the
	/// SynchronizationContext of the thread that created it.
	/// </summary>
	public class DownloadThread
	{
		/// <summary>
		/// This is captured when the object is built, not when Download runs. With no current
		/// context, a plain SynchronizationContext is used, and its Send runs the delegate on the
		/// calling thread.
		/// </summary>
		private SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();

		public string DownloadUrl;
		public event DownloadProgressHandler ProgressCallback;
		public event DownloadCompleteHandler CompleteCallback;

		public void Download()
		{
			WebResponse response = WebRequest.Create( DownloadUrl ).GetResponse();
			// When the server sends no length, ContentLength is -1 and handlers receive -1 as
			// totalBytes.
			int totalBytes = (int)response.ContentLength;
			MemoryStream data = new MemoryStream();
			byte [] buffer = new byte[4096];
			int bytesRead;

			using( Stream stream = response.GetResponseStream() )
			{
				while( (bytesRead = stream.Read( buffer, 0, buffer.Length )) > 0 )
				{
					data.Write( buffer, 0, bytesRead );
					// This is copied into a fresh local on each pass, so the delegate reports the
					// total after this read.
					int bytesSoFar = (int)data.Length;
					context.Send( delegate { if( ProgressCallback != null ) ProgressCallback( bytesSoFar, totalBytes ); }, null );
				}
			}
			response.Close();

			byte [] dataDownloaded = data.ToArray();
			context.Send( delegate { if( CompleteCallback != null ) CompleteCallback( dataDownloaded ); }, null );
		}
	}
}
