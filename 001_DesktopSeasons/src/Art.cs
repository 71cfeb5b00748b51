/*
 * Static drawing helpers for a WPF desktop scene, covering plain shapes, pixel-art figures and PNG
 * artwork drawn into a caller's DrawingContext. Colors come in as 0xRRGGBB integers and become
 * brushes through Color, which most other methods use. Opaque brushes, loaded images, recolored
 * elf bitmaps, wheel crops and leaf bitmaps are kept in static dictionaries, so each is built once
 * per key. Image loads artwork for Sprite, Actor and Wheel, and Body draws an Actor bitmap with
 * swinging legs and a leaning torso. Every method that pushes a transform or clip pops it again,
 * so the caller's context comes back unchanged.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Xml.Linq;
using Microsoft.Win32;

namespace DesktopSeasons;

public static class Art
{
    /// <summary>
    /// Caches: opaque brushes keyed by rgb, images keyed by name plus the trim flag (for example
    /// "Snowplowfalse"), and recolored elves keyed as described on Actor.
    /// </summary>
    static readonly Dictionary<uint,SolidColorBrush>colors=[]; static readonly Dictionary<string,BitmapSource>images=[],actors=[];
    /// <summary>
    /// The top byte of rgb is ignored, so 0xce3b4c gives R=0xce, G=0x3b, B=0x4c. Only fully opaque
    /// brushes are cached and frozen. Any other alpha builds a new brush on each call, clamped to
    /// 0..1 and truncated, so 0.5 gives alpha 127.
    /// </summary>
    public static Brush Color(uint rgb,double alpha=1){if(alpha!=1)return new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(Math.Clamp(alpha,0,1)*255),(byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb));if(!colors.TryGetValue(rgb,out var b)){b=new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb));b.Freeze();colors[rgb]=b;}return b;}
    /// <summary>
    /// Nothing is drawn for a zero or negative size. Position and size are rounded to whole pixels,
    /// with a 1-pixel minimum, so a width of 0.3 still draws one pixel.
    /// </summary>
    public static void Box(DrawingContext c,double x,double y,double w,double h,uint color){if(w>0&&h>0)c.DrawRectangle(Color(color),null,new Rect(Math.Round(x),Math.Round(y),Math.Max(1,Math.Round(w)),Math.Max(1,Math.Round(h))));}
    public static void Oval(DrawingContext c,double x,double y,double w,double h,uint color,double alpha=1){if(w>0&&h>0)c.DrawEllipse(Color(color,alpha),null,new Point(x+w/2,y+h/2),w/2,h/2);}
    public static void Line(DrawingContext c,double x,double y,double xx,double yy,uint color,double width=1)=>c.DrawLine(new Pen(Color(color),width){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},new Point(x,y),new Point(xx,yy));
    /// <summary>
    /// Steps along the longer axis one pixel at a time and draws n+1 single-pixel boxes. For
    /// example, (44,-65) to (8,-13) has a longer span of 52, so it draws 53 boxes.
    /// </summary>
    public static void PixelLine(DrawingContext c,double x,double y,double xx,double yy,uint color){int n=Math.Max(1,(int)Math.Ceiling(Math.Max(Math.Abs(xx-x),Math.Abs(yy-y))));for(int i=0;i<=n;i++){double t=(double)i/n;Box(c,x+(xx-x)*t,y+(yy-y)*t,1,1,color);}}
    /// <summary>
    /// Fewer than three points draw nothing. Otherwise the points form one closed, filled figure
    /// with no outline.
    /// </summary>
    public static void Shape(DrawingContext c,IEnumerable<Point>points,uint color,double alpha=1){var p=points.ToList();if(p.Count<3)return;var g=new StreamGeometry();using(var s=g.Open()){s.BeginFigure(p[0],true,true);s.PolyLineTo(p.Skip(1).ToList(),true,false);}g.Freeze();c.DrawGeometry(Color(color,alpha),null,g);}
    /// <summary>
    /// Searches Assets and all its subfolders for name.png, uses the first match, and throws
    /// FileNotFoundException if there is none. Trimming finds the box around pixels with alpha
    /// above 7, pads it by 2 pixels within the image bounds, and crops to it. A fully transparent
    /// image leaves x1 below x0, so it stays uncropped.
    /// </summary>
    public static BitmapSource Image(string name,bool trim=false){string k=name+trim;if(images.TryGetValue(k,out var i))return i;var f=Directory.GetFiles(Path.Combine(AppContext.BaseDirectory,"Assets"),name+".png",SearchOption.AllDirectories).FirstOrDefault()??throw new FileNotFoundException("Original seasonal artwork missing",name);var raw=new BitmapImage();raw.BeginInit();raw.UriSource=new Uri(f);raw.CacheOption=BitmapCacheOption.OnLoad;raw.EndInit();BitmapSource r=raw;if(trim){var bgra=new FormatConvertedBitmap(raw,PixelFormats.Bgra32,null,0);int w=bgra.PixelWidth,h=bgra.PixelHeight,s=w*4;byte[]p=new byte[s*h];bgra.CopyPixels(p,s,0);int x0=w,y0=h,x1=-1,y1=-1;for(int y=0;y<h;y++)for(int x=0;x<w;x++)if(p[y*s+x*4+3]>7){x0=Math.Min(x0,x);y0=Math.Min(y0,y);x1=Math.Max(x1,x);y1=Math.Max(y1,y);}if(x1>=x0){x0=Math.Max(0,x0-2);y0=Math.Max(0,y0-2);x1=Math.Min(w-1,x1+2);y1=Math.Min(h-1,y1+2);r=new CroppedBitmap(bgra,new Int32Rect(x0,y0,x1-x0+1,y1-y0+1));}}r.Freeze();images[k]=r;return r;}
    /// <summary>
    /// With fit, the bitmap is scaled uniformly to fit inside rect, centered horizontally and
    /// resting on rect's bottom edge. For example, a 200x200 image in a 100x50 rect scales by 0.25
    /// to 50x50 at x offset 25.
    /// </summary>
    public static void Sprite(DrawingContext c,string name,Rect rect,bool trim=false,bool fit=false){var b=Image(name,trim);if(fit){double scale=Math.Min(rect.Width/b.PixelWidth,rect.Height/b.PixelHeight),w=b.PixelWidth*scale,h=b.PixelHeight*scale;rect=new Rect(rect.X+(rect.Width-w)/2,rect.Bottom-h,w,h);}c.DrawImage(b,rect);}
    /// <summary>
    /// index must be 0 to 3. Winter returns the artwork unchanged and uncached here. Any mode other
    /// than Rain or Fall uses the last palette. The cache key looks like "2Rain".
    /// </summary>
    public static BitmapSource Actor(int index,Mode mode){string k=index+mode.ToString();if(actors.TryGetValue(k,out var r))return r;var src=Image(new[]{"ElfRed","ElfCream","ElfBlue","ElfGreen"}[index]);if(mode==Mode.Winter)return src;FormatConvertedBitmap f=new(src,PixelFormats.Bgra32,null,0);int stride=f.PixelWidth*4;byte[]p=new byte[stride*f.PixelHeight];f.CopyPixels(p,stride,0);var palette=mode==Mode.Rain?new[]{new[]{223d,181,57},new[]{197d,157,48},new[]{94d,137,151},new[]{202d,175,83}}:mode==Mode.Fall?new[]{new[]{180d,76,37},new[]{115d,106,49},new[]{195d,139,44},new[]{143d,79,44}}:new[]{new[]{214d,110,77},new[]{72d,143,115},new[]{81d,145,185},new[]{176d,147,66}};
        // Pixels are in BGRA order. A visible pixel is recolored only if its brightest channel is
        // above 65 and one channel clearly dominates the other two. The palette entry is RGB,
        // scaled by that brightest value, so a pixel peaking at 128 with palette 214,110,77
        // becomes about 107,55,39. Alpha is left as it is.
        for(int i=0;i<p.Length;i+=4)if(p[i+3]!=0){double b=p[i],g=p[i+1],red=p[i+2],high=Math.Max(red,Math.Max(g,b));bool hi=red>g*1.4&&red>b*1.18||g>red*1.12&&g>b*1.1||b>red*1.18&&b>g*.94;if(high>65&&hi)for(int c=0;c<3;c++)p[i+2-c]=(byte)Math.Round(palette[index][c]*high/255);}r=BitmapSource.Create(f.PixelWidth,f.PixelHeight,96,96,PixelFormats.Bgra32,null,p,stride);r.Freeze();actors[k]=r;return r;}
    /// <summary>
    /// The figure is 33 units tall with its feet centered on (x,y), and the hip sits 0.24 of the
    /// height above the feet. The translate pushed here is the fifth Pop at the end of Body.
    /// </summary>
    public static void Body(DrawingContext c,int index,Mode mode,double x,double y,double bob,double lean,double stride){var s=Actor(index,mode);double h=33,w=h*s.PixelWidth/s.PixelHeight,hip=-h*0.24;var r=new Rect(-w/2,-h,w,h);c.PushTransform(new TranslateTransform(x,y));
        // Lift the limb from its hip, then clip it to the matching leg.
        foreach(double side in(double[])[-1,1]){c.PushTransform(new RotateTransform(side*stride*0.23*180/Math.PI,side*w*0.13,hip));c.PushClip(new RectangleGeometry(new Rect(side<0?-w/2:0,hip-0.75,w/2+0.25,-hip+2)));c.DrawImage(s,r);c.Pop();c.Pop();}
        // Translating to the hip, rotating, then translating back makes the lean pivot at the hip
        // while bob lifts the body. The clip keeps the body from the head down to just below the
        // hip, so the legs drawn above show beneath it.
        c.PushTransform(new TranslateTransform(0,hip+bob));c.PushTransform(new RotateTransform(lean*180/Math.PI));c.PushTransform(new TranslateTransform(0,-hip));c.PushClip(new RectangleGeometry(new Rect(r.X-1,r.Y-1,w+2,h+hip+1.8)));c.DrawImage(s,r);c.Pop();c.Pop();c.Pop();c.Pop();c.Pop();}
    static readonly Dictionary<int,BitmapSource>wheels=[];
    /// <summary>
    /// Takes a 260x260 square from the Snowplow artwork at row 347, centered on the given x pixel,
    /// and clips it to a circle of radius 130. The result is cached per center.
    /// </summary>
    public static BitmapSource Wheel(int center){if(wheels.TryGetValue(center,out var existing))return existing;var crop=new CroppedBitmap(Image("Snowplow"),new Int32Rect(center-130,347,260,260));crop.Freeze();var v=new DrawingVisual();using(var c=v.RenderOpen()){c.PushClip(new EllipseGeometry(new Point(130,130),130,130));c.DrawImage(crop,new Rect(0,0,260,260));c.Pop();}var b=new RenderTargetBitmap(260,260,96,96,PixelFormats.Pbgra32);b.Render(v);b.Freeze();wheels[center]=b;return b;}
    /// <summary>
    /// Three leaf masks. A dot is transparent, 'l' is the light shade, 'h' is the base color, and
    /// any other letter is the dark shade.
    /// </summary>
    static readonly string[][]leafShapes=[new[]{"..d..",".dhd.",".hlvd","dhlvd",".hvd.","..v..","..v.."},new[]{"...d...",".d.h.d.","dhhlhhd",".hlvlh.","..hvd..","...v...","...v..."},new[]{"..d..",".dhd.","dhhvd","dhvld",".dvld","..vd.","..v.."}];
    static readonly Dictionary<int,BitmapSource>leafDrawings=[];
    public static void Leaf(DrawingContext c,double x,double y,double angle,double size,int index,double?unit=null)
    {
        // Math.Abs throws for int.MinValue. Because 15 is 5 times 3, each kind 0..14 pairs one of
        // five colors with one of three masks, so kind 7 uses color 2 and mask 1.
        int kind=Math.Abs(index)%15;
        if(!leafDrawings.TryGetValue(kind,out var drawing))
        {
            uint baseColor=((uint[])[0xbd683e,0xd0a14c,0xad5740,0xa99451,0xc78b4d])[kind%5];
            // Scales each channel by factor, adds white, and caps at 255. For base 0xbd683e, red
            // 189 becomes 200 for the light shade (.72 and 64) and 136 for the dark shade.
            uint Shade(double factor,double white=0)=>(uint)Math.Min(255,(baseColor>>16&255)*factor+white)<<16|(uint)Math.Min(255,(baseColor>>8&255)*factor+white)<<8|(uint)Math.Min(255,(baseColor&255)*factor+white);
            string[]mask=leafShapes[kind%3];
            // Mask cells are centered on x=0 through integer division, and row 3 lands on y=0. A
            // 5-wide mask therefore spans x -2..2 and rows -3..3.
            DrawingGroup g=new();using(DrawingContext dc=g.Open())for(int py=0;py<mask.Length;py++)for(int px=0;px<mask[py].Length;px++){char ch=mask[py][px];if(ch=='.'){continue;}double left=px-mask[0].Length/2,top=py-3;uint color=ch switch{'l'=>Shade(.72,64),'h'=>baseColor,_=>Shade(.72,0)};Box(dc,left,top,1,1,color);}
            // Shifting by 6 puts the mask center at (6,6) inside the 12x14 bitmap.
            g.Freeze();var v=new DrawingVisual();using(var c2=v.RenderOpen()){c2.PushTransform(new TranslateTransform(6,6));c2.DrawDrawing(g);c2.Pop();}
            int w=12,h=14;RenderTargetBitmap target=new(w,h,96,96,PixelFormats.Pbgra32);target.Render(v);target.Freeze();drawing=target;leafDrawings[kind]=drawing;
        }
        // Scales first, then rotates by angle in radians, then moves to the rounded point. Drawing
        // at -6,-6 puts the bitmap's (6,6) on (x,y). Without unit, size 3 would give 1 but is
        // clamped to 0.95.
        double scale=unit??Math.Clamp(size/3,.55,.95);Matrix m=new();m.Scale(scale,scale);m.Rotate(angle*180/Math.PI);m.Translate(Math.Round(x),Math.Round(y));c.PushTransform(new MatrixTransform(m));c.DrawImage(drawing,new Rect(-6,-6,12,14));c.Pop();
    }
    /// <summary>
    /// Draws a brown mound and then rows of leaves 6 pixels apart, working upward from the bottom.
    /// Each row's half-width shrinks as sqrt(1-i*6/height), so a 30-high pile's fifth row is about
    /// 0.45 of full width. A deterministic value v in 0..198 from k, i and seed jitters x, angle,
    /// kind and scale, and leaves above a wavy line near the top are skipped.
    /// </summary>
    public static void LeafPile(DrawingContext c,Rect r,int seed)
    {c.PushClip(new RectangleGeometry(new Rect(r.X-1,r.Y-1,r.Width+2,r.Height+2)));Shape(c,new[]{new Point(r.X+1,r.Bottom-1),new Point(r.X+r.Width*.18,r.Y+r.Height*.48),new Point(r.X+r.Width*.42,r.Y+2),new Point(r.X+r.Width*.65,r.Y+r.Height*.15),new Point(r.X+r.Width-2,r.Bottom-1)},0x88613e);int rows=Math.Max(2,(int)Math.Ceiling(r.Height/6));for(int i=0;i<rows;i++){double y=r.Bottom-3-i*6,rowHalf=r.Width*.5*Math.Sqrt(Math.Max(0,1-i*6/Math.Max(1,r.Height))),start=r.X+r.Width/2-rowHalf+1;int n=Math.Max(1,(int)(rowHalf*2/9));for(int k=0;k<n;k++){int v=Math.Abs((k*53+i*101+seed%127*7)%199);double x=start+k*9+v%4-1,terrain=r.Y+r.Height*.1+Math.Sin(x*.23)*1.3;if(y>terrain)Leaf(c,x,y-v%2,v%11*.53,3,v%5,1.25+(v%3)*.15);}}c.Pop();}
    /// <summary>
    /// A radial gradient from white to grey-blue with its origin toward the upper left lights the
    /// ball, and it gets a thin pale outline.
    /// </summary>
    public static void Ball(DrawingContext c,Point p,double r,double rotation=0)
    {RadialGradientBrush b=new();b.GradientStops.Add(new(System.Windows.Media.Color.FromRgb(255,255,255),0));b.GradientStops.Add(new(System.Windows.Media.Color.FromRgb(225,242,252),.65));b.GradientStops.Add(new(System.Windows.Media.Color.FromRgb(151,184,207),1));b.GradientOrigin=new(.32,.27);c.DrawEllipse(b,new(Color(0xbdd6e5),.65),p,r,r);
        // Two faint spots are turned about the center by rotation, so different rotation values
        // show the ball at different angles.
        c.PushTransform(new RotateTransform(rotation*180/Math.PI,p.X,p.Y));Oval(c,p.X-r*.4,p.Y-r*.3,r*.14,r*.11,0x9cbfd5,.66);Oval(c,p.X+r*.31,p.Y+r*.18,r*.16,r*.1,0x9cbfd5,.57);c.Pop();}
    /// <summary>
    /// Each ball sits 2 pixels into the one below. For radii 10,7,5 on ground 100, the centers are
    /// 90, 75 and 65. At least three radii are needed.
    /// </summary>
    public static void Snowman(DrawingContext c,SnowFigure figure,double ground)
    {double[]radii=figure.Radii;double gy=ground;List<double>centers=[];foreach(double radius in radii){centers.Add(gy-radius);gy-=2*radius-2;}double centerX=figure.X,middleY=centers[1],middleR=radii[1],headR=radii[2],headY=centers[2],collarY=middleY-middleR+2.5;
        // Arms are drawn before the balls so the middle ball covers their inner ends. Each arm is
        // a long stroke plus a short twig.
        foreach(double side in(double[])[-1,1]){Line(c,centerX+side*middleR*.7,middleY,centerX+side*(middleR+8),middleY-7,0x80513f,1.6);Line(c,centerX+side*(middleR+8),middleY-7,centerX+side*(middleR+11),middleY-11,0x80513f,1.6);}
        for(int i=0;i<3;i++)Ball(c,new(centerX,centers[i]),radii[i],i*.4);
        c.DrawRoundedRectangle(Color(0xce3b4c),null,new Rect(centerX-headR*.89,collarY-1.2,headR*1.8,3.6),1.6,1.6);c.DrawRoundedRectangle(Color(0x7e243d),null,new Rect(centerX+headR*.3,collarY+.6,2.65,7),1.1,1.1);
        foreach(double side in(double[])[-1,1]){Oval(c,centerX+side*headR*.32-.85,headY-headR*.19,1.7,1.7,0x24303b);Oval(c,centerX+side*headR*.56-1.2,headY+headR*.12,2.4,1.45,0xe89c9e);}
        // A carrot triangle points right from the head center. Three mouth dots sit with the
        // middle one lower, and three buttons run down the middle ball.
        Shape(c,[new(centerX-.9,headY+.1),new(centerX+headR*.49,headY+1.65),new(centerX-.9,headY+2.45)],0xf18c46);for(int i=0;i<3;i++){Oval(c,centerX+(i-1)*headR*.23-.48,headY+headR*(i==1?.45:.39),.96,.96,0x24303b);Oval(c,centerX-.85,middleY+(i-1)*middleR*.26,1.7,1.75,0x24303b);}}
    /// <summary>
    /// Coordinates are relative to the rounded (x,y), which marks the hull bottom. Hull row i
    /// starts at x=i and is 100-2i wide, with the top three rows light. The two sails widen 0.7 and
    /// 0.51 pixels per row away from the mast.
    /// </summary>
    public static void Boat(DrawingContext c,double x,double y)
    {c.PushTransform(new TranslateTransform(Math.Round(x),Math.Round(y)));for(int i=0;i<8;i++)Box(c,i,i-8,100-i*2,1,i<3?0xe0d5b5u:0x526d78u);Box(c,9,-10,81,2,0xa58959);Box(c,45,-70,2,60,0x9d9474);for(int i=0;i<53;i++){double w=i*.7;Box(c,44-w,-67+i,w,1,0xdcdcc2);Box(c,48,-65+i,i*.51,1,0xbac9c5);}PixelLine(c,44,-65,8,-13,0xf0e9d1);PixelLine(c,48,-65,76,-13,0xe8e2ca);Box(c,47,-72,13,3,0xbc715c);Box(c,22,-17,15,7,0x8b7653);c.Pop();}
    /// <summary>
    /// Stacked boxes centered on the rounded (x,y). With eagle, a bird figure is added on top of
    /// the post.
    /// </summary>
    public static void Buoy(DrawingContext c,double x,double y,bool eagle)
    {c.PushTransform(new TranslateTransform(Math.Round(x),Math.Round(y)));Box(c,-8,-4,16,4,0x9a5d3c);Box(c,-6,-6,12,3,0xda9252);Box(c,-3,-12,6,7,0xb87545);Box(c,-3,-9,6,2,0xebd4a1);Box(c,-1,-15,2,4,0xcdab70);if(eagle){Box(c,-3,-20,7,6,0x705c47);Box(c,-2,-19,6,3,0x907658);Box(c,0,-24,5,5,0xe3dac2);Box(c,4,-22,3,2,0xc7a462);Box(c,3,-23,1,1,0x344348);Box(c,-4,-15,9,1,0x4c5144);}c.Pop();}
    /// <summary>
    /// Hull rows are inset by |r-5|/2 so both ends taper. The propeller blade jumps between y 17
    /// and 20 as (int)(t*26) changes parity. Each of the 268 banner columns is shifted by a sine
    /// wave that moves with t, and the last 9 columns narrow by 0.35 per column at both top and
    /// bottom.
    /// </summary>
    public static void Plane(DrawingContext c,double x,double y,double t,string quote)
    {c.PushTransform(new TranslateTransform(x,y+3));uint silver=0x2f424b;for(int r=0;r<12;r++){double inset=Math.Abs(r-5)/2;Box(c,12+inset,25+r,66-inset*2,1,silver);if(r>0&&r<11)Box(c,14+inset,25+r,61-inset*2,1,r<5?0xd6ae6bu:0xa16b43u);}Box(c,10,27,9,8,0x4c6570);Box(c,10,28,2,5,0x9bb0aa);Box(c,6,28,4,6,0xba9364);for(int s=0;s<5;s++){Box(c,25+s,11+s,52-s*2,1,silver);if(s>0&&s<4)Box(c,26+s,11+s,49-s*2,1,0xe1c792);Box(c,22+s,39+s,54-s*2,1,silver);if(s>0&&s<4)Box(c,23+s,39+s,51-s*2,1,0xbd945d);}foreach(double wing in(double[])[31,64]){PixelLine(c,wing,16,wing+7,39,0x768a85);PixelLine(c,wing+7,16,wing,39,0x4a6166);}for(int r=0;r<13;r++)Box(c,72+r/4,15+r,5,1,r<2?silver:0xb78352);Box(c,68,28,19,3,0xdec28f);Box(c,70,30,14,1,0x866949);Box(c,43,23,14,5,silver);Box(c,45,22,10,2,0x789596);Box(c,46,19,6,4,0xa37a4e);Box(c,47,18,4,2,0xd2b984);Box(c,6,(int)(t*26)%2==0?17:20,2,22,0xbdc8bd);Box(c,5,27,4,5,0x4b6570);PixelLine(c,31,37,35,47,silver);PixelLine(c,52,37,48,47,silver);foreach(double leg in(double[])[34,47]){Box(c,leg,45,5,5,silver);Box(c,leg+1,46,2,2,0x929f98);}PixelLine(c,85,30,112,28,0xb6bba5);for(int p=0;p<268;p++){double wave=Math.Sin(t*2-p*.026)*1.7,high=12+wave,end=p>258?(p-258)*.35:0;Box(c,113+p,high+end,1,36-end*2,0xc0ad83);Box(c,113+p,high+1+end,1,34-end*2,0xf1e5c7);}FormattedText text=new(quote,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Baskerville"),11,Color(0x3d484a),1){MaxTextWidth=248,MaxTextHeight=32,TextAlignment=TextAlignment.Center};
        // The quote is centered in a 248x32 box on the banner, and the final Pop undoes the
        // translate pushed at the start.
        c.DrawText(text,new Point(122,15));c.Pop();}
}
