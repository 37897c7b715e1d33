// Stand-in for the SpringProx library (the native springprox library and its .NET binding
// SpringProxAPI.SPROX) and for the reader behind it, a device these machines lack.
// The simulated reader is a text file that the user writes, named by SPROX_READER;
// README.md gives its format. Only the members that SproxTool calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SpringProxAPI
{
	public class SPROX
	{
		const short NoCard = -1, NoReader = -2, NoLine = -3, NoAts = -4;

		static string device;
		static string[] selected;
		static HashSet<string> halted = new HashSet<string>();

		public static string GetErrorMessage(short rc)
		{
			switch (rc)
			{
				case NoCard: return "No card answered";
				case NoReader: return "No reader found (SPROX_READER names no reader file)";
				case NoLine: return "The reader file has no such line";
				case NoAts: return "The card gave no ATS";
				default: return "Error " + rc;
			}
		}

		public static string GetLibrary()
		{
			return "SpringProx stand-in (stubs/SpringProxAPI.cs)";
		}

		public static short ReaderOpen(string name)
		{
			device = name ?? Environment.GetEnvironmentVariable("SPROX_READER");
			if (device == null || !File.Exists(device))
			{
				device = null;
				return NoReader;
			}
			return 0;
		}

		public static short ReaderClose()
		{
			device = null;
			selected = null;
			halted.Clear();
			return 0;
		}

		/// <summary>
		/// The mode is ignored and 0 is always returned; the SpringProx library switches the
		/// reader's RF field with it.
		/// </summary>
		public static short ControlRF(byte mode)
		{
			return 0;
		}

		public static short ReaderActivate()
		{
			return File.Exists(device) ? (short) 0 : NoReader;
		}

		public static short ReaderDeactivate()
		{
			return 0;
		}

		public static string ReaderGetDevice()
		{
			return device;
		}

		public static string ReaderGetFirmware()
		{
			string[] f = Find("firmware");
			return f == null ? "" : string.Join(" ", f, 1, f.Length - 1);
		}

		public static short ReaderGetConsts(ref UInt32 consts)
		{
			string[] f = Find("consts");
			if (f == null) return NoLine;
			consts = UInt32.Parse(f[1], NumberStyles.HexNumber);
			return 0;
		}

		public static short ReaderGetRc500Id(byte[] uid, byte[] serial)
		{
			string[] f = Find("id");
			if (f == null) return NoLine;
			Put(f[1], uid);
			Put(f[2], serial);
			return 0;
		}

		/// <summary>
		/// The afi is ignored, so any type B line can be selected; a real reader answers only cards
		/// of that application family.
		/// </summary>
		public static short B_SelectIdle(byte afi, byte[] atqb)
		{
			short rc = Select("B");
			if (rc == 0) Put(selected[1], atqb);
			return rc;
		}

		public static short TclB_Attrib(byte[] atqb, byte cid)
		{
			return (selected != null && selected[0] == "B") ? (short) 0 : NoCard;
		}

		public static short B_Halt(byte[] atqb)
		{
			return A_Halt();
		}

		public static short A_SelectIdle(byte[] atq, byte[] uid, ref byte uidLength, byte[] sak)
		{
			short rc = Select("A");
			if (rc == 0)
			{
				uidLength = (byte) Put(selected[1], uid);
				Put(selected[2].Substring(2, 2) + selected[2].Substring(0, 2), atq);
				Put(selected[3], sak);
			}
			return rc;
		}

		public static short TclA_GetAts(byte cid, byte[] ats, ref byte atsLength)
		{
			if (selected == null || selected[0] != "A") return NoCard;
			if (selected.Length < 5) return NoAts;
			atsLength = (byte) Put(selected[4], ats);
			return 0;
		}

		public static short Tcl_Deselect(byte cid)
		{
			return A_Halt();
		}

		// Halts the selected card: it stays silent until its line leaves the file or the reader is closed.
		public static short A_Halt()
		{
			if (selected != null) halted.Add(string.Join(" ", selected));
			selected = null;
			return 0;
		}

		// The meaningful lines of the reader file, each split into its fields, read anew at each call.
		static List<string[]> Lines()
		{
			List<string[]> lines = new List<string[]>();
			if (device != null && File.Exists(device))
			{
				foreach (string line in File.ReadAllLines(device))
				{
					string[] f = line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
					if (f.Length > 0 && !f[0].StartsWith("#")) lines.Add(f);
				}
			}
			return lines;
		}

		static string[] Find(string key)
		{
			foreach (string[] f in Lines())
			{
				if (f[0] == key) return f;
			}
			return null;
		}

		// Selects the first card of that type that is not halted; a halted card whose line has left the file is forgotten.
		static short Select(string type)
		{
			HashSet<string> present = new HashSet<string>();
			selected = null;
			foreach (string[] f in Lines())
			{
				string key = string.Join(" ", f);
				present.Add(key);
				if (selected == null && f[0] == type && !halted.Contains(key)) selected = f;
			}
			halted.IntersectWith(present);
			return selected == null ? NoCard : (short) 0;
		}

		// Writes the bytes of a hex string into dest, as many as it holds; returns their count.
		static int Put(string hex, byte[] dest)
		{
			int n = Math.Min(hex.Length / 2, dest.Length);
			for (int i = 0; i < n; i++) dest[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			return n;
		}
	}
}
