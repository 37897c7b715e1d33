using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The reader stand-in is static: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SproxTool.Tests
{
	// Drives fMain as Main builds it, with a reader file written for each test.
	public class FMainTests : IDisposable
	{
		const string Library = "Library :\r\nSpringProx stand-in (stubs/SpringProxAPI.cs)\r\n";
		/// <summary>
		/// Fields are type, UID, ATQA and SAK; the fifth field of TypeATcl is the ATS that
		/// TclA_GetAts returns.
		/// </summary>
		const string TypeA = "A 04A1B2C3 0344 08", TypeATcl = "A 04D5E6F7081920 0344 20 0578807002";
		/// <summary>
		/// These differ only in the byte before the last, and in the tests only TypeB gets "T=CL
		/// OK".
		/// </summary>
		const string TypeB = "B 1A2B3C4D0000000000F181", TypeBNoTcl = "B 1A2B3C4D0000000000F081";
		readonly string reader = Path.GetTempFileName();
		fMain form = new fMain();

		public FMainTests()
		{
			Environment.SetEnvironmentVariable("SPROX_READER", reader);
		}

		public void Dispose()
		{
			Do("fMain_Closed");
			form.Dispose();
			File.Delete(reader);
		}

		T Get<T>(string name)
		{
			// GetField returns null for an unknown name, so a misspelt control fails here with a
			// NullReferenceException.
			return (T) typeof(fMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		// Invokes a handler of the form; returns what the dialog box shows then.
		string Do(string handler)
		{
			// Handlers get a null sender; an exception inside one reaches the test wrapped in a
			// TargetInvocationException.
			typeof(fMain).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
			return Get<TextBox>("mDialog").Text;
		}

		void Open(params string[] lines)
		{
			// The file must exist before the click, or ReaderOpen returns NoReader.
			File.WriteAllLines(reader, lines);
			Do("btnOpenClose_Click");
			// Clearing drops the opening text so later asserts see only their own output.
			Do("btnClear_Click");
		}

		// One tick of the timer, with Polling (and T=CL) checked; returns what it reported.
		string Poll(bool tcl = false)
		{
			Get<CheckBox>("cbPolling").Checked = true;
			Get<CheckBox>("cbTCL").Checked = tcl;
			Do("btnClear_Click");
			return Do("tmrWork_Tick");
		}

		[Fact]
		public void StartShowsTheButtons()
		{
			Assert.Equal("SproxTool Sample App.", form.Text);
			Assert.Equal(new[] { "Open", "Pause", "Infos", "Clear" },
				new[] { "btnOpenClose", "btnPauseResume", "btnInfos", "btnClear" }.Select(b => Get<Button>(b).Text));
			Assert.False(Get<Button>("btnPauseResume").Enabled);
		}

		[Fact]
		public void OpenThenCloseTheReader()
		{
			Open(TypeA);
			Assert.Equal("Close", Get<Button>("btnOpenClose").Text);
			Assert.True(Get<Button>("btnPauseResume").Enabled);
			Poll();
			Assert.EndsWith("Closing...\r\n", Do("btnOpenClose_Click"));
			Assert.Equal("Open", Get<Button>("btnOpenClose").Text);
			Assert.False(Get<Button>("btnPauseResume").Enabled);
			Open(TypeA);
			Assert.Contains("04A1B2C3", Poll());
		}

		[Fact]
		public void OpenWithNoReaderShowsTheError()
		{
			File.Delete(reader);
			Assert.Contains("Opening...\r\nNo reader found", Do("btnOpenClose_Click"));
			Assert.Equal("Open", Get<Button>("btnOpenClose").Text);
			Assert.False(Get<Button>("btnPauseResume").Enabled);
		}

		[Fact]
		public void PauseThenResume()
		{
			Open(TypeA);
			Assert.Equal("Pausing...\r\n", Do("btnPauseResume_Click"));
			Assert.Equal("Resume", Get<Button>("btnPauseResume").Text);
			Assert.Equal("", Poll());
			Assert.Equal("Resuming...\r\n", Do("btnPauseResume_Click"));
			Assert.Equal("Pause", Get<Button>("btnPauseResume").Text);
			Assert.Contains("04A1B2C3", Poll());
			Do("btnPauseResume_Click");
			File.Delete(reader);
			// ReaderActivate checks the file again, so a deleted file makes Resume fail and the
			// button keeps "Resume".
			Assert.Contains("Resuming...\r\nNo reader found", Do("btnPauseResume_Click"));
			Assert.Equal("Resume", Get<Button>("btnPauseResume").Text);
		}

		[Fact]
		public void InfosShowsTheReader()
		{
			Open("firmware FW 1.0", "consts ABCD", "id 0102030405 0A0B0C0D");
			Assert.Equal(Library + "Comm. device :\r\n" + reader + "\r\nFirmware :\r\nFW 1.0\r\n"
				+ "Consts :\r\n0000ABCD\r\nID :\r\n0102030405 0A0B0C0D\r\n", Do("btnInfos_Click"));
		}

		[Fact]
		public void InfosShowsOnlyWhatTheReaderGives()
		{
			Assert.Equal(Library, Do("btnInfos_Click"));
			Open();
			// An empty file gives an empty firmware string, shown as "Error !", and NoLine for
			// consts and id.
			Assert.Equal(Library + "Comm. device :\r\n" + reader + "\r\nFirmware :\r\nError !\r\n"
				+ "Consts :\r\nThe reader file has no such line\r\nID :\r\nThe reader file has no such line\r\n", Do("btnInfos_Click"));
		}

		[Fact]
		public void ClearEmptiesTheDialog()
		{
			Do("btnInfos_Click");
			Assert.Equal("", Do("btnClear_Click"));
		}

		[Fact]
		public void PollingReportsEachCardOnce()
		{
			Open(TypeB, TypeA);
			Assert.Equal("Type B card :\r\n1A2B3C4D0000000000F181\r\nType A card :\r\n04A1B2C3 0344 08\r\n", Poll());
			// Both cards are now halted, so the next tick reports nothing.
			Assert.Equal("", Poll());
			File.WriteAllLines(reader, new[] { TypeB });
			// Removing A's line makes Select drop A from the halted set, while B stays halted.
			Assert.Equal("", Poll());
			File.WriteAllLines(reader, new[] { TypeB, TypeA });
			// A's line is back and no longer halted, so only A is reported again.
			Assert.Equal("Type A card :\r\n04A1B2C3 0344 08\r\n", Poll());
		}

		[Fact]
		public void TclActivatesTheCardsThatSupportIt()
		{
			Open(TypeB, TypeATcl);
			Assert.Equal("Type B card :\r\n1A2B3C4D0000000000F181\r\nT=CL OK\r\n"
				+ "Type A card :\r\n04D5E6F7081920 0344 20\r\nT=CL ATS :\r\n0578807002\r\n", Poll(true));
			// After T=CL both cards are deselected, which halts them, so nothing is reported
			// again.
			Assert.Equal("", Poll(true));
		}

		[Fact]
		public void TclLeavesOtherCardsHalted()
		{
			Open(TypeBNoTcl, TypeA);
			Assert.Equal("Type B card :\r\n1A2B3C4D0000000000F081\r\nType A card :\r\n04A1B2C3 0344 08\r\n", Poll(true));
			Assert.Equal("", Poll(true));
		}

		[Fact]
		public void ClosingTheWindowClosesTheReader()
		{
			Open(TypeA);
			Poll();
			// Closing the window must close the reader; otherwise the halted TypeA would stay
			// silent for the new form.
			Do("fMain_Closed");
			form.Dispose();
			form = new fMain();
			Open(TypeA);
			Assert.Contains("04A1B2C3", Poll());
		}
	}
}
