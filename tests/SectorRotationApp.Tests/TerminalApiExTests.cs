/*
 * Exercises the TerminalApiEx client against a terminal whose function log is written to a
 * temporary file. It covers registration rules, running a function, worksheets, group context and
 * events, chart components and error text. One TerminalApiExFixture serves every test in the
 * class: it records the refused pre-registration call, then registers once, so the tests run
 * already registered and a second registration must fail. Asynchronous calls are awaited through
 * TaskCompletionSource with a five-second WaitAsync limit, so a missing callback fails as a
 * TimeoutException instead of hanging the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Talrotrolp.TerminalApiEx;
using Talrotrolp.TerminalApiEx.Charts;
using Xunit;

namespace SectorRotationApp.Tests
{
    // Registration is process-wide, so one fixture makes a call before registering (a group event
    // handler, refused, which must not keep later handlers from subscribing), then registers
    // this signed assembly with the terminal stand-in, whose function log goes to a temp folder.
    // BlpApi's own error log lands under the temp path, so that is pointed at the folder too.
    public class TerminalApiExFixture : IDisposable
    {
        /// <summary>
        /// A fresh GUID per fixture keeps separate runs from sharing a log.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "TerminalApiExTests-" + Guid.NewGuid());
        public readonly Exception CallBeforeRegistration;
        /// <summary>
        /// Saved so Dispose can put TMPDIR back; if it was unset, restoring null clears the
        /// variable again.
        /// </summary>
        private readonly string _oldTemp = Environment.GetEnvironmentVariable("TMPDIR");

        public TerminalApiExFixture()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("TMPDIR", Folder);
            // Set before any terminal call so that RunFunction's log lands at LogPath, which the
            // tests read.
            Environment.SetEnvironmentVariable("TALROTRO_TERMINAL_LOG", LogPath);
            try
            {
                // An empty handler is enough, because subscribing is itself expected to throw
                // before Register.
                BlpTerminal.GroupEvent += (s, e) => { };
            }
            catch (Exception e)
            {
                // Recorded rather than rethrown, so the fixture still registers and a test can
                // inspect the exception.
                CallBeforeRegistration = e;
            }
            // Registers once for the whole class, and every test depends on this.
            BlpApi.Register();
        }

        public string LogPath => Path.Combine(Folder, "terminal.log");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", _oldTemp);
            Environment.SetEnvironmentVariable("TALROTRO_TERMINAL_LOG", null);
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit creates TerminalApiExFixture once and passes the same instance to each test in this
    /// class.
    /// </summary>
    public class TerminalApiExTests : IClassFixture<TerminalApiExFixture>
    {
        private readonly TerminalApiExFixture _fixture;

        public TerminalApiExTests(TerminalApiExFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Register_RefusesCallsBeforeAndASecondRegistration()
        {
            Assert.IsType<InvalidOperationException>(_fixture.CallBeforeRegistration);
            Assert.Contains("Not registered", _fixture.CallBeforeRegistration.Message);
            Assert.True(BlpApi.IsRegistered);

            // BeginRegister takes no callback or state; the refusal of the second registration
            // surfaces from EndRegister, not from BeginRegister.
            var second = BlpApi.BeginRegister(null, null);
            var e = Assert.Throws<InvalidOperationException>(() => BlpApi.EndRegister(second));
            Assert.Contains("Already registered", e.Message);
        }

        [Fact]
        public async Task RunFunction_WritesSecuritiesAndPropertiesToTheTerminal()
        {
            // The result carries any exception from EndRunFunction back from the callback thread;
            // null means success.
            var done = new TaskCompletionSource<Exception>();
            BlpTerminal.BeginRunFunction("GP", "1", new List<string> { "XLK US Equity", "SPX Index" },
                new List<BlpProperty> { new BlpProperty("Periodicity", TalrotroTimeFrames.Weekly) }, "",
                ar =>
                {
                    try
                    {
                        // EndRunFunction rethrows the call's failure, which the catch then hands
                        // to the test.
                        BlpTerminal.EndRunFunction(ar);
                        done.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        done.SetResult(e);
                    }
                }, null);

            // WaitAsync throws TimeoutException if the callback has not run within five seconds.
            Assert.Null(await done.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            var log = File.ReadAllText(_fixture.LogPath);
            // The empty tails argument logs as nothing after "tails=", and the securities keep the
            // order they were given in.
            Assert.Contains("mnemonic=GP panel=1 tails= securities=[XLK US Equity, SPX Index]", log);
            // The TalrotroTimeFrames.Weekly value is logged as the integer of
            // ChartPeriodicity.Weekly inside an Int element.
            Assert.Contains("<Property Name=\"Periodicity\"><Int>" + (int)ChartPeriodicity.Weekly + "</Int></Property>", log);
        }

        [Fact]
        public void Worksheet_SecuritiesChangeInTheTerminal()
        {
            var worksheet = BlpTerminal.CreateWorksheet("Sectors", new[] { "XLK US Equity", "XLF US Equity" });
            worksheet.AppendSecurities(new[] { "XLE US Equity" });
            worksheet.RemoveSecurities(new[] { "XLK US Equity" });

            // The removed XLK is gone, XLF keeps its place and the appended XLE comes last, all
            // read back by Id through GetWorksheet.
            Assert.Equal(new[] { "XLF US Equity", "XLE US Equity" }, BlpTerminal.GetWorksheet(worksheet.Id).GetSecurities());
            Assert.Contains(BlpTerminal.GetAllWorksheets(), w => w.Id == worksheet.Id && w.Name == "Sectors");
        }

        [Fact]
        public async Task GroupContext_IsSetReadAndRaisesTheGroupEvent()
        {
            var subscribed = new TaskCompletionSource<bool>();
            var changed = new TaskCompletionSource<BlpGroupContextChangedEventArgs>();
            EventHandler<BlpGroupEventArgs> handler = (sender, e) =>
            {
                // The success event shows the subscription is live; SetGroupContext waits for it
                // so the change event is not missed.
                if (e is BlpGroupSuccessEventArgs)
                    subscribed.TrySetResult(true);
                // The cookie filters out change events coming from other callers.
                if (e is BlpGroupContextChangedEventArgs c && c.Cookie == "test-cookie")
                    changed.TrySetResult(c);
            };
            BlpTerminal.GroupEvent += handler;
            try
            {
                await subscribed.Task.WaitAsync(TimeSpan.FromSeconds(5));
                BlpTerminal.SetGroupContext("A", "XLK US Equity", "test-cookie");

                Assert.Equal("XLK US Equity", BlpTerminal.GetGroupContext("A").Value);
                var group = (await changed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Groups.Single();
                Assert.Equal(("A", "XLK US Equity"), (group.Name, group.Value));
            }
            finally
            {
                // Unsubscribed in finally because the event is static and would otherwise keep the
                // handler into later tests.
                BlpTerminal.GroupEvent -= handler;
            }
        }

        [Fact]
        public void Component_PropertiesComeBackAsSet()
        {
            var chart = BlpTerminal.CreateComponent("BCHART", new List<BlpProperty> { new BlpProperty("ChartId", 1) });
            chart.SetProperties(new List<BlpProperty>
            {
                new BlpProperty("Start", new DateTime(2024, 1, 2)),
                new BlpProperty("Lines", new List<ChartLine> { new ChartLine { Id = 7, Security = "XLK US Equity", DataField = "PX_LAST", PCS = "BGN", Currency = "USD" } })
            });

            var properties = chart.GetProperties(new[] { "ChartId", "Start", "Lines" });

            Assert.IsType<BlpChartComponent>(chart);
            // Values come back in the order the names were asked for.
            Assert.Equal(1, properties[0].Value);
            Assert.Equal(new DateTime(2024, 1, 2), properties[1].Value);
            // The Lines value is a list of property lists, one per ChartLine, and here there is a
            // single line.
            var line = ((IList<IList<BlpProperty>>)properties[2].Value).Single();
            // Each line's properties hold Id, Security, DataField, PCS and Currency, in that
            // order.
            Assert.Equal(new object[] { 7, "XLK US Equity", "PX_LAST", "BGN", "USD" }, line.Select(p => p.Value));
            // BCHART is the only available component, and CreateComponent returned the
            // chart-specific type for it.
            Assert.Equal("BCHART", Assert.Single(BlpTerminal.GetAvailableComponents()));
        }

        [Fact]
        public void FailedTerminalCall_ThrowsWithTheTerminalsErrorText()
        {
            // Assert.Throws requires exactly Exception, not a subclass; an empty mnemonic is
            // rejected with the terminal's message.
            var direct = Assert.Throws<Exception>(() => BlpTerminal.RunFunction("", "1"));
            Assert.Contains("No function mnemonic given.", direct.Message);

            // An unknown worksheet id fails too, and the terminal's text reaches the exception's
            // message.
            var nested = Assert.Throws<Exception>(() => BlpTerminal.GetWorksheet("no-such-id"));
            Assert.Contains("Unknown worksheet 'no-such-id'.", nested.Message);
        }
    }
}
