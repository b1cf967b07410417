namespace BigScale.Core;

/// <summary>
/// Confirms that a requested frame-generation provider actually produced an interpolated
/// presentation, rather than trusting a request or the scheduler's intent.
/// </summary>
/// <remarks>
/// A generated presentation is recognised by the runtime's own generation number advancing
/// past the count captured when the request came into effect, while that provider is what
/// the runtime reports as active. The baseline is captured at activation so presentations
/// produced before the request cannot count as proof of it.
/// </remarks>
public sealed class FrameGenerationActivity
{
    private uint _generation;
    private FrameGenerationKind _requested;
    private ulong _baseline;
    private bool _hasBaseline;
    private bool _confirmed;
    private FrameGenerationKind _confirmedProvider;

    /// <summary>
    /// Starts a new confirmation window. Any earlier confirmation is discarded, so a provider
    /// confirmed under a previous request never carries over to this one.
    /// </summary>
    public void Reset(uint generation, FrameGenerationKind requested, ulong generatedBaseline)
    {
        _generation = generation;
        _requested = requested;
        _baseline = generatedBaseline;
        _hasBaseline = true;
        _confirmed = false;
        _confirmedProvider = FrameGenerationKind.Off;
    }

    /// <param name="generatedPresents">Cumulative presentations the runtime reports as generated.</param>
    public void Observe(uint generation, FrameGenerationKind active, bool activeState, ulong generatedPresents)
    {
        // Observations from another runtime generation, an inactive runtime, or a provider other
        // than the requested one are ignored and never clear an existing confirmation.
        if (!_hasBaseline || generation != _generation || !activeState || active != _requested)
        {
            return;
        }

        // Strictly greater: a count equal to the baseline means no presentation was generated
        // since the request took effect.
        if (generatedPresents <= _baseline)
        {
            return;
        }

        _confirmed = true;
        _confirmedProvider = active;
    }

    /// <summary>
    /// Confirmation is tied to the exact generation and request passed to Reset; asking about any
    /// other pair reads false.
    /// </summary>
    public bool Confirmed(uint generation, FrameGenerationKind requested)
        => _hasBaseline && generation == _generation && requested == _requested && _confirmed;

    public FrameGenerationKind ConfirmedProvider
        => _confirmed ? _confirmedProvider : FrameGenerationKind.Off;
}
