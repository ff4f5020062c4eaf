/*
 * Drives the node the way the host does: each test builds a context on its own store file, creates
 * the node, writes inputs on its value objects, runs Execute through the context and asserts the
 * outputs. Restart builds a new context and node on the same store, so a test can check what
 * survives a restart. SunOnFacade and Shade put the node into a known sunny state with every delay
 * at zero, and the assertions expect one state step per Execute. The node's own timer callbacks
 * take the same SyncRoot lock as Execute.
 */
using System;
using System.IO;
using System.Threading;
using evrelia.Logic.Beschattungsautomatik.Nodes;
using LogicModule.Host;
using Xunit;

namespace evrelia.Logic.Beschattungsautomatik.Tests
{
    /// <summary>Each job of the node, driven as the host drives it: a context on its own store file,
    /// new Node(context), inputs written, Execute(), outputs read.</summary>
    public class NodeTests
    {
        /// <summary>
        /// A new GUID file name in the temp directory; xUnit creates a new class instance for each
        /// test, so no two tests share a store.
        /// </summary>
        private readonly string _store = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".store");
        /// <summary>
        /// Not readonly because Restart and UnreachableStoreStillRunsTrial replace the context and
        /// node.
        /// </summary>
        private NodeContext _context;
        private Node _node;

        public NodeTests()
        {
            Restart();
        }

        /// <summary>
        /// The new context brings a new TypeService, so the node's value objects start from their
        /// defaults again, while anything written to the store file stays.
        /// </summary>
        private void Restart()
        {
            _context = new NodeContext(_store);
            _node = new Node(_context);
        }

        /// <summary>
        /// Going through the context takes SyncRoot and clears WasSet after the run; calling
        /// _node.Execute() directly would leave every WasSet flag true into the next run.
        /// </summary>
        private void Execute()
        {
            _context.Execute(_node);
        }

        /// <summary>
        /// Elevation 20°, direction 180° and 50000 lux are the values that
        /// DiagnosisNamesEveryCondition expects to be reported as sun on the facade. The zero
        /// delays let each waiting state pass on the next Execute.
        /// </summary>
        private void SunOnFacade()
        {
            _node.Sonnenhoehe.Value = 20;
            _node.Sonnenrichtung.Value = 180;
            _node.Helligkeit.Value = 50000;
            _node.VerzoegerungSonne.Value = 0;
            _node.VerzoegerungSchatten.Value = 0;
            _node.VerzoegerungHochfahren.Value = 0;
        }

        /// <summary>
        /// The first run only reaches "Warte auf Sonne (0 s)"; the second reaches shading. The
        /// assertion makes a test fail at this setup step if shading is not reached.
        /// </summary>
        private void Shade()
        {
            SunOnFacade();
            Execute();
            Execute();
            Assert.Equal("Beschattung aktiv", _node.ZustandText.Value);
        }

        /// <summary>
        /// The state text is checked first, so a failure names the state before any position
        /// mismatch is reported.
        /// </summary>
        private void AssertOutputs(double fahr, double lamelle, bool beschattung, string zustand)
        {
            Assert.Equal(zustand, _node.ZustandText.Value);
            Assert.Equal(fahr, _node.Fahrposition.Value);
            Assert.Equal(lamelle, _node.Lamellenposition.Value);
            Assert.Equal(beschattung, _node.BeschattungAktiv.Value);
        }

