namespace Campaign.Contracts;

/// <summary>
/// Published when a campaign's facet group changes: null OldValue means added, null NewValue means removed.
/// </summary>
public class FacetGroupChangedEvent
{
    public FacetGroupChangedEvent()
    {
    }

    public FacetGroupChangedEvent(FacetGroupVersion? oldValue, FacetGroupVersion? newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    public FacetGroupVersion? OldValue { get; set; }
    public FacetGroupVersion? NewValue { get; set; }
}
