/*
 * Implements a sun-shading controller that turns sun elevation, sun azimuth and brightness
 * readings into a blind travel position and a slat position, both in percent. Each Execute call
 * and each scheduler tick first runs the license check, which accepts either a valid key or a
 * 12-hour trial counted from a start time kept in persistence, and then runs the automation. The
 * automation applies lock, forced position, time-close and dusk, in that order of priority.
 * Otherwise it steps a five-state machine whose delays are measured against timestamps kept in
 * fields between calls. Every result goes through SetOutputs, which writes the position outputs
 * only when they change enough or a cyclic resend is due, while the state text is set on every
 * automation run.
 */
using System;
using System.Globalization;
using System.Text;
using LicenseCheck;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;
using LogicModule.Nodes.Helpers;

namespace evrelia.Logic.Beschattungsautomatik.Nodes
{
    /// <summary>
    /// Beschattungsautomatik
    /// </summary>
    public class Node : LogicNodeBase
    {
        #region Inputs – Sensoren & Sollwerte

        // ----- Sensoren -----

        [Input(DisplayOrder = 1, IsInput = true)]
        public DoubleValueObject Sonnenhoehe { get; private set; }

        /// <summary>
        /// Compared against the range AzimutStart to AzimutEnde by IsInAzimuthRange. A start larger
        /// than the end describes a range that wraps through 0°.
        /// </summary>
        [Input(DisplayOrder = 2, IsInput = true)]
        public DoubleValueObject Sonnenrichtung { get; private set; }

        [Input(DisplayOrder = 3, IsInput = true)]
        public DoubleValueObject Helligkeit { get; private set; }

        // ----- Fassadenparameter -----

        [Input(DisplayOrder = 4, IsInput = true)]
        public DoubleValueObject AzimutStart { get; private set; }

        [Input(DisplayOrder = 5, IsInput = true)]
        public DoubleValueObject AzimutEnde { get; private set; }

        /// <summary>
        /// Lower bound of the sun elevation window. Both bounds are inclusive in IsSunOnFacade and
        /// in the diagnosis.
        /// </summary>
        [Input(DisplayOrder = 6, IsInput = true)]
        public DoubleValueObject SonnenhoheVon { get; private set; }

        [Input(DisplayOrder = 7, IsInput = true)]
        public DoubleValueObject SonnenhoeheBis { get; private set; }

        /// <summary>
        /// Brightness must reach at least this value. A reading exactly equal to the threshold
        /// counts as bright enough.
        /// </summary>
        [Input(DisplayOrder = 8, IsInput = true)]
        public DoubleValueObject Helligkeitsschwelle { get; private set; }

        // ----- Verzögerungen -----

        [Input(DisplayOrder = 9, IsInput = true)]
        public DoubleValueObject VerzoegerungSonne { get; private set; }

        /// <summary>
        /// Minutes the sun must stay off the facade while shading before the node moves to the
        /// shadow position.
        /// </summary>
        [Input(DisplayOrder = 10, IsInput = true)]
        public DoubleValueObject VerzoegerungSchatten { get; private set; }

        /// <summary>
        /// Minutes spent in the shadow position before the blind opens, counted from the moment
        /// ShadeReturn was entered.
        /// </summary>
        [Input(DisplayOrder = 11, IsInput = true)]
        public DoubleValueObject VerzoegerungHochfahren { get; private set; }

        // ----- Freigaben / Sperren / Zwang -----

        [Input(DisplayOrder = 12, IsInput = true)]
        public BoolValueObject FreigabeAussentemperatur { get; private set; }

        /// <summary>
        /// If either temperature release is false, IsSunOnFacade returns false. An unset release
        /// counts as granted.
        /// </summary>
        [Input(DisplayOrder = 13, IsInput = true)]
        public BoolValueObject FreigabeInnentemperatur { get; private set; }

        /// <summary>
        /// While true, and no lock or forced position is active, the outputs are set to 100/100.
        /// The state machine is not stepped.
        /// </summary>
        [Input(DisplayOrder = 14, IsInput = true, IsDefaultShown = false)]
        public BoolValueObject Zeitschliessen { get; private set; }

        [Input(DisplayOrder = 15, IsInput = true, IsDefaultShown = false)]
        public BoolValueObject Daemmerung { get; private set; }

        /// <summary>
        /// Highest-priority override. What happens on the first locked run depends on
        /// SperrVerhalten.
        /// </summary>
        [Input(DisplayOrder = 16, IsInput = true)]
        public BoolValueObject Sperre { get; private set; }

        /// <summary>
        /// Takes priority over time-close, dusk and the sun automatic, but not over Sperre. It
        /// sends ZwangFahren and ZwangLamelle unchanged.
        /// </summary>
        [Input(DisplayOrder = 17, IsInput = true, IsDefaultShown = false)]
        public BoolValueObject Zwangsfuehrung { get; private set; }

        [Input(DisplayOrder = 18, IsInput = true, IsDefaultShown = false)]
        public DoubleValueObject ZwangFahren { get; private set; }

        [Input(DisplayOrder = 19, IsInput = true, IsDefaultShown = false)]
        public DoubleValueObject ZwangLamelle { get; private set; }

        // ----- Position Beschattung Fahren (Standard / Grundstellung) -----

        [Input(DisplayOrder = 20, IsInput = true)]
        public DoubleValueObject PositionBeschattungFahren { get; private set; }

        // ----- Lamellenmodus & Parameter -----