        [Fact]
        public void FreshStoreStartsTrialAndRestartKeepsFirstStart()
        {
            Execute();
            Assert.True(_node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum – noch 12 h", _node.LizenzStatus.Value);
            string stored = File.ReadAllText(_store);
            Assert.StartsWith("ErsterStart=", stored);

            // The pause makes any rewritten first-start time differ from the stored text, so an
            // unchanged file shows the first start was kept.
            Thread.Sleep(20);
            Restart();
            Execute();
            Assert.True(_node.LizenzGueltig.Value);
            Assert.Equal(stored, File.ReadAllText(_store));
        }

        [Fact]
        public void ExpiredTrialNeedsKeyAndDrivesOutputsOpen()
        {
            // A first start 13 hours ago is past the 12 h trial that a fresh store reports, so the
            // node must show no licence even with sun on the facade.
            File.WriteAllText(_store, "ErsterStart=" + DateTime.Now.AddHours(-13).ToString("o") + "\n");
            Restart();
            SunOnFacade();
            Execute();
            Assert.False(_node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum abgelaufen – Lizenzschlüssel erforderlich", _node.LizenzStatus.Value);
            AssertOutputs(0, 0, false, "Keine Lizenz");

            _node.LizenzKey.Value = "AAAA";
            Execute();
            Assert.Equal("Ungültige Lizenz", _node.LizenzStatus.Value);

            // A key that is not Base64 must give the same status as a malformed one, not an
            // exception.
            _node.LizenzKey.Value = "kein Base64!";
            Execute();
            Assert.Equal("Ungültige Lizenz", _node.LizenzStatus.Value);
            AssertOutputs(0, 0, false, "Keine Lizenz");
        }

        [Fact]
        public void UnreachableStoreStillRunsTrial()
        {
            // The directory does not exist, so File.ReadAllLines throws
            // DirectoryNotFoundException, an IOException but not a FileNotFoundException.
            // FilePersistenceService turns it into a CommunicationException, and the node must
            // still report the trial.
            _context = new NodeContext(Path.Combine(_store, "missing", "node.store"));
            _node = new Node(_context);
            Execute();
            Assert.True(_node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum – noch 12 h", _node.LizenzStatus.Value);
        }

        [Fact]
        public void MacAddressIsShownAsColonPairsOrUnknown()
        {
            // Accepts six uppercase hex pairs joined by colons, or the literal UNBEKANNT.
            Assert.Matches("^(([0-9A-F]{2}:){5}[0-9A-F]{2}|UNBEKANNT)$", _node.MacAdresse.Value);
        }

        [Fact]
        public void SunStateMachineRunsThroughAllStates()
        {
            // With zero delays each run moves one state. Shadow position keeps Fahrposition at
            // 100, drops the slat to 50 and clears BeschattungAktiv; the next run opens to 0/0.
            SunOnFacade();
            Execute();
            AssertOutputs(0, 0, false, "Warte auf Sonne (0 s)");
            Execute();
            AssertOutputs(100, 79.4, true, "Beschattung aktiv");

            _node.Helligkeit.Value = 0;
            Execute();
            AssertOutputs(100, 79.4, true, "Warte auf Position Schatten (0 s)");
            Execute();
            AssertOutputs(100, 50, false, "Position Schatten (0 s bis offen)");
            Execute();
            AssertOutputs(0, 0, false, "Offen");
        }

        [Fact]
        public void SunStateMachineDelaysWaitAndSunChangesTurnBack()
        {
            SunOnFacade();
            // The delays are entered as minutes and shown as seconds: 3 gives 180 s, 10 gives 600
            // s and 15 gives 900 s.
            _node.VerzoegerungSonne.Value = 3;
            Execute();
            Assert.Equal("Warte auf Sonne (180 s)", _node.ZustandText.Value);
            // Losing brightness during the sun wait goes straight back to Offen, with no shadow
            // wait.
            _node.Helligkeit.Value = 0;
            Execute();
            Assert.Equal("Offen", _node.ZustandText.Value);

            Shade();
            _node.VerzoegerungSchatten.Value = 10;
            _node.Helligkeit.Value = 0;
            Execute();
            Assert.Equal("Warte auf Position Schatten (600 s)", _node.ZustandText.Value);
            _node.Helligkeit.Value = 50000;
            Execute();
            Assert.Equal("Beschattung aktiv", _node.ZustandText.Value);

            _node.VerzoegerungSchatten.Value = 0;
            _node.VerzoegerungHochfahren.Value = 15;
            _node.Helligkeit.Value = 0;
            Execute();
            Execute();
            Assert.Equal("Position Schatten (900 s bis offen)", _node.ZustandText.Value);
            // New sun during shadow position shows a return countdown taken from
            // VerzoegerungSonne: 3 gives 180 s.
            _node.VerzoegerungSonne.Value = 3;
            _node.Helligkeit.Value = 50000;
            Execute();
            Assert.Equal("Position Schatten – Rückkehr in 180 s", _node.ZustandText.Value);
        }

        /// <summary>
        /// The range 300–60 wraps past north, so 350 and 30 lie inside and 100 outside. In 90–270,
        /// 90 counts and 271 does not. An elevation of 90 passes while 91 and −1 fail; 40000 lux
        /// passes and 39999 fails. A false indoor-temperature release blocks shading.
        /// </summary>
        [Theory]
        [InlineData(300, 60, 350, 20, 40000, true, true)]
        [InlineData(300, 60, 30, 20, 40000, true, true)]
        [InlineData(300, 60, 100, 20, 40000, true, false)]
        [InlineData(90, 270, 90, 90, 40000, true, true)]
        [InlineData(90, 270, 271, 20, 40000, true, false)]
        [InlineData(90, 270, 180, 91, 40000, true, false)]
        [InlineData(90, 270, 180, -1, 40000, true, false)]
        [InlineData(90, 270, 180, 20, 39999, true, false)]
        [InlineData(90, 270, 180, 20, 40000, false, false)]
        public void SunIsOnFacadeWithinDirectionElevationBrightnessAndReleases(double start, double ende, double richtung, double hoehe, double lux, bool freigabe, bool aufFassade)
        {
            SunOnFacade();
            _node.AzimutStart.Value = start;
            _node.AzimutEnde.Value = ende;
            _node.Sonnenrichtung.Value = richtung;
            _node.Sonnenhoehe.Value = hoehe;
            _node.Helligkeit.Value = lux;
            _node.FreigabeInnentemperatur.Value = freigabe;
            Execute();
            Assert.Equal(aufFassade ? "Warte auf Sonne (0 s)" : "Offen", _node.ZustandText.Value);
        }

        /// <summary>
        /// Tracking gives 79.4 at 20° and 50 at 45°, and the offset is added: 79.4 + 10 = 89.4, and
        /// 79.4 + 30 is capped at 100. Fixed mode gives LamelleFestwert (30) and ignores the
        /// offset. A send threshold of 0 lets even small slat changes reach the output.
        /// </summary>
        [Theory]
        [InlineData("Nachführung", 20, 0, 79.4)]
        [InlineData("Nachführung", 45, 0, 50)]
        [InlineData("Nachführung", 20, 10, 89.4)]
        [InlineData("Nachführung", 20, 30, 100)]
        [InlineData("Nachführung", 45, 10, 60)]
        [InlineData("Fest", 20, 10, 30)]
        public void SlatFollowsSunOrFixedValue(string modus, double hoehe, double offset, double lamelle)
        {
            _node.Lamellenmodus.Value = modus;
            _node.LamelleFestwert.Value = 30;
            _node.LamellenOffset.Value = offset;
            Shade();
            _node.Sonnenhoehe.Value = hoehe;
            _node.Sendeschwelle.Value = 0;
            Execute();
            Assert.Equal(lamelle, _node.Lamellenposition.Value);
        }

        /// <summary>
        /// Changing SperrVerhalten while still locked must not move the outputs, so the lock acts
        /// only when Sperre turns true. Release first holds the positions in "Warte auf Automatik".
        /// </summary>
        [Fact]
        public void LockActsOnRisingEdgeAndReleaseWaitsForAutomatic()
        {
            Shade();
            _node.SperrVerhalten.Value = "Sperren und schließen";
            _node.Sperre.Value = true;
            Execute();
            AssertOutputs(100, 100, false, "Gesperrt");
            _node.SperrVerhalten.Value = "Sperren und öffnen";
            Execute();
            AssertOutputs(100, 100, false, "Gesperrt");

            _node.Sperre.Value = false;
            Execute();
            AssertOutputs(100, 100, false, "Warte auf Automatik");
            Execute();
            Assert.Equal("Warte auf Sonne (0 s)", _node.ZustandText.Value);
            Execute();
            AssertOutputs(100, 79.4, true, "Beschattung aktiv");

            // This new rising edge uses the behaviour set at the earlier step and opens to 0/0.
            _node.Sperre.Value = true;
            Execute();
            AssertOutputs(0, 0, false, "Gesperrt");
        }

        /// <summary>
        /// With SperrVerhalten left at its default, locking keeps the shading positions. Releasing
        /// with "Automatik-Wert senden" goes straight back to shading, with the slat for 45°, which
        /// is 50.
        /// </summary>
        [Fact]
        public void LockThatOnlyHoldsAndReleaseThatSendsAutomaticValue()
        {
            Shade();
            _node.EntsperrVerhalten.Value = "Automatik-Wert senden";
            _node.Sperre.Value = true;
            Execute();
            AssertOutputs(100, 79.4, true, "Gesperrt");

            _node.Sonnenhoehe.Value = 45;
            _node.Sperre.Value = false;
            Execute();
            AssertOutputs(100, 50, true, "Beschattung aktiv");
        }

        /// <summary>
        /// The expected priority is lock, then forced control (30/40 from
        /// ZwangFahren/ZwangLamelle), then timed closing, then dusk, each of the last two at
        /// 100/100. The first run after releasing the lock is not asserted.
        /// </summary>
        [Fact]
        public void LockOutranksForcedControlTimedClosingAndDusk()
        {
            SunOnFacade();
            _node.Sperre.Value = true;
            _node.Zwangsfuehrung.Value = true;
            _node.ZwangFahren.Value = 30;
            _node.ZwangLamelle.Value = 40;
            _node.Zeitschliessen.Value = true;
            _node.Daemmerung.Value = true;
            Execute();
            Assert.Equal("Gesperrt", _node.ZustandText.Value);

            _node.Sperre.Value = false;
            Execute();
            Execute();
            AssertOutputs(30, 40, false, "Zwangsführung");
            _node.Zwangsfuehrung.Value = false;
            Execute();
            AssertOutputs(100, 100, false, "Zeitschließen");
            _node.Zeitschliessen.Value = false;
            Execute();
            AssertOutputs(100, 100, false, "Dämmerung");
            _node.Daemmerung.Value = false;
            Execute();
            AssertOutputs(0, 0, false, "Warte auf Sonne (0 s)");
        }

        /// <summary>
        /// Each condition is named and joined with " | ", and the slat value comes last. With
        /// everything blocking, the slat is 100.
        /// </summary>
        [Fact]
        public void DiagnosisNamesEveryCondition()
        {
            SunOnFacade();
            Execute();
            Assert.Equal("Sonne auf Fassade (180°) | Sonnenhöhe OK (20°) | Hell genug (50000 Lux) | Lamelle=79.4%", _node.Diagnose.Value);

            _node.Sperre.Value = true;
            _node.Zwangsfuehrung.Value = true;
            _node.Zeitschliessen.Value = true;
            _node.Daemmerung.Value = true;
            _node.AzimutStart.Value = 300;
            _node.AzimutEnde.Value = 60;
            _node.Sonnenrichtung.Value = 100;
            _node.Sonnenhoehe.Value = -5;
            _node.Helligkeit.Value = 1000;
            _node.FreigabeAussentemperatur.Value = false;
            _node.FreigabeInnentemperatur.Value = false;
            Execute();
            Assert.Equal("Sperre aktiv | Zwangsführung aktiv | Zeitschließen aktiv | Dämmerung aktiv | "
                + "Sonne nicht auf Fassade (100° außerhalb 300-60°) | Sonne zu tief (-5° < 0°) | Zu dunkel (1000 < 40000 Lux) | "
                + "Außentemperatur: Sperre | Innentemperatur: Sperre | Lamelle=100%", _node.Diagnose.Value);

            _node.Sonnenhoehe.Value = 95;
            Execute();
            Assert.Contains("| Sonne zu hoch (95° > 90°) |", _node.Diagnose.Value);
        }

        /// <summary>
        /// A change from 20° to 21° is small, so the slat output stays at 79.4 while the state text
        /// still changes.
        /// </summary>
        [Fact]
        public void SmallMoveIsHeldBackButStateTextIsSentAndCycleResends()
        {
            Shade();
            _node.VerzoegerungSchatten.Value = 3;
            _node.Sonnenhoehe.Value = 21;
            _node.Helligkeit.Value = 0;
            Execute();
            AssertOutputs(100, 79.4, true, "Warte auf Position Schatten (180 s)");

            // Cyclic sending, enabled after the 100 ms pause, resends the held-back tracked value
            // for 21°, which is 78.2.
            _node.ZyklischesSenden.Value = 0.001;
            Thread.Sleep(100);
            Execute();
            Assert.Equal(78.2, _node.Lamellenposition.Value);
        }

        /// <summary>
        /// No Execute is called. After six seconds, only the node's own scheduled callbacks can
        /// have set the licence status and the state.
        /// </summary>
        [Fact]
        public void NodeTimerRunsLicenceCheckAndAutomationWithoutExecute()
        {
            SunOnFacade();
            Thread.Sleep(TimeSpan.FromSeconds(6));
            // The lock keeps a timer callback from changing the outputs between the two reads.
            lock (_context.SyncRoot)
            {
                Assert.Equal("Testzeitraum – noch 12 h", _node.LizenzStatus.Value);
                Assert.Equal("Warte auf Sonne (0 s)", _node.ZustandText.Value);
            }
        }
    }
}
