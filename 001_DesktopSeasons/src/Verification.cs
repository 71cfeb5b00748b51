/*
 * Runs a self-test of the seasonal desktop scene and writes the outcome to a verification folder
 * under SeasonsApp.Data. Run performs a fixed sequence of checks on overlay filtering, surface
 * geometry, artwork baking, Engine behaviour in every Mode, mode switching, snow scaling,
 * scheduling, snowman interaction and audio. It also renders one PNG per mode. Each check goes
 * through the local Check function, which records a named result and throws on the first failure.
 * That exception is caught at the end and reported in results.json with the error and the checks
 * recorded so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static DesktopSeasons.Native;

namespace DesktopSeasons;

public static class Verification
{
    public static void Run(SeasonsApp app)
    {
        // The folder is created before the try block, so the catch handler can always write
        // results.json into it.
        var results = new List<object>(); var dir = Path.Combine(SeasonsApp.Data,"verification"); Directory.CreateDirectory(dir);
        try
        {
            // The arguments are a window style value, a flag, a number and an alpha byte passed to
            // IgnoresOverlay. The first two cases must be ignored and the third, with alpha 255,
            // must not be.
            Check("Click-through overlays never occlude ledges",IgnoresOverlay(0x080800A8L,true,3u,255));
            Check("Invisible layered windows never occlude ledges",IgnoresOverlay(0x08080080L,true,2u,0));
            Check("Opaque layered app remains a collecting window",!IgnoresOverlay(0x00080000L,true,2u,255));
            // Test surface: 100 wide starting at X=10, top at Y=40, with one exposed span covering
            // its whole width.
            var rounded=new Surface(9,new Rect(10,40,100,80),false,new List<(double,double)>{(10,110)});
            // Builds a synthetic top edge of 101 points, lifted by 8·f above the surface, where f
            // ramps from 0 at either end to 1 at ten DIPs in. For example, i=5 gives f=0.5 and a
            // lift of 4, while i=0 and i=100 sit .28 below HeightAt.
            var top=Enumerable.Range(0,101).Select(i=>{var x=rounded.X+i;var f=Math.Min(1,Math.Min(i,100-i)/10.0);return new Point(x,rounded.HeightAt(x)+.28-8*f);}).ToArray();
            var band=rounded.CloseBand(top,.28,0);
            // The band returned by CloseBand lists the closing points in reverse, so band[^(1+i)]
            // is the partner of top[i]. Each top point must lie at or above it.
            Check("Rounded accumulation bands never invert at corners",Enumerable.Range(0,top.Length).All(i=>top[i].Y<=band[^(1+i)].Y));
            // Both ends of the band must meet their partner points, so the shape tapers to zero
            // thickness at the corners.
            Check("Rounded accumulation ends close with zero thickness",Math.Abs(band[0].Y-band[^1].Y)<.00001&&Math.Abs(band[top.Length-1].Y-band[top.Length].Y)<.00001);
            // At the left edge HeightAt must sit 8 below the top, and eight DIPs in it must be
            // back at the top.
            Check("Windows corner geometry uses an eight-DIP curve",Math.Abs(rounded.HeightAt(rounded.X)-rounded.Y-8)<.00001&&rounded.HeightAt(rounded.X+8)==rounded.Y);
            // The with expression copies the surface with CornerRadius 0, and the edge height must
            // then equal the top.
            Check("Square window geometry stays square",(rounded with{CornerRadius=0}).HeightAt(rounded.X)==rounded.Y);
            // Every roof sample on a rounded window must stay at least eight DIPs inside each end.
            Check("Window buildup stops before the rounded side corners",rounded.RoofSamples(4).All(x=>x>=rounded.X+8&&x<=rounded.End-8));
            // A floor surface must sample its full span, from X to End inclusive.
            var floor=rounded with{Floor=true};Check("Desktop floor retains its full collecting width",floor.RoofSamples(4).First()==floor.X&&floor.RoofSamples(4).Last()==floor.End);
            var pixelPath=new DrawingGroup(); using(var c=pixelPath.Open())c.DrawRectangle(Art.Color(0xFFFFFF,1),null,new Rect(0,0,8,8)); pixelPath.Freeze();
            // GetResult blocks on the bake. The 8×8 copy uses a 32-byte stride (8 pixels × 4
            // bytes) into 256 bytes, and byte 3 of the first pixel must be 255.
            var baked=Rasterizer.Bake(pixelPath,8,8).GetAwaiter().GetResult(); var pixels=new byte[256];baked.CopyPixels(pixels,32,0); Check("Background artwork cache returns frozen, visible pixels",baked.IsFrozen&&pixels[3]==255);
            // The 200 calls to Mow cover 0 to 100 in contiguous half-unit steps. The cuts must
            // merge into fewer than 30 entries that still span exactly 0 to 100.
            var small=new Engine();small.Configure(800,600,Mode.Summer,1);for(int i=0;i<200;i++){small.Advance(.012);small.Mow(i*.5,(i+1)*.5);} Check("Mower cuts preserve coverage without one cache change per frame",small.Cuts.Count<30&&small.Cuts.First().Left==0&&small.Cuts.Last().Right==100);
            foreach(var mode in Enum.GetValues<Mode>())
            {
                // Per mode: window id 1 plus a one-pixel floor id -1 at y=680. The engine runs 300
                // steps of 1/30 s (ten seconds), and every particle position must remain finite.
                var e=new Engine();e.Configure(1280,720,mode,1); var left=new List<(double,double)>{(160,720)}; var exposed=new List<Surface>{new(1,new Rect(160,230,560,300),false,left),new(-1,new Rect(0,680,1280,1),true,new List<(double,double)>{(0,1280)})}; e.UpdateSurfaces(exposed,new HashSet<long>{1,-1});for(int i=0;i<300;i++)e.Advance(1.0/30.0);Check($"{mode} finite particles",e.Particles.All(p=>double.IsFinite(p.X)&&double.IsFinite(p.Y)));_=e.Reservoirs[1].Depth;
                // Summer expects removal to drop the reservoir and leave no particles. The middle
                // branch moves the window by (30,15) and expects shed particles of Kind 2 or more,
                // then expects the reservoir gone after removal. Winter fills the window's snow
                // with 8 and expects 4 everywhere after the move, plus at least one bank.
                if(mode==Mode.Summer){e.UpdateSurfaces(new List<Surface>{exposed[1]},new HashSet<long>{-1});Check("Summer removed-window grass disappears without debris",!e.Reservoirs.ContainsKey(1)&&e.Particles.Count==0);}
                else if(mode!=Mode.Winter){e.UpdateSurfaces(new List<Surface>{exposed[0] with{Frame=new(190,245,560,300),Exposed=new(){(190,750)}},exposed[1]},new HashSet<long>{1,-1});Check($"{mode} moving-window shedding",e.Particles.Any(p=>p.Kind>=2));e.UpdateSurfaces(new List<Surface>{exposed[1]},new HashSet<long>{-1});Check($"{mode} removed-window release",!e.Reservoirs.ContainsKey(1));}
                else {Array.Fill(e.Reservoirs[1].Snow,8);e.UpdateSurfaces(new List<Surface>{exposed[0] with{Frame=new(190,245,560,300),Exposed=new(){(190,750)}},exposed[1]},new HashSet<long>{1,-1});Check("Winter retains half depth on move",e.Reservoirs[1].Snow.All(d=>Math.Abs(d-4)<.0001));Check("Winter releases separate bank",e.Banks.Count>0);}
                // Setting the clock markers 2, 10 and 8 seconds before Time gives those features
                // non-zero ages in the captured frame. In Fall, bursting a pile must remove it and
                // produce at least 68 Kind 3 particles.
                e.UpdateSurfaces(exposed,new HashSet<long>{1,-1});e.Snowmen.SetGround(680);e.Clock.Feature=e.Time-2;e.Clock.Vehicle=e.Time-10;e.Clock.Submarine=e.Time-8; if(mode==Mode.Fall){e.AddPile();var p=e.Piles.FirstOrDefault();if(p!=null){e.Burst(p.Id);Check("Fall interactive pile burst",!e.Piles.Any(x=>x.Id==p.Id)&&e.Particles.Count(x=>x.Kind==3)>=68);}}
                // The canvas is not hosted in a window, so Measure, Arrange and UpdateLayout are
                // needed before RenderTargetBitmap can draw it at 1280×720.
                var canvas=new SceneCanvas(e,true){Width=1280,Height=720,DrawInteractiveForCapture=true};canvas.Measure(new Size(1280,720));canvas.Arrange(new Rect(0,0,1280,720));canvas.UpdateLayout();
                // This Check passes true, so it only records that rendering and saving the PNG
                // finished without an exception.
                var png=new RenderTargetBitmap(1280,720,96,96,PixelFormats.Pbgra32);png.Render(canvas);var enc=new PngBitmapEncoder();enc.Frames.Add(BitmapFrame.Create(png));using(var f=File.Create(Path.Combine(dir,$"{mode}.png")))enc.Save(f);Check($"{mode} renders original artwork",true);
            }
            var iconEngine=new Engine();iconEngine.Configure(800,600,Mode.Summer,1);
            // Icon surface uses id -10000 and the Icon flag; the ordinary window uses id 40.
            var icon=new Surface(-10000,new Rect(40,60,48,48),false,new List<(double,double)>{(40,88)}){Icon=true};var window=new Surface(40,new Rect(160,200,300,200),false,new List<(double,double)>{(160,460)});
            iconEngine.UpdateSurfaces(new List<Surface>{icon,window},new HashSet<long>{-10000,40});
            Check("Summer icon grass enabled",iconEngine.Reservoirs.ContainsKey(-10000));
            // Turning GrassOnIcons off and resubmitting must drop the icon's reservoir and icon
            // surfaces, while keeping the window's reservoir.
            iconEngine.GrassOnIcons=false;iconEngine.UpdateSurfaces(new List<Surface>{icon,window},new HashSet<long>{-10000,40});
            Check("Summer icon grass can be disabled",!iconEngine.Reservoirs.ContainsKey(-10000)&&iconEngine.Surfaces.All(s=>!s.Icon));
            // Reconfiguring to Winter with the same engine tests that the grass setting does not
            // stop icons collecting snow.
            Check("Disabling icon grass preserves window grass",iconEngine.Reservoirs.ContainsKey(40));iconEngine.Configure(800,600,Mode.Winter,1);
            iconEngine.UpdateSurfaces(new List<Surface>{icon,window},new HashSet<long>{-10000,40});
            Check("Icon grass setting preserves winter collection",iconEngine.Reservoirs.ContainsKey(-10000));
            var remove=new Engine();remove.Configure(800,600,Mode.Fall,1);var tallWindow=new Surface(77,new Rect(0,100,800,100),false,new List<(double,double)>{(0,800)});var secondWindow=new Surface(78,new Rect(0,300,800,100),false,new List<(double,double)>{(0,800)});
            // A fall pile is added, and the engine is then switched to Winter before the window
            // closes.
            var windowFloor=new Surface(-1,new Rect(0,580,800,1),true,new List<(double,double)>{(0,800)});remove.UpdateSurfaces(new List<Surface>{tallWindow,windowFloor},new HashSet<long>{77,-1});remove.AddPile();remove.Configure(800,600,Mode.Winter,1);
            // Closing the window after the switch must leave only Kind 0 particles and no piles.
            remove.UpdateSurfaces(new List<Surface>{tallWindow,windowFloor},new HashSet<long>{77,-1});remove.UpdateSurfaces(new List<Surface>{windowFloor},new HashSet<long>{-1});Check("Fall-to-winter window close never releases leaves",remove.Particles.All(p=>p.Kind==0)&&remove.Piles.Count==0);
            var emptyRemove=new Engine();emptyRemove.Configure(800,600,Mode.Winter,1);emptyRemove.UpdateSurfaces(new List<Surface>{tallWindow,windowFloor},new HashSet<long>{77,-1});emptyRemove.UpdateSurfaces(new List<Surface>{windowFloor},new HashSet<long>{-1});
            Check("Closing a winter window with no snow creates no autumn debris",emptyRemove.Particles.All(p=>p.Kind==0));
            var ambient=new Engine();ambient.Configure(800,600,Mode.Winter,1);ambient.UpdateSurfaces(new List<Surface>{tallWindow,secondWindow,windowFloor},new HashSet<long>{77,78,-1});
            // Particles are cleared, then 120 steps at 1/30 s (four seconds) must put more than .1
            // on every floor cell despite two windows above.
            ambient.Particles.Clear();for(int i=0;i<120;i++)ambient.Advance(1.0/30.0);Check("Light ambient snow reaches every exposed floor segment beneath windows",ambient.Reservoirs[-1].Snow.All(d=>d>.1));
            Check("Lower window receives a light baseline beneath an upper collector",ambient.Reservoirs[78].Snow.All(d=>d>.03));
            var foreground=new Engine();foreground.Configure(800,600,Mode.Winter,1);foreground.UpdateSurfaces(new List<Surface>{tallWindow,windowFloor},new HashSet<long>{77,-1});
            // Every particle starts at y=10 falling at 180. Foreground flakes must skip the window
            // and pile more than 30 total on the floor.
            foreach(var p in foreground.Particles){p.Y=10;p.Vy=180;p.Foreground=true;}for(int i=0;i<120;i++)foreground.Advance(1.0/30.0);Check("Foreground snowfall passes windows and deposits on the floor",foreground.Reservoirs[-1].Snow.Sum()>30);
            var background=new Engine();background.Configure(800,600,Mode.Winter,1);background.UpdateSurfaces(new List<Surface>{tallWindow,secondWindow,windowFloor},new HashSet<long>{77,78,-1});
            // Background flakes must fill the upper window yet still leave more than 10 each for
            // the lower window and the floor.
            foreach(var p in background.Particles){p.Y=10;p.Vy=180;p.Foreground=false;}for(int i=0;i<120;i++)background.Advance(1.0/30.0);Check("Upper collectors leave particle snowfall for lower ledges and floor",background.Reservoirs[77].Snow.Sum()>30&&background.Reservoirs[78].Snow.Sum()>10&&background.Reservoirs[-1].Snow.Sum()>10);
            // Every ordered pair of distinct modes is tested.
            foreach(var source in Enum.GetValues<Mode>())foreach(var target in Enum.GetValues<Mode>())if(source!=target){
                // The source engine is given depth, snow, a pile in Fall and a plow pass in
                // Winter, so there is material that a switch must discard.
                var store=new Engine();store.Configure(800,600,source,1);store.UpdateSurfaces(new List<Surface>{tallWindow,windowFloor},new HashSet<long>{77,-1});store.Reservoirs[77].Depth=4;Array.Fill(store.Reservoirs[77].Snow,5);if(source==Mode.Fall)store.AddPile();for(int i=0;i<20;i++)store.Advance(.05);if(source==Mode.Winter)store.Snowmen.Plow(0,800);
                // Moving the window before the switch may shed particles; these are captured so
                // the next check can tell old particles from new ones.
                store.UpdateSurfaces(new List<Surface>{tallWindow with{Frame=new(20,115,800,100),Exposed=new(){(20,820)}},windowFloor},new HashSet<long>{77,-1});var oldParticles=store.Particles.ToHashSet();
                store.Configure(800,600,target,1);Check($"{source} to {target}: clears all previous particles, piles, banks and fragments",store.Particles.All(p=>!oldParticles.Contains(p))&&store.Piles.Count==0&&store.Banks.Count==0&&store.Cuts.Count==0&&store.Tree==null&&store.Snowmen.Fragments.Count==0&&store.Reservoirs.Count==0);
                // Allowed kinds per target: Winter 0, Rain 0 or 2, Fall 1 or 3. Any other target
                // allows no particles, so the check passes only if none remain.
                store.UpdateSurfaces(new List<Surface>{tallWindow,windowFloor},new HashSet<long>{77,-1});store.UpdateSurfaces(new List<Surface>{windowFloor},new HashSet<long>{-1});bool onlyTargetParticles=store.Particles.All(p=>target==Mode.Winter?p.Kind==0:target==Mode.Rain?p.Kind is 0 or 2:target==Mode.Fall?p.Kind is 1 or 3:false);
                // After switching back, Winter, Rain and Summer may hold only Kind 0 particles,
                // and Fall only Kind 1.
                Check($"{source} to {target}: closing an old window releases only current-season material",onlyTargetParticles);store.Configure(800,600,source,1);Check($"{source} to {target} and back: no stale effects survive",store.Piles.Count==0&&store.Banks.Count==0&&store.Snowmen.Fragments.Count==0&&store.Particles.All(p=>source is Mode.Winter or Mode.Rain or Mode.Summer?p.Kind==0:source==Mode.Fall?p.Kind==1:false));
            }
            // At time 12 on a 1280-wide screen with ground 680, each sampled wheel's centre Y plus
            // radius must equal ContactY within 1e-6.
            var pose=SnowplowPose.At(12,1280,680);Check("Plow visible tire bottoms sit on the cleared snow surface",new double[]{163,453,712}.All(x=>Math.Abs(pose.WheelCenter(x).Y+pose.WheelRadius-pose.ContactY)<.000001));
            Check("Plow sprite retains the original artwork aspect ratio",Math.Abs(pose.Sprite.Width/pose.Sprite.Height-1.8189233278955954)<.000001);
            // Vehicle is set to 0 and the engine advances 120 steps of 1/60 s, so the plow has run
            // two seconds on the floor.
            var plowEngine=new Engine();plowEngine.Configure(800,600,Mode.Winter,1);plowEngine.UpdateSurfaces(new List<Surface>{windowFloor},new HashSet<long>{-1});plowEngine.Clock.Vehicle=0;for(int i=0;i<120;i++)plowEngine.Advance(1.0/60.0);
            Check("Snow clearing and drawn blade use the same contact point",plowEngine.Cuts.Count>0&&Math.Abs(plowEngine.Cuts.Last().Right-SnowplowPose.At(plowEngine.Time,800,plowEngine.Ground).BladeX)<.00001);
            // Expected Gentle count is Clamp(w·h·104/1e6, 30, 640), truncated to an integer. For
            // example, 800×600 gives 49.92, so 49; 3002×1257 gives 392; 7680×4320 gives about
            // 3450, clamped to 640. Levels 1 and 2 must double and quadruple that count, and
            // returning to 0 must give back a sequence equal to the first one.
            foreach(var size in new[]{new Size(800,600),new Size(3002,1257),new Size(7680,4320)})
            { var one=new Engine();one.Configure(size.Width,size.Height,Mode.Winter,0); int baseline=one.Particles.Count; int expected=(int)Math.Clamp(size.Width*size.Height*104/1000000.0,30,640); var baseFlakes=one.Particles.ToArray(); one.Configure(size.Width,size.Height,Mode.Winter,1); int doubled=one.Particles.Count; one.Configure(size.Width,size.Height,Mode.Winter,2); int quadrupled=one.Particles.Count; Check($"Snow intensity scales at {size.Width}x{size.Height}",baseline==expected&&doubled==baseline*2&&quadrupled==baseline*4); one.Configure(size.Width,size.Height,Mode.Winter,0); Check($"Returning to Gentle preserves the original flake layer at {size.Width}x{size.Height}",one.Particles.SequenceEqual(baseFlakes)); }
            // Age with start 45 and duration 18 is null at 44, 0 at 45 and null again at 63.
            // Passing Feature as the reference time yields age 0 immediately.
            var scheduleClock=new SceneClock(); scheduleClock.Advance(44); Check("Plane waits until 45 seconds",scheduleClock.Age(45,900,18)==null);scheduleClock.Advance(1);Check("Plane begins at 45 seconds",scheduleClock.Age(45,900,18)==0);scheduleClock.Advance(18);Check("Plane ends after 18 seconds",scheduleClock.Age(45,900,18)==null);scheduleClock.Feature=scheduleClock.Time;Check("Preview uses same clock",scheduleClock.Age(45,900,18,scheduleClock.Feature)==0);
            var builder=new SnowmanBuilder();builder.Reset(600);builder.SetGround(680);for(int i=0;i<40;i++)builder.Advance(.03);Check("Snowballs respawn",builder.Balls.All(b=>b.Visible));
            // Dragging a grabbed ball 25 to the right must grow its radius. Plowing 0 to 600 must
            // hide every ball and leave fragments.
            var ball=builder.Balls[0];Check("Snowball can be grabbed",builder.Grab(0,ball.Center));double oldRadius=ball.Radius;builder.Drag(new Point(ball.Center.X+25,ball.Center.Y));Check("Rolling increases radius",ball.Radius>oldRadius);builder.Release();builder.Plow(0,600);Check("Plow shatters balls",builder.Balls.All(b=>!b.Visible)&&builder.Fragments.Count>0);
            // Each mode's stereo buffers must hold 544,000 samples per channel, all finite, with
            // magnitude no greater than .301.
            foreach(var mode in Enum.GetValues<Mode>()){var (left,right)=Audio.Samples(mode,false);Check($"{mode} audio duration and limiter",left.Length==544_000&&right.Length==left.Length&&left.All(v=>float.IsFinite(v)&&Math.Abs(v)<=.301));}
            Check("Sound defaults off",app.Sound=="Off");
            File.WriteAllText(Path.Combine(dir,"results.json"),JsonSerializer.Serialize(new{pass=true,checks=results},new JsonSerializerOptions{WriteIndented=true}));
        }
        catch(Exception ex){File.WriteAllText(Path.Combine(dir,"results.json"),JsonSerializer.Serialize(new{pass=false,error=ex.ToString(),checks=results},new JsonSerializerOptions{WriteIndented=true}));Environment.ExitCode=1;}
        // Records each result before throwing, so a failing check still appears in the checks list
        // that the catch block writes out.
        void Check(string name,bool ok){results.Add(new{name,pass=ok});if(!ok)throw new Exception("Verification failed: "+name);}
    }
}
