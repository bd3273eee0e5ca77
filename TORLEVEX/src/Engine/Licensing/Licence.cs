namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// Raised when an action would change what is on the PC without a valid licence. Thrown in
/// the call itself and not only in a handler, so that a new screen that forgets to check
/// still cannot write: the handler then reports a clear refusal rather than the action
/// silently failing or, worse, half done.
/// </summary>
public sealed class LicenceRequiredException(string message) : InvalidOperationException(message);

/// <summary>
/// The stored licence state of this PC.
///
/// Without a licence the PC has a demo period of 48 hours from the day it is first opened,
/// in which everything runs exactly as in the licensed version EXCEPT saving. After the 48
/// hours, opening sets stops as well until a licence is entered.
/// </summary>
public interface ILicenceGate
{
    LicenceState State { get; }

    /// <summary>Re-reads the stored licence: used after entering or removing one.</summary>
    void Refresh();
}

public static class LicenceGate
{
    /// <summary>The refusal shown when saving is attempted during the demo.</summary>
    public const string DemoMessage = "Saving needs a licence. This is the demo version: you can use every screen and open and try your sets, but nothing is written until this PC is licensed. Click \"Demo\" at the top to enter your licence.";

    public const string TestVariable = "TORLEVEX_TEST_LICENCE";

    /// <summary>The refusal shown once the 48-hour demo is over.</summary>
    public const string ExpiredMessage = "The 48-hour demo is over. Opening sets and playing styles stop until this PC is licensed. Click \"Demo\" at the top to enter your licence, or buy one.";

    /// <summary>
    /// Volatile so that a forced status set on one thread is seen by readers on others. While it is
    /// set, it replaces the real trial for every reader.
    /// </summary>
    private static volatile DemoStatus? _forcedDemo;

    /// <summary>
    /// Raised with the reason a write was refused, so the window can show it in its own
    /// plain words rather than letting the exception surface bare. The engine only reports,
    /// it does not draw.
    /// </summary>
    public static event Action<string>? Refused;

    /// <summary>
    /// Created on first use of LicenceGate, and the licence is only loaded when State is first
    /// read.
    /// </summary>
    private static readonly ILicenceGate Default = new StoreGate(new LicenceStore());

    /// <remarks>LazyThreadSafetyMode.ExecutionAndPublication because the demo state may be
    /// read from any thread.</remarks>
    private static readonly Lazy<DemoTrial> Trial =
        new(() => new DemoTrial(new DemoStore(), MachineId.Raw), LazyThreadSafetyMode.ExecutionAndPublication);

    public static LicenceState State => Default.State;

    /// <summary>Whether the PC is licensed: writing works when this is the case.</summary>
    public static bool IsLicensed => State.IsLicensed;
    /// <summary>
    /// Once a status is forced, Demo returns it even on a licensed PC, and AdoptServerDemoStart
    /// does nothing.
    /// </summary>
    public static void ShowDemoForPictures(DemoStatus status) => _forcedDemo = status;

    /// <summary>
    /// The demo state of this PC. <c>null</c> once the PC is licensed: there is no demo any more.
    /// </summary>
    public static DemoStatus? Demo => _forcedDemo ?? (IsLicensed ? null : Trial.Value.Check());

    /// <summary>
    /// Whether the 48 hours have run out on an unlicensed PC: then, in addition to writing, also the
    /// reading and opening of everything stops (<see cref="EnsureDemoActive"/>). With a licence this is always
    /// <c>false</c>.
    /// </summary>
    public static bool DemoExpired
    {
        // Demo is read once, so Check runs, and may write the copies, only once per call.
        get { var d = Demo; return d is not null && d.Expired; }
    }

    /// <summary>
    /// Adopts the demo start from the server's date. Not done while a demo state is forced
    /// or once the PC is licensed. Returns whether it was adopted (see
    /// <see cref="DemoTrial.AdoptStart"/> for the rest).
    /// </summary>
    public static bool AdoptServerDemoStart(DateTimeOffset firstSeen)
    {
        // Never touches the trial while a status is forced, so the forced picture cannot change
        // the stored record.
        if (_forcedDemo is not null || IsLicensed)
        {
            return false;
        }

        return Trial.Value.AdoptStart(firstSeen);
    }

    /// <summary>Refuses with <see cref="ExpiredMessage"/> once the demo is over.</summary>
    public static void EnsureDemoActive()
    {
        if (!DemoExpired)
        {
            return;
        }

        // Handlers are told before the throw, so the window can show the reason even if a caller
        // swallows the exception.
        try
        {
            Refused?.Invoke(ExpiredMessage);
        }
        catch (Exception)
        {
            // A failing handler must not hide the refusal.
        }

        throw new LicenceRequiredException(ExpiredMessage);
    }

    /// <summary>Re-reads the stored licence: used after entering or removing one.</summary>
    public static void Refresh() => Default.Refresh();

    /// <summary>Refuses a write unless this PC is licensed, with the reason why.</summary>
    public static void EnsureLicensed()
    {
        // State is read once, so the licensed check and the Invalid reason come from the same
        // snapshot even if Refresh runs meanwhile.
        var state = State;
        if (state.IsLicensed)
        {
            return;
        }

        // An expired demo takes precedence over the reason an invalid licence was rejected.
        if (DemoExpired)
        {
            try
            {
                Refused?.Invoke(ExpiredMessage);
            }
            catch (Exception)
            {
                // A failing handler must not hide the refusal.
            }

            throw new LicenceRequiredException(ExpiredMessage);
        }

        // Only an Invalid state adds its reason; any other unlicensed state gets the plain demo
        // message.
        var message = state is LicenceState.Invalid invalid
            ? DemoMessage + "\n\nThe licence on this PC cannot be used: " + invalid.Reason
            : DemoMessage;
        try
        {
            Refused?.Invoke(message);
        }
        catch (Exception)
        {
            // A failing handler must not hide the refusal.
        }

        throw new LicenceRequiredException(message);
    }

    /// <summary>The licence read from the store once, and again on <see cref="Refresh"/>.</summary>
    private sealed class StoreGate : ILicenceGate
    {
        private LicenceStore _store;
        private volatile LicenceState? _state;

        public StoreGate(LicenceStore store)
        {
            _store = store;
        }

        public LicenceState State
        {
            get
            {
                // Two threads arriving together may both call Load. Each gets a complete state,
                // and the later assignment is the one that stays.
                var state = _state;
                if (state is null)
                {
                    state = _state = _store.Load();
                }

                return state;
            }
        }

        public void Refresh()
        {
            // This replaces the cached state, so the next read of State reflects the licence just
            // entered or removed.
            _state = _store.Load();
        }
    }
}
