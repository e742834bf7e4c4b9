/*
 * Builds one tall image from successive screenshots of a scrolling view. Each frame is compared
 * with the previous one to find fixed header and footer rows and the vertical shift of the content
 * between them. Only the newly revealed rows are appended. A frame is rejected, with a reason,
 * when its size differs, nothing moved, the shift is unclear or the size limits would be exceeded.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapTray.Core;
namespace SnapTray.Native;

public sealed class ScrollStitcher
{
    private byte[]? previous, output;
    private int width, height, totalHeight;
    public int Frames { get; private set; }
    private static byte[] Pixels(BitmapSource source)
    {
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var array = new byte[checked(bgra.PixelWidth * bgra.PixelHeight * 4)];
        bgra.CopyPixels(array, bgra.PixelWidth * 4, 0);
        return array;
    }
    public static ulong Fingerprint(BitmapSource image)
    {
        var p = Pixels(image);
        ulong h=14695981039346656037;
        // Hashes blue, green and red over about 4096 sampled pixels, using a byte stride kept a
        // multiple of 4. For example, a 1000×1000 image has 4,000,000 bytes, which gives a stride
        // of 976.
        for(int i=0;i<p.Length;i+=Math.Max(4,p.Length/4096/4*4))
            for(int j=0;j<3;j++)h=(h^p[i+j])*1099511628211;
        return h;
    }
    public (bool Changed,string Reason) Add(BitmapSource source)
    {
        if (source.PixelWidth > ImageFiles.MaximumEdge || source.PixelHeight > ImageFiles.MaximumEdge || (long)source.PixelWidth*source.PixelHeight > ImageFiles.MaximumPixels) throw new InvalidOperationException("Image exceeds 64 million pixels.");
        var current = Pixels(source);
        if (previous is null) { previous = current; output = (byte[])current.Clone(); width = source.PixelWidth; totalHeight = height = source.PixelHeight; Frames = 1; return (true, "first"); }
        if (source.PixelWidth != width || source.PixelHeight != height) return (false, "size");
        if (Difference(previous,current,0,0,height) < 0.6) return (false, "duplicate");
        // Rows that match from the top and from the bottom, up to a quarter of the height each,
        // are treated as a fixed header and footer.
        int top = 0; while (top < height/4 && RowDifference(previous,current,top,top) < .8) top++;
        int bottom = 0; while (bottom < height/4 && RowDifference(previous,current,height-1-bottom,height-1-bottom) < .8) bottom++;
        int bodyTop=top, bodyBottom=height-bottom;
        double best=double.MaxValue; int shift=0; var scores=new List<(int Shift,double Difference)>();
        // Each shift s is tried while at least max(12, height/12) rows overlap. The previous
        // frame's rows offset by s are matched against the current frame's rows.
        for(int s=2;s<bodyBottom-bodyTop-Math.Max(12,height/12);s++) {
            double d=Difference(previous,current,bodyTop+s,bodyTop,bodyBottom-bodyTop-s); scores.Add((s,d));
            if(d<best){best=d;shift=s;}
        }
        // A weak best match is rejected, and so is an ambiguous one, where a shift more than 2
        // away scores within 0.15 of the best.
        if (shift==0 || best > 7 || scores.Any(s=>Math.Abs(s.Shift-shift)>2 && s.Difference <= best + .15)) return (false, "overlap");
        if (totalHeight+shift>ImageFiles.MaximumEdge || (long)width*(totalHeight+shift)>ImageFiles.MaximumPixels) return (false,"limit");
        var next=new byte[checked(width*(totalHeight+shift)*4)];
        int rowBytes=width*4;
        // The output is kept without its old footer, then the current frame's last shift body rows
        // and its footer are appended. For height 1000, footer 50 and shift 120, current rows 830
        // to 999 are copied.
        Buffer.BlockCopy(output!,0,next,0,(totalHeight-bottom)*rowBytes);
        Buffer.BlockCopy(current,(bodyBottom-shift)*rowBytes,next,(totalHeight-bottom)*rowBytes,(shift+bottom)*rowBytes);
        output=next;previous=current;totalHeight+=shift;Frames++;
        return (true,"added");
    }
    private double RowDifference(byte[] a,byte[] b,int ya,int yb){
        double sum=0; int count=0;
        for(int x=1;x<width-1;x+=Math.Max(1,width/100)){
            int ia=(ya*width+x)*4, ib=(yb*width+x)*4;
            for(int c=0;c<3;c++){sum+=Math.Abs(a[ia+c]-b[ib+c]);count++;}
        }
        return sum/Math.Max(count,1);
    }
    private double Difference(byte[] a,byte[] b,int ya,int yb,int rows){
        double sum=0,weight=0;
        for(int y=0;y<rows;y+=Math.Max(1,rows/36))for(int x=1;x<width-1;x+=Math.Max(1,width/96)){
            int ia=((ya+y)*width+x)*4, ib=((yb+y)*width+x)*4;
            // Starting at x=1 keeps the left neighbour in range. A strong blue edge there
            // increases a sample's weight, so detail counts more than flat areas.
            double boundary=1+Math.Abs(a[ia]-a[ia-4])/20d+Math.Abs(b[ib]-b[ib-4])/20d;
            sum+=(Math.Abs(a[ia]-b[ib])+Math.Abs(a[ia+1]-b[ib+1])+Math.Abs(a[ia+2]-b[ib+2]))*boundary;
            weight+=3*boundary;
        }
        return sum/Math.Max(1,weight);
    }
    public BitmapSource Result()
    {
        if (output is null) throw new InvalidOperationException("No captured frames.");
        // Freezing the bitmap lets other threads use it.
        var bitmap=BitmapSource.Create(width,totalHeight,96,96,PixelFormats.Bgra32,null,output,width*4);bitmap.Freeze();return bitmap;
    }
}