        /// <summary>
        /// Lamellenmodus: Nachführung (LamelleMin/LamelleMax) oder Fest (Festwert).
        /// </summary>
        [Parameter(DisplayOrder = 21, IsDefaultShown = true)]
        public EnumValueObject Lamellenmodus { get; private set; }

        /// <summary>
        /// Festwert der Lamelle im Modus Fest (%).
        /// </summary>
        [Input(DisplayOrder = 22, IsInput = true)]
        public DoubleValueObject LamelleFestwert { get; private set; }

        /// <summary>
        /// Slat value returned once the sun is at or above the cutoff elevation, where horizontal
        /// slats already block the sun.
        /// </summary>
        [Parameter(DisplayOrder = 23, IsDefaultShown = false)]
        public DoubleValueObject LamelleMin { get; private set; }

        /// <summary>
        /// Slat value reached at elevation 0 or below. Between 0 and the cutoff,
        /// CalculateSlatPosition interpolates from LamelleMax down to LamelleMin.
        /// </summary>
        [Parameter(DisplayOrder = 24, IsDefaultShown = false)]
        public DoubleValueObject LamelleMax { get; private set; }

        /// <summary>
        /// Width and spacing set the ratio spacing/width, from which both the cutoff elevation and
        /// the interpolation scale are derived.
        /// </summary>
        [Parameter(DisplayOrder = 25, IsDefaultShown = false)]
        public DoubleValueObject Lamellenbreite { get; private set; }

        [Parameter(DisplayOrder = 26, IsDefaultShown = false)]
        public DoubleValueObject Lamellenabstand { get; private set; }

        /// <summary>
        /// Added after interpolation and before the result is clamped to 0–100. It is also applied
        /// to the cutoff value.
        /// </summary>
        [Parameter(DisplayOrder = 27, IsDefaultShown = false)]
        public DoubleValueObject LamellenOffset { get; private set; }

        /// <summary>
        /// Travel and slat positions used while the state machine is in ShadeReturn, with the
        /// shading flag reported as false.
        /// </summary>
        [Parameter(DisplayOrder = 28, IsDefaultShown = false)]
        public DoubleValueObject PositionSchattenFahren { get; private set; }

        [Parameter(DisplayOrder = 29, IsDefaultShown = false)]
        public DoubleValueObject PositionSchattenLamelle { get; private set; }

        // ----- Sperre / Entsperre Verhalten -----

        [Parameter(DisplayOrder = 30, IsDefaultShown = true)]
        public EnumValueObject SperrVerhalten { get; private set; }

        /// <summary>
        /// Read once, on the first run after the lock input drops. The check is a substring test on
        /// the enum text.
        /// </summary>
        [Parameter(DisplayOrder = 31, IsDefaultShown = false)]
        public EnumValueObject EntsperrVerhalten { get; private set; }

        // ----- Zyklisches Senden -----

        [Parameter(DisplayOrder = 32, IsDefaultShown = false)]
        public DoubleValueObject ZyklischesSenden { get; private set; }

        /// <summary>
        /// A new value is written only when it differs from the last written one by strictly more
        /// than this many percent.
        /// </summary>
        [Parameter(DisplayOrder = 33, IsDefaultShown = false)]
        public DoubleValueObject Sendeschwelle { get; private set; }

        // ----- Lizenz -----

        [Input(DisplayOrder = 40, IsDefaultShown = true, IsInput = false)]
        public StringValueObject LizenzKey { get; private set; }

        #endregion

        #region Outputs

        /// <summary>
        /// Written only through SetOutputs. It can therefore keep an older value while small
        /// changes stay under the send threshold.
        /// </summary>
        [Output(DisplayOrder = 1)]
        public DoubleValueObject Fahrposition { get; private set; }

        [Output(DisplayOrder = 2)]
        public DoubleValueObject Lamellenposition { get; private set; }

        /// <summary>
        /// True only in the Shading and ShadeDelay states. Every override and every other state
        /// reports false.
        /// </summary>
        [Output(DisplayOrder = 3)]
        public BoolValueObject BeschattungAktiv { get; private set; }

        [Output(DisplayOrder = 4, IsDefaultShown = true)]
        public StringValueObject ZustandText { get; private set; }

        [Output(DisplayOrder = 5, IsDefaultShown = true)]
        public StringValueObject Diagnose { get; private set; }

        /// <summary>
        /// Reflects _isLicensed after each CheckLicense. It is true for a valid key and also during
        /// the trial period.
        /// </summary>
        [Output(DisplayOrder = 100, IsDefaultShown = true)]
        public BoolValueObject LizenzGueltig { get; private set; }

        [Output(DisplayOrder = 101, IsDefaultShown = true)]
        public StringValueObject MacAdresse { get; private set; }

        [Output(DisplayOrder = 102, IsDefaultShown = true)]
        public StringValueObject LizenzStatus { get; private set; }

        #endregion

        /// <summary>
        /// States of the sun automatic. Each run moves at most one transition, so a path such as
        /// Idle to Shading needs several runs.
        /// </summary>
        private enum ShadingState
        {
            /// <summary>
            /// Blind open. It leaves this state as soon as the sun is on the facade.
            /// </summary>
            Idle,
            /// <summary>
            /// Sun is on the facade, and the node waits VerzoegerungSonne minutes from _sonneDaSeit
            /// before shading.
            /// </summary>
            SunDelay,
            /// <summary>
            /// Blind at the shading position, with the slat following the sun elevation.
            /// </summary>
            Shading,
            /// <summary>
            /// Sun has gone, and the shading position is held for VerzoegerungSchatten minutes from
            /// _sonneWegSeit.
            /// </summary>
            ShadeDelay,
            /// <summary>
            /// Blind in the fixed shadow position, waiting either to open or, if the sun returns
            /// long enough, to shade again.
            /// </summary>
            ShadeReturn
        }

