/*
 * Receipt as returned with a track: date, fiscal document number, drive number and sign, operation
 * type and total sum.
 */
namespace Campaign.Management.Tracks.Models;

public class ReceiptDto
{
    public Guid Id { get; set; }
    public DateTime DateTime { get; set; }
    public long FiscalDocumentNumber { get; set; }
    public string FiscalDriveNumber { get; set; }
    public long FiscalSign { get; set; }
    public int OperationType { get; set; }
    public long TotalSum { get; set; }
}
