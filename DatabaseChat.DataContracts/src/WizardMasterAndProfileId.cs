/*
 * Pairs a connection master id with a connection profile id.
 */
namespace DatabaseChat.DataContracts.Models;

public class WizardMasterAndProfileId
{
    public int DatabaseConnectionMasterId { get; set; }
    public int DatabaseConnectionProfileId { get; set; }
}