        /// <summary>
        /// Kept so that OnSchedulerTick and Execute can look up the scheduler service each time
        /// they reschedule.
        /// </summary>
        private readonly INodeContext _context;
        private readonly ITypeService _typeService;
        private readonly IPersistenceService _persistenceService;
        /// <summary>
        /// Carries over between runs. Overrides do not change it, so the automatic resumes from
        /// this state once they end.
        /// </summary>
        private ShadingState _zustand = ShadingState.Idle;
        /// <summary>
        /// Set on the first locked run, so that SperrVerhalten is applied once per lock. The first
        /// unlocked run uses it to apply EntsperrVerhalten.
        /// </summary>
        private bool _gesperrt = false;
        /// <summary>
        /// Timestamp for entering SunDelay. The SunDelay countdown text is also computed from it.
        /// </summary>
        private DateTime _sonneDaSeit = DateTime.MinValue;
        /// <summary>
        /// Timestamp for entering ShadeDelay. It starts the VerzoegerungSchatten wait.
        /// </summary>
        private DateTime _sonneWegSeit = DateTime.MinValue;
        /// <summary>
        /// Timestamp for entering ShadeReturn. It starts the VerzoegerungHochfahren wait before
        /// opening.
        /// </summary>
        private DateTime _schattenSeit = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue means the sun has not returned during ShadeReturn. Any other value is
        /// when its return was first seen.
        /// </summary>
        private DateTime _rueckkehrSeit = DateTime.MinValue;
        /// <summary>
        /// Last written values start as NaN. NaN comparisons in SetOutputs are always false, so the
        /// first write relies on _ersteAusgabe.
        /// </summary>
        private double _letzteFahr = double.NaN;
        private double _letzteLamelle = double.NaN;
        private bool _letzteBeschattung;
        /// <summary>
        /// Used for cyclic resends. The MinValue start makes a resend due at once once a cycle is
        /// set.
        /// </summary>
        private DateTime _letztesSenden = DateTime.MinValue;
        /// <summary>
        /// Forces the first SetOutputs call to write, whatever the threshold.
        /// </summary>
        private bool _ersteAusgabe = true;
        /// <summary>
        /// Set by the first scheduler tick, or by Execute when it starts a tick chain itself.
        /// </summary>
        private bool _schedulerGestartet = false;
        private bool _isLicensed = false;
        /// <summary>
        /// Result of the last key validation. It stays unchanged between checks, while the trial
        /// state is re-evaluated on each call.
        /// </summary>
        private bool _keyGueltig = false;
        /// <summary>
        /// With LIZENZ_RETRY_SEK, this limits the revalidation of a present but rejected key to
        /// once per 60 seconds.
        /// </summary>
        private DateTime _letzteLizenzPruefung = DateTime.MinValue;
        private const double LIZENZ_RETRY_SEK = 60.0;   // Wiederholung der Prüfung bei ungültigem Schlüssel
        private const double TRIAL_STUNDEN = 12.0;       // Testzeitraum
        /// <summary>
        /// Ensures that the first CheckLicense validates the key even if the key input was never
        /// set.
        /// </summary>
        private bool _lizenzNochNiePrueft = true;
        /// <summary>
        /// IsTrialActive reads the persisted start only once. After that, it uses the cached
        /// _ersterStart.
        /// </summary>
        private bool _ersterStartGeladen = false;
        private DateTime _ersterStart = DateTime.MinValue;

