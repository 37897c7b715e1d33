/*
 * A Windows Forms tool that opens a card reader through SpringProxAPI.SPROX, pauses and resumes
 * it, prints library and reader details, and polls for Type B and Type A cards on a timer. Two
 * flags, ReaderActive and ReaderPaused, are the shared state: the button handlers change them,
 * Status copies them onto the buttons, and the Infos handler and the timer talk to the reader only
 * while it is active and not paused. All output goes through Dialog into the multiline box, and
 * closing the form closes a reader that is still open.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace SproxTool
{
	public class fMain : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox eStatus;
		private System.Windows.Forms.Label lbWeb;
		private System.Windows.Forms.Label lbAppId;
		private System.Windows.Forms.Button btnOpenClose;
		private System.Windows.Forms.Button btnPauseResume;
		private System.Windows.Forms.Button btnInfos;
		private System.Windows.Forms.TextBox mDialog;
		private System.Windows.Forms.Button btnClear;
		private System.Windows.Forms.Timer tmrWork;
		private System.Windows.Forms.CheckBox cbPolling;
		private System.Windows.Forms.CheckBox cbTCL;
		private System.Windows.Forms.Label lbDesc;
		/// <summary>
		/// Set only after ReaderOpen returns 0, and cleared on Close.
		/// </summary>
		private bool ReaderActive = false;
		private bool ReaderPaused = false;


		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fMain));
			this.eStatus = new System.Windows.Forms.TextBox();
			this.lbWeb = new System.Windows.Forms.Label();
			this.lbDesc = new System.Windows.Forms.Label();
			this.lbAppId = new System.Windows.Forms.Label();
			this.btnOpenClose = new System.Windows.Forms.Button();
			this.btnPauseResume = new System.Windows.Forms.Button();
			this.btnInfos = new System.Windows.Forms.Button();
			this.mDialog = new System.Windows.Forms.TextBox();
			this.btnClear = new System.Windows.Forms.Button();
			this.cbPolling = new System.Windows.Forms.CheckBox();
			this.cbTCL = new System.Windows.Forms.CheckBox();
			this.tmrWork = new System.Windows.Forms.Timer();
			// 
			// eStatus
			// 
			this.eStatus.BackColor = System.Drawing.SystemColors.Control;
			this.eStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
			this.eStatus.Location = new System.Drawing.Point(0, 248);
			this.eStatus.ReadOnly = true;
			this.eStatus.Size = new System.Drawing.Size(240, 19);
			// 
			// lbWeb
			// 
			this.lbWeb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
			this.lbWeb.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(192)));
			this.lbWeb.Location = new System.Drawing.Point(0, 232);
			this.lbWeb.Size = new System.Drawing.Size(236, 16);
			this.lbWeb.Text = "www.reader-maker.example";
			this.lbWeb.TextAlign = ContentAlignment.TopCenter;
			// 
			// lbDesc
			// 
			this.lbDesc.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
			this.lbDesc.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(192)));
			this.lbDesc.Location = new System.Drawing.Point(0, 200);
			this.lbDesc.Size = new System.Drawing.Size(232, 16);
			this.lbDesc.Text = "SpringProx SDK sample";
			this.lbDesc.TextAlign = ContentAlignment.TopCenter;
			// 
			// lbAppId
			// 
			this.lbAppId.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(192)));
			this.lbAppId.Location = new System.Drawing.Point(0, 216);
			this.lbAppId.Size = new System.Drawing.Size(232, 16);
			this.lbAppId.Text = "SproxTool (C# .NET) 19/11/07";
			this.lbAppId.TextAlign = ContentAlignment.TopCenter;
			// 
			// btnOpenClose
			// 
			this.btnOpenClose.Location = new System.Drawing.Point(4, 4);
			this.btnOpenClose.Size = new System.Drawing.Size(52, 22);
			this.btnOpenClose.Text = "Open";
			this.btnOpenClose.Click += new System.EventHandler(this.btnOpenClose_Click);
			// 
			// btnPauseResume
			// 
			this.btnPauseResume.Enabled = false;
			this.btnPauseResume.Location = new System.Drawing.Point(60, 4);
			this.btnPauseResume.Size = new System.Drawing.Size(52, 22);
			this.btnPauseResume.Text = "Pause";
			this.btnPauseResume.Click += new System.EventHandler(this.btnPauseResume_Click);
			// 
			// btnInfos
			// 
			this.btnInfos.Location = new System.Drawing.Point(116, 4);
			this.btnInfos.Size = new System.Drawing.Size(52, 22);
			this.btnInfos.Text = "Infos";
			this.btnInfos.Click += new System.EventHandler(this.btnInfos_Click);
			// 
			// mDialog
			// 
			this.mDialog.Location = new System.Drawing.Point(0, 28);
			this.mDialog.Multiline = true;
			this.mDialog.ScrollBars = ScrollBars.Vertical;
			this.mDialog.Size = new System.Drawing.Size(236, 144);
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(172, 4);
			this.btnClear.Size = new System.Drawing.Size(60, 22);
			this.btnClear.Text = "Clear";
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// cbPolling
			// 
			this.cbPolling.Location = new System.Drawing.Point(4, 176);
			this.cbPolling.Size = new System.Drawing.Size(67, 20);
			this.cbPolling.Text = "Polling";
			// 
			// cbTCL
			// 
			this.cbTCL.Location = new System.Drawing.Point(156, 176);
			this.cbTCL.Size = new System.Drawing.Size(76, 20);
			this.cbTCL.Text = "T=CL";
			// 
			// tmrWork
			// 
			this.tmrWork.Enabled = true;
			this.tmrWork.Tick += new System.EventHandler(this.tmrWork_Tick);
			// 
			// fMain
			// 
			this.ClientSize = new System.Drawing.Size(234, 270);
			this.Controls.Add(this.cbTCL);
			this.Controls.Add(this.cbPolling);
			this.Controls.Add(this.btnClear);
			this.Controls.Add(this.mDialog);
			this.Controls.Add(this.btnInfos);
			this.Controls.Add(this.btnPauseResume);
			this.Controls.Add(this.btnOpenClose);
			this.Controls.Add(this.lbAppId);
			this.Controls.Add(this.lbWeb);
			this.Controls.Add(this.lbDesc);
			this.Controls.Add(this.eStatus);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "SproxTool Sample App.";
			this.Closed += new System.EventHandler(this.fMain_Closed);

		}

		public fMain()
		{
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void fMain_Closed(object sender, System.EventArgs e)
		{
			if (ReaderActive)
			{
				SpringProxAPI.SPROX.ReaderClose();
			}
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new fMain());
		}

		/// <summary>
		/// Appends msg as a line if it is non-empty, then the library's text for rc if rc is
		/// nonzero; if neither applies, it writes "Error !", so Dialog("", 0) prints that.
		/// </summary>
		private void Dialog(string msg, short rc)
		{
			bool fRet=false;

			if ((msg != null) && (!msg.Equals("")))
			{
				mDialog.Text += msg + "\r\n";
				fRet=true;
			}
			if (rc != 0)
			{
				mDialog.Text += SpringProxAPI.SPROX.GetErrorMessage(rc) + "\r\n";
				fRet=true;
			}
			if (!fRet)
			{
				mDialog.Text += "Error !\r\n";
			}
		}

		/// <summary>
		/// Must run after every change to the flags; Pause stays disabled unless the reader is
		/// open.
		/// </summary>
		private void Status()
		{
			if (ReaderActive)
			{
				btnOpenClose.Text="Close";
			}
			else
			{
				btnOpenClose.Text="Open";
			}

			if (ReaderPaused)
			{
				btnPauseResume.Text="Resume";
			}
			else
			{
				btnPauseResume.Text="Pause";
			}
			btnPauseResume.Enabled=ReaderActive;
		}

		private void btnOpenClose_Click(object sender, System.EventArgs e)
		{
			if (ReaderActive)
			{
				Dialog("Closing...", 0);
				SpringProxAPI.SPROX.ReaderClose();
				ReaderActive=false;
			}
			else
			{
				Dialog("Opening...", 0);
				
				short rc = SpringProxAPI.SPROX.ReaderOpen(null);
				if (rc == 0)
				{
					ReaderActive=true;
					// ControlRF(1) is called only after a successful open.
					SpringProxAPI.SPROX.ControlRF(1);
				}
				else
				{
					Dialog("", rc);
				}
			}
			// Both branches clear the paused state, even when opening failed, so a reopened reader
			// starts unpaused.
			ReaderPaused=false;
			Status();
		}

		private void btnPauseResume_Click(object sender, System.EventArgs e)
		{
			short rc;

			if (ReaderPaused)
			{
				Dialog("Resuming...", 0);
				// The flag flips only on a zero return; on failure the state is kept and the error
				// is printed.
				rc = SpringProxAPI.SPROX.ReaderActivate();
				if (rc == 0)
				{
					ReaderPaused=false;
				}
				else
				{
					Dialog("", rc);
				}
			}
			else
			{
				Dialog("Pausing...", 0);
				rc = SpringProxAPI.SPROX.ReaderDeactivate();
				if (rc == 0)
				{
					ReaderPaused=true;
				}
				else
				{
					Dialog("", rc);
				}
			}
			Status();
		}

		/// <summary>
		/// Writes two uppercase hex digits for each of the first len bytes; with reverse,
		/// {0x12,0x34} and len 2 give "3412".
		/// </summary>
		private string ToHex(byte[] src, int len, bool reverse)
		{
			string sRet="";
			int i;

			if (reverse)
			{
				for (i=len-1; i>=0; i--)
				{
					sRet += string.Format("{0:X02}", src[i]);
				}
			}
			else
			{
				for (i=0; i<=len-1; i++)
				{
					sRet += string.Format("{0:X02}", src[i]);
				}
			}
			return sRet;
		}

		private string ToHex(byte[] src, int len)
		{
			return ToHex(src, len, false);
		}

		private void btnInfos_Click(object sender, System.EventArgs e)
		{
			short rc;
			UInt32 u32Ret = 0;
			byte[] serial = new byte[4];
			byte[] uid = new byte[5];

			Dialog("Library :", 0);
			Dialog(SpringProxAPI.SPROX.GetLibrary(), 0);
			
			// The library name always prints, but reader queries need an open, unpaused reader.
			if (ReaderActive && !ReaderPaused)
			{
				Dialog("Comm. device :", 0);
				Dialog(SpringProxAPI.SPROX.ReaderGetDevice(), 0);

				Dialog("Firmware :", 0);
				Dialog(SpringProxAPI.SPROX.ReaderGetFirmware(), 0);

				rc = SpringProxAPI.SPROX.ReaderGetConsts(ref u32Ret);
				Dialog("Consts :", rc);
				if (rc == 0)
				{
					Dialog(string.Format("{0:X08}", u32Ret), 0);
				}

				rc=SpringProxAPI.SPROX.ReaderGetRc500Id(uid, serial);
				Dialog("ID :", rc);
				if (rc == 0)
				{
					Dialog(ToHex(uid, 5) + " " + ToHex(serial, 4), 0);
				}
			}
		}

		private void btnClear_Click(object sender, System.EventArgs e)
		{
			mDialog.Text="";
		}

		private void tmrWork_Tick(object sender, System.EventArgs e)
		{
			short rc;
			byte[] atq = new byte[2];
			byte[] atqb = new byte[11];
			byte[] uid = new byte[12];
			byte[] sak = new byte[1];
			byte[] ats = new byte[32];
			byte _len=0;

			if (ReaderActive && !ReaderPaused)
			{
				// The timer is stopped for the whole poll so a slow card exchange is not
				// re-entered by the next Tick; it restarts at the end.
				tmrWork.Enabled=false;
				if (cbPolling.Checked)
				{
					rc = SpringProxAPI.SPROX.B_SelectIdle(0, atqb);
					if (rc == 0)
					{
						Dialog("Type B card :", 0);
						Dialog(ToHex(atqb, 11), 0);
						// Attrib is tried only when T=CL is ticked and bit 0 of atqb[9] is set;
						// otherwise the card is halted.
						if (cbTCL.Checked && ((atqb[9] & 0x01) != 0))
						{
							rc = SpringProxAPI.SPROX.TclB_Attrib(atqb, 0xFF);
							if (rc == 0)
							{
								Dialog("T=CL OK", 0);
							}
							SpringProxAPI.SPROX.Tcl_Deselect(0xFF);
						}
						else
						{
							SpringProxAPI.SPROX.B_Halt(atqb);
						}
					}

					// rc may come from B_SelectIdle or TclB_Attrib; -1 is not reported.
					if ((rc != 0) && (rc != -1))
					{
						Dialog("", rc);
					}

					// _len goes in as the UID buffer size, 12, and the value that comes back sets
					// how many UID bytes are printed.
					_len = (byte) uid.Length;
					rc = SpringProxAPI.SPROX.A_SelectIdle(atq, uid, ref _len, sak);
					if (rc == 0)
					{
						Dialog("Type A card :", 0);
						// The ATQ bytes are printed in reverse order.
						Dialog(ToHex(uid, _len) + " " + ToHex(atq, 2, true) + " " + ToHex(sak, 1), 0);

						// An ATS is requested only when bit 0x20 of the SAK is set and T=CL is
						// ticked; Tcl_Deselect follows either way.
						if (cbTCL.Checked && ((sak[0] & 0x20) != 0))
						{
							_len = (byte) ats.Length;
							rc = SpringProxAPI.SPROX.TclA_GetAts(0xFF, ats, ref _len);
							if (rc == 0)
							{
								Dialog("T=CL ATS :", 0);
								Dialog(ToHex(ats, _len), 0);
							}
							SpringProxAPI.SPROX.Tcl_Deselect(0xFF);
						}
						else
						{
							SpringProxAPI.SPROX.A_Halt();
						}
					}

					if ((rc != 0) && (rc != -1))
					{
						Dialog("", rc);
					}
				}
				tmrWork.Enabled=true;
			}
		}

	}
}
