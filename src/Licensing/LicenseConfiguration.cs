using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace SnapTray.Licensing;
/// <summary>
/// Read from licensing.json beside the program. Without that file the configuration is not Ready
/// and in live mode: the trial works, payments and activation do not.
/// </summary>
internal sealed class LicenseConfiguration
{
    private const string ProductId="snaptray-desktop";
    /// <summary>
    /// Web defaults: camelCase names, read case-insensitively, as the licence service writes them.
    /// </summary>
    public static JsonSerializerOptions Json{get;}=new(JsonSerializerDefaults.Web);
    public string Mode{get;init;}="live";
    public string ServiceUrl{get;init;}="";
    public string PublicKey{get;init;}="";
    public string PurchaseUrl{get;init;}="";
    public string PortalUrl{get;init;}="";
    public bool Ready=>!string.IsNullOrWhiteSpace(ServiceUrl)&&!string.IsNullOrWhiteSpace(PublicKey);
    public string CustomerPortalUrl=>PortalUrl;
    public string PurchasePageUrl(string language)=>PurchaseUrl+(PurchaseUrl.Contains('?')?"&":"?")+"lang="+Uri.EscapeDataString(language);
    public static LicenseConfiguration Load()
    {
        var path=Path.Combine(AppContext.BaseDirectory,"licensing.json");
        return File.Exists(path)?JsonSerializer.Deserialize<LicenseConfiguration>(File.ReadAllText(path),Json)??new():new();
    }
    /// <summary>
    /// The payload must carry a valid ECDSA P-256 / SHA-256 signature from PublicKey (base64
    /// SubjectPublicKeyInfo) and grant schema 1 of this product, in this mode, to this device.
    /// Anything else, malformed input included, gives null.
    /// </summary>
    public LicenseGrant? Verify(SignedLicense? receipt,string deviceId)
    {
        if(receipt is null||!Ready)return null;
        try
        {
            using var key=ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey),out _);
            if(key.KeySize!=256||!key.VerifyData(Encoding.UTF8.GetBytes(receipt.Payload),Convert.FromBase64String(receipt.Signature),HashAlgorithmName.SHA256))return null;
            var grant=JsonSerializer.Deserialize<LicenseGrant>(receipt.Payload,Json);
            return grant is {Schema:1}&&grant.ProductId==ProductId&&grant.Mode==Mode&&grant.DeviceId==deviceId?grant:null;
        }
        catch{return null;}
    }
}
