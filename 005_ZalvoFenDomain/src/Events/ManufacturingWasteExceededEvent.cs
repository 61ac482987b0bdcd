namespace ZalvoFen.Domain.Events
{
    // begin Waste
    public record ManufacturingWasteExceededEvent(Guid OrderId, decimal WastePercent);
    // end Waste
}