        /// <summary>
        /// Creates every input, parameter and output with its default value. The defaults used here
        /// match most of the fallbacks used in RunAutomation when an input has no value.
        /// </summary>
        public Node(INodeContext context)
            : base(context)
        {
            _context = context;
            _typeService = context.GetService<ITypeService>();
            _persistenceService = context.GetService<IPersistenceService>();

            Sonnenhoehe = _typeService.CreateDouble("NUMBER", "Sonnenhöhe (°)");
            Sonnenrichtung = _typeService.CreateDouble("NUMBER", "Sonnenrichtung (°)");
            Helligkeit = _typeService.CreateDouble("NUMBER", "Helligkeit (Lux)");

            AzimutStart = _typeService.CreateDouble("NUMBER", "Sonnenrichtung Start (°)", 0);
            AzimutEnde = _typeService.CreateDouble("NUMBER", "Sonnenrichtung Ende (°)", 360);
            SonnenhoheVon = _typeService.CreateDouble("NUMBER", "Sonnenhöhe von (°)", 0);
            SonnenhoeheBis = _typeService.CreateDouble("NUMBER", "Sonnenhöhe bis (°)", 90);
            Helligkeitsschwelle = _typeService.CreateDouble("NUMBER", "Helligkeitsschwelle (Lux)", 40000);
            VerzoegerungSonne = _typeService.CreateDouble("NUMBER", "Verzögerung Sonne (min)", 3);
            VerzoegerungSchatten = _typeService.CreateDouble("NUMBER", "Verzögerung Schatten (min)", 10);
            VerzoegerungHochfahren = _typeService.CreateDouble("NUMBER", "Verzögerung Hochfahren (min)", 15);

            FreigabeAussentemperatur = _typeService.CreateBool("BOOL", "Freigabe Außentemperatur", true);
            FreigabeInnentemperatur = _typeService.CreateBool("BOOL", "Freigabe Innentemperatur", true);
            Zeitschliessen = _typeService.CreateBool("BOOL", "Zeitschließen", false);
            Daemmerung = _typeService.CreateBool("BOOL", "Dämmerung", false);
            Sperre = _typeService.CreateBool("BOOL", "Sperre", false);
            Zwangsfuehrung = _typeService.CreateBool("BOOL", "Zwangsführung", false);
            ZwangFahren = _typeService.CreateDouble("NUMBER", "Zwangsführung Fahren (%)", 0);
            ZwangLamelle = _typeService.CreateDouble("NUMBER", "Zwangsführung Lamelle (%)", 0);
            LamelleFestwert = _typeService.CreateDouble("NUMBER", "Lamelle Festwert (%)", 50);
            PositionBeschattungFahren = _typeService.CreateDouble("NUMBER", "Position Beschattung Fahren (%)", 100);
            Lamellenmodus = _typeService.CreateEnum("LamellenmodusEnum", "Lamellenmodus", new[] { "Nachführung", "Fest" }, "Nachführung");
            LamelleMin = _typeService.CreateDouble("NUMBER", "Lamelle Min. (%) – waagerecht", 50);
            LamelleMax = _typeService.CreateDouble("NUMBER", "Lamelle Max. (%) – bei tiefer Sonne", 100);
            Lamellenbreite = _typeService.CreateDouble("NUMBER", "Lamellenbreite (mm)", 80);
            Lamellenabstand = _typeService.CreateDouble("NUMBER", "Lamellenabstand (mm)", 72);
            LamellenOffset = _typeService.CreateDouble("NUMBER", "Lamellen Offset (%)", 0);
            PositionSchattenFahren = _typeService.CreateDouble("NUMBER", "Position Schatten Fahren (%)", 100);
            PositionSchattenLamelle = _typeService.CreateDouble("NUMBER", "Position Schatten Lamelle (%)", 50);

            SperrVerhalten = _typeService.CreateEnum("SperrVerhaltenEnum", "Sperr-Verhalten", new[] { "Nur sperren", "Sperren und schließen", "Sperren und öffnen" }, "Nur sperren");
            EntsperrVerhalten = _typeService.CreateEnum("EntsperrVerhaltenEnum", "Entsperr-Verhalten", new[] { "Auf Automatik warten", "Automatik-Wert senden" }, "Auf Automatik warten");

            ZyklischesSenden = _typeService.CreateDouble("NUMBER", "Zyklisches Senden (min)", 0);
            Sendeschwelle = _typeService.CreateDouble("NUMBER", "Sendeschwelle (%)", 5);

            LizenzKey = _typeService.CreateString("STRING", "Lizenzschlüssel", "");

            Fahrposition = _typeService.CreateDouble("NUMBER", "Fahrposition (%)", 0);
            Lamellenposition = _typeService.CreateDouble("NUMBER", "Lamellenposition (%)", 0);
            BeschattungAktiv = _typeService.CreateBool("BOOL", "Beschattung aktiv", false);
            ZustandText = _typeService.CreateString("STRING", "Zustand", "");
            Diagnose = _typeService.CreateString("STRING", "Diagnose", "");

            LizenzGueltig = _typeService.CreateBool("BOOL", "Lizenz gültig", false);
            MacAdresse = _typeService.CreateString("STRING", "MAC-Adresse", "");
            LizenzStatus = _typeService.CreateString("STRING", "Lizenz-Status", "");

            // The MAC text is shown as an output, presumably so that a key can be matched to this
            // device; the value comes from LicenseValidator.
            MacAdresse.Value = LicenseValidator.GetMacAddressText();
            LizenzStatus.Value = "Warte auf Lizenzschlüssel...";
            ZustandText.Value = "Offen";

            // The first tick comes 5 seconds after construction. From then on, each tick schedules
            // the next one.
            context.GetService<ISchedulerService>().InvokeIn(TimeSpan.FromSeconds(5), OnSchedulerTick);
        }

        /// <summary>
        /// Keeps the automation running every 30 seconds even when no input changes, so that the
        /// time delays can expire. Delays therefore resolve with up to about 30 seconds of lag.
        /// </summary>
        private void OnSchedulerTick()
        {
            _schedulerGestartet = true;

            CheckLicense();

            if (_isLicensed)
            {
                RunAutomation();
            }

            // Rescheduled whether or not the node is licensed, so that a key entered later or the
            // retry still takes effect.
            _context.GetService<ISchedulerService>().InvokeIn(TimeSpan.FromSeconds(30), OnSchedulerTick);
        }

        /// <summary>
        /// Runs on input changes. Unlike the tick, it sets the outputs to 0/0 with "Keine Lizenz"
        /// when unlicensed, before returning.
        /// </summary>
        public override void Execute()
        {
            if (!_schedulerGestartet)
            {
                _schedulerGestartet = true;
                _context.GetService<ISchedulerService>().InvokeIn(TimeSpan.FromSeconds(5), OnSchedulerTick);
            }

            CheckLicense();

            if (!_isLicensed)
            {
                SetOutputs(0, 0, false, "Keine Lizenz");
                return;
            }

            RunAutomation();
        }

