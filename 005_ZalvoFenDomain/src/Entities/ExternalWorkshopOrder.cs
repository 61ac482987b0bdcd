/*
 * Tracks gold sent to an outside workshop for a job and later received back. The public
 * constructor validates the inputs and starts the order as "Dispatched" with a UTC dispatch time.
 * Receive records the returned weight and date and sets the status to "Received". Audit then sets
 * it to "Audited". Status is a plain string, and both methods also stamp UpdatedAt with the
 * current UTC time.
 */
using ZalvoFen.Domain.Common;
using System;

namespace ZalvoFen.Domain.Entities;

public class ExternalWorkshopOrder : BaseEntity
{
    public string WorkshopName { get; private set; } = string.Empty;
    public string JobType { get; private set; } = string.Empty;
    
    public decimal GoldSentWeight { get; private set; }
    public decimal GoldReceivedWeight { get; private set; }
    public decimal AllowedLossPercentage { get; private set; }
    public decimal LaborCost { get; private set; }
    
    /// <summary>
    /// Only the three literals in the trailing comment are ever assigned in this class, so any code
    /// that reads it must match their exact spelling and case.
    /// </summary>
    public string Status { get; private set; } = "Dispatched"; // Dispatched, Received, Audited
    
    public DateTime DispatchDate { get; private set; } = DateTime.UtcNow;
    public DateTime? ReceiveDate { get; private set; }

    // Parameterless ctor for EF Core
    private ExternalWorkshopOrder() {} 

    public ExternalWorkshopOrder(string workshopName, string jobType, decimal goldSentWeight, decimal allowedLossPercentage, decimal laborCost)
    {
        if (string.IsNullOrWhiteSpace(workshopName)) throw new ArgumentException("Workshop name cannot be empty.", nameof(workshopName));
        if (goldSentWeight <= 0) throw new ArgumentException("Gold sent weight must be positive.", nameof(goldSentWeight));
        // Both bounds are inclusive, so 0 and 100 are accepted; the value is only stored here and
        // no loss is computed against it in this class.
        if (allowedLossPercentage < 0 || allowedLossPercentage > 100) throw new ArgumentException("Allowed loss percentage must be between 0 and 100.", nameof(allowedLossPercentage));
        if (laborCost < 0) throw new ArgumentException("Labor cost cannot be negative.", nameof(laborCost));

        WorkshopName = workshopName;
        JobType = jobType ?? throw new ArgumentNullException(nameof(jobType));
        GoldSentWeight = goldSentWeight;
        AllowedLossPercentage = allowedLossPercentage;
        LaborCost = laborCost;
        
        Status = "Dispatched";
        DispatchDate = DateTime.UtcNow;
    }

    public void Receive(decimal receivedWeight, DateTime receiveDate)
    {
        // Zero is accepted, so a receipt of nothing can be recorded; ReceiveDate comes from the
        // caller, while UpdatedAt uses the current UTC time.
        if (receivedWeight < 0) throw new ArgumentException("Received weight cannot be negative.", nameof(receivedWeight));
        
        GoldReceivedWeight = receivedWeight;
        ReceiveDate = receiveDate;
        Status = "Received";
        UpdatedAt = DateTime.UtcNow;
    }

    public void Audit()
    {
        Status = "Audited";
        UpdatedAt = DateTime.UtcNow;
    }
}
