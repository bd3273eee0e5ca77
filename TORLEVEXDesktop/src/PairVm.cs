/*
 * One editable from/to pair with an on switch; each setter raises change notification through Set.
 */
namespace TORLEVEX.Desktop;

public sealed class PairVm : Observable {
    public int Number { get; init; }
    string _from = "", _to = "";
    /// <summary>
    /// New pairs start switched on.
    /// </summary>
    bool _on = true;
    public string From { get => _from; set => Set(ref _from, value); }
    public string To { get => _to; set => Set(ref _to, value); }
    public bool On { get => _on; set => Set(ref _on, value); }
}
