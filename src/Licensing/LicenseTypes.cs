/*
 * Defines the persisted licence state, the signed receipt as a payload plus signature, and the
 * fields of a verified grant.
 */
namespace SnapTray.Licensing;
/// <summary>
/// A new state gets a random GUID device id and schema 1.
/// </summary>
internal sealed class LicenseState
{public int Schema{get;set;}=1;public string DeviceId{get;set;}=Guid.NewGuid().ToString();public string Key{get;set;}="";public SignedLicense? Receipt{get;set;}public DateTimeOffset? TrialStarted{get;set;}public DateTimeOffset LastSeen{get;set;}public DateTimeOffset? LastChecked{get;set;}public bool TrialBlocked{get;set;}public bool Revoked{get;set;}}
internal sealed record SignedLicense(string Payload,string Signature);
internal sealed record LicenseGrant(int Schema,string ProductId,string Mode,string DeviceId,string LicenseId,string InstanceId,DateTimeOffset PaidAt,DateTimeOffset UpdatesUntil);