        /// <summary>
        /// Validates the key only when it was just set, on the very first call, or when a present
        /// but rejected key is due for its 60-second retry. Otherwise the cached result is reused.
        /// Licensing holds if the key is valid or the trial is still running.
        /// </summary>
        private void CheckLicense()
        {
            bool keyVorhanden = LizenzKey.HasValue && !string.IsNullOrWhiteSpace(LizenzKey.Value);
            bool retryFaellig = !_keyGueltig && keyVorhanden &&
                (DateTime.Now - _letzteLizenzPruefung) >= TimeSpan.FromSeconds(LIZENZ_RETRY_SEK);

            // An empty or missing key is still passed to the validator here, so the first call
            // always yields a defined _keyGueltig.
            if ((LizenzKey.WasSet || _lizenzNochNiePrueft || retryFaellig))
            {
                _lizenzNochNiePrueft = false;
                _letzteLizenzPruefung = DateTime.Now;

                string key = LizenzKey.HasValue ? LizenzKey.Value : "";
                _keyGueltig = LicenseValidator.IsLicenseValid(key);
            }

            bool trialAktiv = IsTrialActive();

            _isLicensed = _keyGueltig || trialAktiv;
            LizenzGueltig.Value = _isLicensed;

            if (_keyGueltig)
            {
                LizenzStatus.Value = "Lizenz gültig";
            }
            else if (trialAktiv)
            {
                // Remaining whole trial hours, rounded up. Example: 3.5 h after the first start
                // gives ceil(12 − 3.5) = 9 h.
                int rest = (int)Math.Ceiling(TRIAL_STUNDEN - (DateTime.Now - _ersterStart).TotalHours);
                if (rest < 0) rest = 0;
                LizenzStatus.Value = $"Testzeitraum – noch {rest} h";
            }
            else
            {
                // Tells an expired trial without any key apart from a key that was rejected.
                if (string.IsNullOrWhiteSpace(LizenzKey.HasValue ? LizenzKey.Value : ""))
                {
                    LizenzStatus.Value = "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";
                }
                else
                {
                    LizenzStatus.Value = "Ungültige Lizenz";
                }
            }
        }

        /// <summary>
        /// Testzeitraum von 12 Stunden ab dem ersten Start (beim ersten Logik-Durchlauf).
        /// Beim ersten Durchlauf wird der Startzeitpunkt aus der Persistenz nachgeladen –
        /// existiert er bereits (z.B. nach Neustart), wird dieser verwendet, sonst gesetzt.
        /// </summary>
        private bool IsTrialActive()
        {
            // On the first call, a start time that is missing or unreadable is replaced by the
            // current time and persisted. A stored time survives restarts, so the trial is not
            // renewed.
            if (!_ersterStartGeladen)
            {
                string gespeichert = LoadValue("ErsterStart");
                DateTime start;
                if (string.IsNullOrEmpty(gespeichert) ||
                    !DateTime.TryParse(gespeichert, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out start))
                {
                    start = DateTime.Now;
                    // Round-trip format "o" matches the RoundtripKind parsing above, so the stored
                    // value reads back unchanged.
                    SaveValue("ErsterStart", start.ToString("o"));
                }
                _ersterStart = start;
                _ersterStartGeladen = true;
            }

            return (DateTime.Now - _ersterStart) < TimeSpan.FromHours(TRIAL_STUNDEN);
        }

