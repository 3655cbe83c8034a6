/*
 * Runs a launcher window that fetches a version file from the update server, then either replaces
 * itself through a patcher or brings the main program and its numbered data files up to date
 * before starting it. Each download runs on its own thread through DownloadThread, and each
 * completion comes back to DownloadCompleteCallback. That callback reads iFileID to learn which
 * file arrived, saves it, and starts the next download. One download is started per completion, so
 * iFileID, iFileCounter, iNumFiles and iLastID act as a small state machine that StartDownloading
 * must reset first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VELVOTEC.Utils.WebDownload;

namespace VELVOTEC.Utils.WebDownload.Tester
{
	public partial class WebDownloadForm : System.Windows.Forms.Form
	{

		/// <summary>
		/// Routes the next completion: -1 version file, -3 launcher copy, -4 patcher, -2
		/// WARSCALE.exe, and 0 or more the data file with that index.
		/// </summary>
		private int		iFileID;
		/// <summary>
		/// Highest data file index, read from byte 9 of the version file; files 0 through this
		/// index are expected locally.
		/// </summary>
		private int		iLastID;
		/// <summary>
		/// Denominator shown in the progress label: missing data files, plus one when WARSCALE.EXE
		/// is fetched.
		/// </summary>
		private int		iNumFiles;
		/// <summary>
		/// One-based position of the current download in the progress label, advanced after each
		/// file is saved.
		/// </summary>
		private int		iFileCounter;
		/// <summary>
		/// Makes Load wait until PATCHER.EXE can be deleted before any download starts.
		/// </summary>
		private bool bRemovePatcher;

		private System.Windows.Forms.Label downloadProgressLbl;
		private System.Windows.Forms.Label totalBytesLbl;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.TextBox totalBytesTextBox;
		private System.Windows.Forms.TextBox bytesDownloadedTextBox;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Timer timer1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public WebDownloadForm(string [] args)
		{
			// Only the first character of the first argument is checked, so any argument starting
			// with 'R' selects the wait-for-patcher mode.
			if (args.Length>0 && args[0][0] == 'R')
			  InitializeComponent(true);
			else
			  InitializeComponent(false);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent(bool bRemove)
		{
			this.bRemovePatcher = bRemove;
			this.components = new System.ComponentModel.Container();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.downloadProgressLbl = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.totalBytesLbl = new System.Windows.Forms.Label();
			this.bytesDownloadedTextBox = new System.Windows.Forms.TextBox();
			this.totalBytesTextBox = new System.Windows.Forms.TextBox();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Location = new System.Drawing.Point(8, 8);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(304, 96);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// downloadProgressLbl
			// 
			this.downloadProgressLbl.Location = new System.Drawing.Point(8, 112);
			this.downloadProgressLbl.Name = "downloadProgressLbl";
			this.downloadProgressLbl.Size = new System.Drawing.Size(304, 16);
			this.downloadProgressLbl.TabIndex = 1;
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(8, 132);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(304, 20);
			this.progressBar.TabIndex = 2;
			// 
			// totalBytesLbl
			// 
			this.totalBytesLbl.Location = new System.Drawing.Point(8, 156);
			this.totalBytesLbl.Name = "totalBytesLbl";
			this.totalBytesLbl.Size = new System.Drawing.Size(304, 16);
			this.totalBytesLbl.TabIndex = 3;
			// 
			// bytesDownloadedTextBox
			// 
			this.bytesDownloadedTextBox.Location = new System.Drawing.Point(8, 176);
			this.bytesDownloadedTextBox.Name = "bytesDownloadedTextBox";
			this.bytesDownloadedTextBox.ReadOnly = true;
			this.bytesDownloadedTextBox.Size = new System.Drawing.Size(148, 20);
			this.bytesDownloadedTextBox.TabIndex = 4;
			// 
			// totalBytesTextBox
			// 
			this.totalBytesTextBox.Location = new System.Drawing.Point(164, 176);
			this.totalBytesTextBox.Name = "totalBytesTextBox";
			this.totalBytesTextBox.ReadOnly = true;
			this.totalBytesTextBox.Size = new System.Drawing.Size(148, 20);
			this.totalBytesTextBox.TabIndex = 5;
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// WebDownloadForm
			// 
			this.ClientSize = new System.Drawing.Size(320, 204);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pictureBox1,
																		  this.downloadProgressLbl,
																		  this.progressBar,
																		  this.totalBytesLbl,
																		  this.bytesDownloadedTextBox,
																		  this.totalBytesTextBox});
			this.Name = "WebDownloadForm";
			this.Text = "Launcher";
			this.Load += new System.EventHandler(this.WebDownloadForm_Load);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string [] args) 
		{
			Application.Run(new WebDownloadForm(args));
		}

		
		#endregion

		// Delegates..
		private void		DownloadProgressCallback( int bytesSoFar, int totalBytes )
		{
			// Update the text boxes..
			bytesDownloadedTextBox.Text = bytesSoFar.ToString("#,##0");
			// Shows the count as so-far and total in #,##0 form, for example 1,234/ 5,678.
			totalBytesLbl.Text = bytesSoFar.ToString("#,##0") + "/ " + totalBytes.ToString("#,##0");
     
			// A total of -1 means the size is unknown, so the bar is hidden;
			// DownloadCompleteCallback shows it again when the file finishes.
			if( totalBytes != -1 )
			{
				progressBar.Minimum = 0;
				// Value must lie between Minimum and Maximum, so the bounds are set before it.
				progressBar.Maximum = totalBytes;
				progressBar.Value = bytesSoFar;
     
				totalBytesTextBox.Text = totalBytes.ToString("#,##0");
			}
			else
			{
				progressBar.Visible = false;
				totalBytesTextBox.Text = "Total File Size Not Known";
			}
			
		}

		// Delegates..
		private void		DownloadCompleteCallback( byte [] dataDownloaded )
		{
			int NumBytes = 0;
			string szFile =  "";

			// A hidden bar means the size was never known; it is shown full at 1 of 1, and the
			// final downloaded count doubles as the total.
			if(!progressBar.Visible)
			{
				progressBar.Visible = true;
				progressBar.Minimum = 0;
				progressBar.Value = progressBar.Maximum =  1;
				totalBytesTextBox.Text = bytesDownloadedTextBox.Text;
				totalBytesLbl.Text = (bytesDownloadedTextBox.Text + "/ "+ bytesDownloadedTextBox.Text);
			}

			switch(iFileID)
			{
				case -1:
					// We initially download the  WSV.DAT file
					// This file contains the version date... We need to compare it with our own version date
					// ...if we are older... download the WARSCALE.exe also.
					if(dataDownloaded[0] != 1)
					{
						// A first byte other than 1 selects self-update: the launcher is fetched
						// first (file 1 of 2), then the patcher (2 of 2); iFileID -3 sends these
						// bytes to the case that writes LAUNCHER2.EXE.
						downloadProgressLbl.Text = "Downloading file " + Convert.ToString(iFileCounter,10) + "/2";
						DownloadThread download = new DownloadThread();

						download.DownloadUrl = "http://updates.example/warscale/Launcher.exe";
						download.CompleteCallback += new DownloadCompleteHandler( DownloadCompleteCallback );
						download.ProgressCallback += new DownloadProgressHandler( DownloadProgressCallback );

						Thread downloadThread = new Thread( new ThreadStart( download.Download ) );
						downloadThread.Start();
						iFileID = -3;
						break;
					}	

					// First the version
					Int64 lDate = 0;
					string sDVersion = "";
					string sMVersion = "";

					// Bytes 1 to 8 are taken as decimal digits of a date number; for example,
					// bytes 2,0,0,5,0,3,1,4 give 20050314.
					for(int i=1; i< 9; i++)
					{
						lDate = (lDate*10) + dataDownloaded[i];
					}
					sDVersion = System.Convert.ToString (lDate, 10);

					// and now iLast
					iLastID =  dataDownloaded[9];
					// Counts data files 0..iLastID that are missing locally. Indexes below 10 are
					// padded to four digits, as in DAT0007.DAT; larger ones use DAT00 plus the
					// number, as in DAT0012.DAT.
					for(int i=0; i<=iLastID; i++)
					{
						if(i< 10)
							szFile =  ".\\DAT000" + Convert.ToString(i, 10) + ".DAT";
						else
							szFile =  ".\\DAT00" + Convert.ToString(i, 10) + ".DAT";
						if(!File.Exists(szFile))
							iNumFiles++;
					}

					// The local version is the program's creation date as yyyyMMdd, or 00000000
					// when the file is absent, so any server date is newer.
					if(File.Exists(".\\WARSCALE.exe"))
						sMVersion = File.GetCreationTime(".\\WARSCALE.exe").ToString("yyyyMMdd");
					else
						sMVersion = "00000000";

					sMVersion.Trim();
					sDVersion.Trim();

					// Both values are eight-digit strings, so the string comparison orders them as
					// dates. A local date equal to or earlier than the server's triggers a fresh
					// WARSCALE.EXE download.
					if(String.Compare(sMVersion,sDVersion) <= 0)
					{
						// Dowload the WARSCALE
						iNumFiles ++;

						downloadProgressLbl.Text = "Downloading file " + Convert.ToString(iFileCounter,10) + "/" + Convert.ToString(iNumFiles,10);

						// The old program is removed first because case -2 writes with
						// File.OpenWrite, which does not truncate an existing file.
						if(File.Exists(".\\WARSCALE.exe"))
							File.Delete(".\\WARSCALE.exe");

						DownloadThread download = new DownloadThread();

						download.DownloadUrl	 = "http://updates.example/warscale/WARSCALE.EXE";
						download.CompleteCallback += new DownloadCompleteHandler( DownloadCompleteCallback );
						download.ProgressCallback += new DownloadProgressHandler( DownloadProgressCallback );

						Thread downloadThread = new Thread( new ThreadStart( download.Download ) );
						downloadThread.Start();
						iFileID = -2;
						

					} 
					else
					{
						// We new iVersion and it is the same... don't download anything..
						for(int i=0; i<=iLastID; i++)
						{
							if(i< 10)
								szFile =  "DAT000" + Convert.ToString(i, 10) + ".DAT";
							else
								szFile =  "DAT00" + Convert.ToString(i, 10) + ".DAT";
							// Only the first missing data file is fetched; its completion lands in
							// the default case, which repeats this scan for the next one.
							if(!File.Exists(".\\" + szFile))
							{
								downloadProgressLbl.Text = "Downloading file " + Convert.ToString(iFileCounter,10) + "/" + Convert.ToString(iNumFiles,10);

								DownloadThread download = new DownloadThread();

								download.DownloadUrl = "http://updates.example/warscale/" + szFile;
								download.CompleteCallback += new DownloadCompleteHandler( DownloadCompleteCallback );
								download.ProgressCallback += new DownloadProgressHandler( DownloadProgressCallback );

								Thread downloadThread = new Thread( new ThreadStart( download.Download ) );
								downloadThread.Start();
								iFileID = i;
								return;
							}
						}
						// We have all the files we need ( or have downloaded them)... lets start the game..
						downloadProgressLbl.Text = "Launching WarScale";
						totalBytesLbl.Text = "";							
						// Reached only when no data file is missing: the game starts with its
						// fixed argument and the launcher closes.
						Process.Start(".\\WARSCALE.exe", "ELMETOSAC");
						Application.Exit();
					}
					break;

				case -3:
					// This is our own patcher... UI.DLL may cause us to rego this file..
					NumBytes = dataDownloaded.GetLength(0);
					// File.Create truncates any earlier LAUNCHER2.EXE, so a stale copy is replaced
					// whole.
					Stream outbytesLauncher = File.Create(".\\LAUNCHER2.EXE");
					outbytesLauncher.Write(dataDownloaded, 0, NumBytes);
					outbytesLauncher.Close();

					// Continue with the download..
					iFileCounter ++;
					downloadProgressLbl.Text = "Downloading file " + Convert.ToString(iFileCounter,10) + "/2";
					DownloadThread download2 = new DownloadThread();

					download2.DownloadUrl = "http://updates.example/warscale/PATCHER.EXE";
					download2.CompleteCallback += new DownloadCompleteHandler( DownloadCompleteCallback );
					download2.ProgressCallback += new DownloadProgressHandler( DownloadProgressCallback );

					Thread downloadThread2 = new Thread( new ThreadStart( download2.Download ) );
					downloadThread2.Start();
					iFileID = -4;
					break;

				case -4:
					// we now have our latest patch... Run it..
					NumBytes = dataDownloaded.GetLength(0);
					// File.Create again replaces any earlier copy whole before the patcher is
					// started.
					Stream outbytesPatcher = File.Create(".\\PATCHER.EXE");
					outbytesPatcher.Write(dataDownloaded, 0, NumBytes);
					outbytesPatcher.Close();
					totalBytesLbl.Text = "";							
					// The patcher gets no arguments, and the launcher exits straight after
					// starting it.
					Process.Start(".\\PATCHER.EXE", "");
					Application.Exit();
					break;

				case -2:
					// WARSCALE.EXE is downloaded... Out it into place and start the next one if there is another file to download...
					NumBytes = dataDownloaded.GetLength(0);
					Stream outbytes = File.OpenWrite(".\\WARSCALE.exe");
					outbytes.Write(dataDownloaded, 0, NumBytes);
					outbytes.Close();

					// Next file..
					iFileCounter ++;
					// This is the same scan used after the version check: fetch the first missing
					// data file, or start the game if none is missing.
					for(int i=0; i<=iLastID; i++)
					{
						if(i< 10)
							szFile =  "DAT000" + Convert.ToString(i, 10) + ".DAT";
						else
							szFile =  "DAT00" + Convert.ToString(i, 10) + ".DAT";
						if(!File.Exists(".\\" + szFile))
						{
							downloadProgressLbl.Text = "Downloading file " + Convert.ToString(iFileCounter,10) + "/" + Convert.ToString(iNumFiles,10);

							DownloadThread download1 = new DownloadThread();

							download1.DownloadUrl = "http://updates.example/warscale/" + szFile;
							download1.CompleteCallback += new DownloadCompleteHandler( DownloadCompleteCallback );
							download1.ProgressCallback += new DownloadProgressHandler( DownloadProgressCallback );

							Thread downloadThread1 = new Thread( new ThreadStart( download1.Download ) );
							downloadThread1.Start();
							iFileID = i;
							return;
						}
					}
					// We have all the files we need ( or have downloaded them)... lets start the game..
					downloadProgressLbl.Text = "Launching WarScale";
					totalBytesLbl.Text = "";							
					Process.Start(".\\WARSCALE.exe", "ELMETOSAC");
					Application.Exit();
					break;

				default:
					// Given a number I need to make it a proper string..........
					if(iFileID < 10)
						szFile =  "DAT000" + Convert.ToString(iFileID, 10) + ".DAT";
					else
						szFile =  "DAT00" + Convert.ToString(iFileID, 10) + ".DAT";

					// The name is rebuilt from iFileID with the same padding rule. The file was
					// missing when it was chosen, so File.OpenWrite creates it new.
					NumBytes = dataDownloaded.GetLength(0);
					Stream outbytes2 = File.OpenWrite(".\\" + szFile);
					outbytes2.Write(dataDownloaded, 0, NumBytes);
					outbytes2.Close();

					// Find the next file to download..
					iFileCounter ++;
					// Files saved so far now exist, so the scan skips them and picks the next gap
					// in 0..iLastID.
					for(int i=0; i<=iLastID; i++)
					{
						if(i< 10)
							szFile =  "DAT000" + Convert.ToString(i, 10) + ".DAT";
						else
							szFile =  "DAT00" + Convert.ToString(i, 10) + ".DAT";
						if(!File.Exists(".\\" + szFile))
						{
							downloadProgressLbl.Text = "Downloading file " + Convert.ToString(iFileCounter,10) + "/" + Convert.ToString(iNumFiles,10);

							DownloadThread download = new DownloadThread();

							download.DownloadUrl = "http://updates.example/warscale/" + szFile;
							download.CompleteCallback += new DownloadCompleteHandler( DownloadCompleteCallback );
							download.ProgressCallback += new DownloadProgressHandler( DownloadProgressCallback );

							Thread downloadThread = new Thread( new ThreadStart( download.Download ) );
							downloadThread.Start();
							iFileID = i;
							return;
						}
					}
					// We have all the files we need ( or have downloaded them)... lets start the game..
					downloadProgressLbl.Text = "Launching WarScale";
					totalBytesLbl.Text = "";							
					Process.Start(".\\WARSCALE.exe", "ELMETOSAC");
					Application.Exit();
					break;
			}
		}

		private void WebDownloadForm_Load(object sender, System.EventArgs e)
		{
			// In 'R' mode, downloading waits for the timer, which retries deleting PATCHER.EXE
			// every 200 ms.
			if (bRemovePatcher)
			{
				timer1.Interval = 200;
				timer1.Enabled  = true;
			}
			else
				StartDownloading();
			
		}

		private void StartDownloading()
		{
			// Resets the state so that the first completion, the version file, goes to case -1.
			iFileID = -1;
			iLastID = -1;
			iNumFiles = 0;
			iFileCounter = 1;
			totalBytesTextBox.Text = "";			
			progressBar.Minimum = 0;
			// A Maximum of 0 leaves the bar empty until the first progress report sets real
			// bounds.
			progressBar.Maximum = 0;
			progressBar.Value = 0;

			DownloadThread download = new DownloadThread();

			download.DownloadUrl		   = "http://updates.example/warscale/WSV.DAT";
			download.CompleteCallback += new DownloadCompleteHandler( DownloadCompleteCallback );
			download.ProgressCallback += new DownloadProgressHandler( DownloadProgressCallback );

			Thread downloadThread = new Thread( new ThreadStart( download.Download ) );
			downloadThread.Start();

		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			try 
			{
				// File.Delete throws while the file is in use; the empty catch keeps the timer
				// running so the delete is retried on the next tick. A missing file does not
				// throw, so downloading then starts at once.
				File.Delete("PATCHER.EXE");
				timer1.Enabled = false;
				StartDownloading();
			}
			catch
			{
			}
		}
	}
}
