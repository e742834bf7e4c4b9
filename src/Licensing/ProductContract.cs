namespace SnapTray.Licensing;
internal sealed record ProductOffer(int TrialDays,int ActivationLimit);
/// <summary>
/// What Pro sells: the trial length, the install slots shared by Windows and Chrome, and which
/// features exist on which platform and whether they are paid.
/// </summary>
internal sealed class ProductContract
{
    private sealed record Feature(bool Paid,string[] Platforms);
    private static readonly string[] Everywhere=["windows","chrome"];
    private readonly Dictionary<string,Feature> features;
    public static ProductContract Current{get;}=new(new ProductOffer(14,3),new Dictionary<string,Feature>
    {
        ["appearance"]=new(true,Everywhere),["table"]=new(true,["windows"]),["ocrProof"]=new(true,Everywhere),
        ["ocrSearch"]=new(true,Everywhere),["collageAdvanced"]=new(true,Everywhere),["pdfAdvanced"]=new(true,Everywhere),
    });
    public ProductOffer Offer{get;}
    private ProductContract(ProductOffer offer,Dictionary<string,Feature> features){Offer=offer;this.features=features;}
    /// <summary>
    /// A feature is allowed when it exists on the platform and is free, or is paid and paid is true.
    /// Unknown features are refused.
    /// </summary>
    public bool Allows(string feature,bool paid,string platform)=>features.TryGetValue(feature,out var f)&&f.Platforms.Contains(platform)&&(!f.Paid||paid);
}