        /// <summary>
        /// Reads all inputs with fallbacks and refreshes the diagnosis. It then works through the
        /// overrides in priority order and steps the state machine once. Finally, it writes the
        /// outputs for the resulting state.
        /// </summary>
        private void RunAutomation()
        {
            DateTime jetzt = DateTime.Now;

            double hoehe = Sonnenhoehe.HasValue ? Sonnenhoehe.Value : 0;
            double richtung = Sonnenrichtung.HasValue ? Sonnenrichtung.Value : 0;
            double lux = Helligkeit.HasValue ? Helligkeit.Value : 0;
            double az1 = AzimutStart.HasValue ? AzimutStart.Value : 0;
            double az2 = AzimutEnde.HasValue ? AzimutEnde.Value : 360;
            double h1 = SonnenhoheVon.HasValue ? SonnenhoheVon.Value : 0;
            double h2 = SonnenhoeheBis.HasValue ? SonnenhoeheBis.Value : 90;
            double lichtschwelle = Helligkeitsschwelle.HasValue ? Helligkeitsschwelle.Value : 40000;
            double tSonne = VerzoegerungSonne.HasValue ? VerzoegerungSonne.Value : 3;
            double tSchatten = VerzoegerungSchatten.HasValue ? VerzoegerungSchatten.Value : 10;
            double tRueckfahrt = VerzoegerungHochfahren.HasValue ? VerzoegerungHochfahren.Value : 15;
            // Releases default to granted when unset. The override flags default to inactive.
            bool freigAus = !FreigabeAussentemperatur.HasValue || FreigabeAussentemperatur.Value;
            bool freigIn = !FreigabeInnentemperatur.HasValue || FreigabeInnentemperatur.Value;
            bool zeitschliessen = Zeitschliessen.HasValue && Zeitschliessen.Value;
            bool daemmerung = Daemmerung.HasValue && Daemmerung.Value;
            bool sperre = Sperre.HasValue && Sperre.Value;
            bool zwang = Zwangsfuehrung.HasValue && Zwangsfuehrung.Value;

            // Runs before any override returns, so the diagnosis stays current even while locked
            // or forced.
            UpdateDiagnosis(hoehe, richtung, lux, freigAus, freigIn, sperre, zwang, zeitschliessen, daemmerung);

            // While locked, nothing else runs and the state machine is frozen in its current
            // state.
            if (sperre)
            {
                if (!_gesperrt)
                {
                    _gesperrt = true;
                    string verhalten = SperrVerhalten.HasValue ? SperrVerhalten.Value?.ToString() ?? "" : "";
                    // The behaviour is chosen by searching the enum text: "Sperren und schließen"
                    // moves to 100/100, "Sperren und öffnen" to 0/0, and "Nur sperren" only
                    // changes the text.
                    if (verhalten.Contains("schließen"))
                    {
                        SetOutputs(100, 100, false, "Gesperrt");
                    }
                    else if (verhalten.Contains("öffnen"))
                    {
                        SetOutputs(0, 0, false, "Gesperrt");
                    }
                    else
                    {
                        ZustandText.Value = "Gesperrt";
                    }
                }
                else
                {
                    ZustandText.Value = "Gesperrt";
                }
                return;
            }

            // First run after unlocking. "Automatik-Wert senden" jumps straight to Shading or
            // Idle, based on current conditions, skipping SunDelay, and then continues in this
            // run. Any other choice resets to Idle and waits for the next run.
            if (_gesperrt)
            {
                _gesperrt = false;
                string entsperrVerhalten = EntsperrVerhalten.HasValue ? EntsperrVerhalten.Value?.ToString() ?? "" : "";
                if (entsperrVerhalten.Contains("Automatik-Wert"))
                {
                    bool sonnePassiert = IsSunOnFacade(hoehe, richtung, lux, az1, az2, h1, h2, lichtschwelle, freigAus, freigIn);
                    _zustand = sonnePassiert ? ShadingState.Shading : ShadingState.Idle;
                }
                else
                {
                    _zustand = ShadingState.Idle;
                    ZustandText.Value = "Warte auf Automatik";
                    return;
                }
            }

            // Forced position, time-close and dusk return before the state machine is stepped, so
            // its timers keep running from their old timestamps while these are active.
            if (zwang)
            {
                double f = ZwangFahren.HasValue ? ZwangFahren.Value : 0;
                double l = ZwangLamelle.HasValue ? ZwangLamelle.Value : 0;
                SetOutputs(f, l, false, "Zwangsführung");
                return;
            }

            if (zeitschliessen)
            {
                SetOutputs(100, 100, false, "Zeitschließen");
                return;
            }

            if (daemmerung)
            {
                SetOutputs(100, 100, false, "Dämmerung");
                return;
            }

            // Computed after the overrides, so it reflects the current inputs only when the
            // automatic actually runs.
            bool sonneAufFassade = IsSunOnFacade(hoehe, richtung, lux, az1, az2, h1, h2, lichtschwelle, freigAus, freigIn);

            switch (_zustand)
            {
                case ShadingState.Idle:
                    if (sonneAufFassade)
                    {
                        _sonneDaSeit = jetzt;
                        _zustand = ShadingState.SunDelay;
                    }
                    break;

                // Losing the sun during the delay drops straight back to Idle. A later sun
                // restarts the full VerzoegerungSonne wait.
                case ShadingState.SunDelay:
                    if (!sonneAufFassade)
                    {
                        _zustand = ShadingState.Idle;
                    }
                    else if ((jetzt - _sonneDaSeit).TotalMinutes >= tSonne)
                    {
                        _zustand = ShadingState.Shading;
                    }
                    break;

                case ShadingState.Shading:
                    if (!sonneAufFassade)
                    {
                        _sonneWegSeit = jetzt;
                        _zustand = ShadingState.ShadeDelay;
                    }
                    break;

                // If the sun returns during the delay, shading resumes at once, without a new sun
                // delay.
                case ShadingState.ShadeDelay:
                    if (sonneAufFassade)
                    {
                        _zustand = ShadingState.Shading;
                    }
                    else if ((jetzt - _sonneWegSeit).TotalMinutes >= tSchatten)
                    {
                        _schattenSeit = jetzt;
                        _zustand = ShadingState.ShadeReturn;
                    }
                    break;

                // In the shadow position, a returning sun must stay for VerzoegerungSonne minutes
                // before Shading resumes. If it drops out, that wait is discarded, and opening is
                // timed from _schattenSeit.
                case ShadingState.ShadeReturn:
                    if (sonneAufFassade)
                    {
                        if (_rueckkehrSeit == DateTime.MinValue)
                        {
                            _rueckkehrSeit = jetzt;
                        }
                        if ((jetzt - _rueckkehrSeit).TotalMinutes >= tSonne)
                        {
                            _rueckkehrSeit = DateTime.MinValue;
                            _zustand = ShadingState.Shading;
                        }
                    }
                    else
                    {
                        _rueckkehrSeit = DateTime.MinValue;
                        if ((jetzt - _schattenSeit).TotalMinutes >= tRueckfahrt)
                        {
                            _zustand = ShadingState.Idle;
                        }
                    }
                    break;
            }

            // Outputs are derived from the state after the transition above. Each case also builds
            // a countdown in whole seconds, clamped at 0.
            switch (_zustand)
            {
                case ShadingState.Idle:
                    SetOutputs(0, 0, false, "Offen");
                    break;

                case ShadingState.SunDelay:
                    // Example: a 3-minute delay, 70 s after the sun arrived, gives 180 − 70 = 110
                    // s.
                    int restSonne = (int)(tSonne * 60 - (jetzt - _sonneDaSeit).TotalSeconds);
                    if (restSonne < 0) restSonne = 0;
                    SetOutputs(0, 0, false, $"Warte auf Sonne ({restSonne} s)");
                    break;

                case ShadingState.Shading:
                    double posBesch = PositionBeschattungFahren.HasValue ? PositionBeschattungFahren.Value : 100;
                    // The slat position is recalculated from the current elevation on each run.
                    // SetOutputs only forwards it once it moves past the send threshold.
                    SetOutputs(posBesch, CalculateSlatPosition(hoehe), true, "Beschattung aktiv");
                    break;

                case ShadingState.ShadeDelay:
                    double posSch = PositionBeschattungFahren.HasValue ? PositionBeschattungFahren.Value : 100;
                    int restSchatten = (int)(tSchatten * 60 - (jetzt - _sonneWegSeit).TotalSeconds);
                    if (restSchatten < 0) restSchatten = 0;
                    SetOutputs(posSch, CalculateSlatPosition(hoehe), true, $"Warte auf Position Schatten ({restSchatten} s)");
                    break;

                case ShadingState.ShadeReturn:
                    double fSch = PositionSchattenFahren.HasValue ? PositionSchattenFahren.Value : 100;
                    double lSch = PositionSchattenLamelle.HasValue ? PositionSchattenLamelle.Value : 50;
                    // A running return timer switches the text to the return countdown. Otherwise,
                    // the text counts down to opening.
                    if (_rueckkehrSeit != DateTime.MinValue)
                    {
                        int restRueck = (int)(tSonne * 60 - (jetzt - _rueckkehrSeit).TotalSeconds);
                        if (restRueck < 0) restRueck = 0;
                        SetOutputs(fSch, lSch, false, $"Position Schatten – Rückkehr in {restRueck} s");
                    }
                    else
                    {
                        int restZurueck = (int)(tRueckfahrt * 60 - (jetzt - _schattenSeit).TotalSeconds);
                        if (restZurueck < 0) restZurueck = 0;
                        SetOutputs(fSch, lSch, false, $"Position Schatten ({restZurueck} s bis offen)");
                    }
                    break;
            }
        }

        /// <summary>
        /// All five conditions must hold: elevation within the inclusive window, azimuth within
        /// range, brightness at or above the threshold, and both temperature releases.
        /// </summary>
        private bool IsSunOnFacade(double hoehe, double richtung, double lux, double az1, double az2, double h1, double h2, double lichtschwelle, bool freigAus, bool freigIn)
        {
            if (hoehe < h1 || hoehe > h2) return false;
            if (!IsInAzimuthRange(richtung, az1, az2)) return false;
            if (lux < lichtschwelle) return false;
            if (!freigAus) return false;
            if (!freigIn) return false;
            return true;
        }

        /// <summary>
        /// When the start is not after the end, the check is a plain inclusive range. Otherwise,
        /// the range wraps through 0°. Example: start 300, end 60 accepts 350 and 30, but rejects
        /// 100.
        /// </summary>
        private bool IsInAzimuthRange(double richtung, double az1, double az2)
        {
            if (az1 <= az2)
            {
                return richtung >= az1 && richtung <= az2;
            }
            return richtung >= az1 || richtung <= az2;
        }

        /// <summary>
        /// In Fest mode, it returns the fixed value clamped to 0–100. In tracking mode, it maps the
        /// sun elevation onto LamelleMin to LamelleMax, using the slat geometry.
        /// </summary>
        private double CalculateSlatPosition(double hoehe)
        {
            string mode = Lamellenmodus.HasValue ? Lamellenmodus.Value?.ToString() ?? "" : "";

            if (mode.Contains("Fest"))
            {
                double festwert = LamelleFestwert.HasValue ? LamelleFestwert.Value : 50;
                return Math.Max(0, Math.Min(100, festwert));
            }

            double lamMin = LamelleMin.HasValue ? LamelleMin.Value : 50;
            double lamMax = LamelleMax.HasValue ? LamelleMax.Value : 100;
            double breite = Lamellenbreite.HasValue ? Lamellenbreite.Value : 80;
            double abstand = Lamellenabstand.HasValue ? Lamellenabstand.Value : 72;
            double offset = LamellenOffset.HasValue ? LamellenOffset.Value : 0;

            // A width of zero or less falls back to a ratio of 0.9. Ratios of 1 or more are capped
            // just below 1, so that Asin stays defined.
            double ratio = breite > 0 ? abstand / breite : 0.9;
            if (ratio >= 1.0) ratio = 0.999;
            // The angle whose sine is the ratio. It is the elevation-0 value of betaGamma below
            // and scales t to 0–1. For 72/80, it is about 64.2°.
            double phi = Math.Asin(ratio);
            // Above this elevation the slats block the sun even when horizontal, so the minimum
            // position plus the offset, clamped and rounded as below, is returned. For 72 mm
            // spacing and 80 mm width, atan(0.9) gives about 42°.
            double cutoffDeg = Math.Atan(ratio) * (180.0 / Math.PI);

            // Negative elevations are treated as 0, which yields LamelleMax before the offset.
            double elevation = Math.Max(0, hoehe);
            if (elevation >= cutoffDeg)
            {
                return Math.Round(Math.Max(0, Math.Min(100, lamMin + offset)), 1);
            }

            double betaGegen = elevation * (Math.PI / 180.0);
            double arg = ratio * Math.Cos(betaGegen);
            if (arg > 1.0) arg = 1.0;
            // Example with 72/80 at 20°: 0.9·cos20° ≈ 0.846, asin ≈ 57.75°, minus 20° gives
            // 37.75°, so t ≈ 37.75/64.2 ≈ 0.59 and the result is 50 + 0.59·50 ≈ 79.4 %.
            double betaGamma = Math.Asin(arg) - betaGegen;
            if (betaGamma < 0) betaGamma = 0;

            // t falls from 1 at elevation 0 to about 0 at the cutoff, so the two branches meet
            // near LamelleMin.
            double t = phi > 0 ? betaGamma / phi : 0;
            double percent = lamMin + t * (lamMax - lamMin);

            percent += offset;
            return Math.Round(Math.Max(0, Math.Min(100, percent)), 1);
        }

        /// <summary>
        /// Writes the travel, slat and shading outputs only on the first call, on a change larger
        /// than the threshold, on a change of the shading flag, or when a cyclic resend is due. The
        /// text is always written.
        /// </summary>
        private void SetOutputs(double fahr, double lamelle, bool beschattung, string zustandText)
        {
            double zyklus = ZyklischesSenden.HasValue ? ZyklischesSenden.Value : 0;
            double schwelle = Sendeschwelle.HasValue ? Sendeschwelle.Value : 2;

            // The comparison is strict and made against the last written value. Example: last 100,
            // new 96 with threshold 5 gives a difference of 4, so nothing is sent, and the stored
            // 100 stays the reference.
            bool wertGeaendert = _ersteAusgabe ||
                                 Math.Abs(fahr - _letzteFahr) > schwelle ||
                                 Math.Abs(lamelle - _letzteLamelle) > schwelle ||
                                 beschattung != _letzteBeschattung;

            // A cycle of 0 or less disables cyclic resending.
            bool zyklischFaellig = zyklus > 0 && (DateTime.Now - _letztesSenden).TotalMinutes >= zyklus;

            if (wertGeaendert || zyklischFaellig)
            {
                Fahrposition.Value = fahr;
                Lamellenposition.Value = lamelle;
                BeschattungAktiv.Value = beschattung;

                // Remembered only when actually written, so small drifts add up until they exceed
                // the threshold.
                _letzteFahr = fahr;
                _letzteLamelle = lamelle;
                _letzteBeschattung = beschattung;
                _letztesSenden = DateTime.Now;
                _ersteAusgabe = false;
            }

            ZustandText.Value = zustandText;
        }

        /// <summary>
        /// Builds a pipe-separated text: active overrides first, then the azimuth, elevation and
        /// brightness verdicts, any missing temperature release, and the current computed slat
        /// position.
        /// </summary>
        private void UpdateDiagnosis(double hoehe, double richtung, double lux, bool freigAus, bool freigIn, bool sperre, bool zwang, bool zeitschliessen, bool daemmerung)
        {
            double az1 = AzimutStart.HasValue ? AzimutStart.Value : 0;
            double az2 = AzimutEnde.HasValue ? AzimutEnde.Value : 360;
            double h1 = SonnenhoheVon.HasValue ? SonnenhoheVon.Value : 0;
            double h2 = SonnenhoeheBis.HasValue ? SonnenhoeheBis.Value : 90;
            double lichtschwelle = Helligkeitsschwelle.HasValue ? Helligkeitsschwelle.Value : 40000;

            bool hoeheOk = hoehe >= h1 && hoehe <= h2;
            bool richtungOk = IsInAzimuthRange(richtung, az1, az2);
            bool luxOk = lux >= lichtschwelle;

            StringBuilder sb = new StringBuilder();

            if (sperre) sb.Append("Sperre aktiv | ");
            if (zwang) sb.Append("Zwangsführung aktiv | ");
            if (zeitschliessen) sb.Append("Zeitschließen aktiv | ");
            if (daemmerung) sb.Append("Dämmerung aktiv | ");

            if (richtungOk)
            {
                sb.Append($"Sonne auf Fassade ({Math.Round(richtung, 0)}°)");
            }
            else
            {
                sb.Append($"Sonne nicht auf Fassade ({Math.Round(richtung, 0)}° außerhalb {az1}-{az2}°)");
            }

            sb.Append(" | ");

            if (hoeheOk)
            {
                sb.Append($"Sonnenhöhe OK ({Math.Round(hoehe, 1)}°)");
            }
            else if (hoehe < h1)
            {
                sb.Append($"Sonne zu tief ({Math.Round(hoehe, 1)}° < {h1}°)");
            }
            else
            {
                sb.Append($"Sonne zu hoch ({Math.Round(hoehe, 1)}° > {h2}°)");
            }

            sb.Append(" | ");

            if (luxOk)
            {
                sb.Append($"Hell genug ({Math.Round(lux, 0)} Lux)");
            }
            else
            {
                sb.Append($"Zu dunkel ({Math.Round(lux, 0)} < {lichtschwelle} Lux)");
            }

            if (!freigAus) sb.Append(" | Außentemperatur: Sperre");
            if (!freigIn) sb.Append(" | Innentemperatur: Sperre");

            // Recomputed here from the current elevation, so the text shows the tracking value
            // even while an override or another state drives the outputs.
            sb.Append($" | Lamelle={Math.Round(CalculateSlatPosition(hoehe), 1)}%");

            Diagnose.Value = sb.ToString();
        }

        /// <summary>
        /// A CommunicationException from the persistence service is swallowed, so a failed save
        /// does not stop the license check. The value is then simply not stored.
        /// </summary>
        private void SaveValue(string key, string value)
        {
            try
            {
                _persistenceService.SetValue(this, key, value ?? "");
            }
            catch (CommunicationException)
            {
            }
        }

        /// <summary>
        /// Returns an empty string on a null result or a CommunicationException. IsTrialActive
        /// treats that as no stored start time.
        /// </summary>
        private string LoadValue(string key)
        {
            try
            {
                return _persistenceService.GetValue(this, key) ?? "";
            }
            catch (CommunicationException)
            {
            }
            return "";
        }
    }
}
