/*
 * Covers one monitor with a topmost window that ignores clicks and does not take focus, and that
 * owns an Engine model drawn by a SceneCanvas. Place converts the monitor's pixel bounds to DIPs,
 * pins the window, creates the host window once and configures the model. RefreshInteractions
 * collects the interactive objects as HitSpecs and reconciles its HitWindows by Id. It closes
 * windows whose Id is gone, creates missing ones and updates all the rest. DisposeOverlay tears
 * down the hit windows, then this window, then the host.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
namespace DesktopSeasons;

/// <summary>
/// Id is the reconciliation key; Pressed returns whether the press continues into Dragged/Released,
/// and the ball spec passes its rotation as Version.
/// </summary>
public record HitSpec(string Id,Rect Rect,Action<DrawingContext> Draw,Func<Point,bool> Pressed,Action<Point>? Dragged,Action? Released,double Version=0);

public sealed class Overlay:Window
{
public readonly SeasonsApp App;
public readonly Rect Monitor,Work;
public bool Primary,Fullscreen;
public readonly SceneCanvas Canvas;
public IntPtr Handle,Host;
public double Scale=1;
public readonly Engine Model=new();
readonly List<HitWindow> hits=[];
public Overlay(SeasonsApp app,Rect monitor,Rect work,bool primary)
{
App=app;Model.GrassOnIcons=app.GrassOnIcons;Monitor=monitor;Work=work;Primary=primary;
Title="Desktop Seasons Overlay";WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;AllowsTransparency=false;Background=Brushes.Transparent;
ShowInTaskbar=false;ShowActivated=false;Topmost=true;Focusable=false;
Canvas=new(Model,primary);Content=Canvas;
SourceInitialized+=delegate
{
Handle=new WindowInteropHelper(this).Handle;
// Adds mouse transparency, no activation and tool-window status to the existing extended style,
// leaving the other bits untouched.
Native.SetLong(Handle,Native.GWL_EXSTYLE,new IntPtr(Native.GetLong(Handle,Native.GWL_EXSTYLE).ToInt64()|Native.WS_EX_TRANSPARENT|Native.WS_EX_NOACTIVATE|Native.WS_EX_TOOLWINDOW));
Native.EnableGlass(Handle);
};
}
public void EnsureComposition()
{
if(Host!=IntPtr.Zero)Native.SetWindowPos(Host,new(-1),(int)Monitor.X,(int)Monitor.Y,(int)Monitor.Width,(int)Monitor.Height,Native.SWP_NOACTIVATE|(App.Playing&&!Fullscreen?Native.SWP_SHOWWINDOW:0x0080u));
}
public void Place()
{
EnsureComposition();
// DPI is clamped to at least 96, so Scale is never below 1; at 144 DPI, Scale is 1.5 and a
// 2880-pixel monitor becomes 1920 DIPs wide.
Scale=Math.Max(1,Native.GetDpiForWindow(Handle)/96.0);Left=Monitor.X/Scale;Top=Monitor.Y/Scale;Width=Monitor.Width/Scale;Height=Monitor.Height/Scale;
Native.SetWindowPos(Handle,new(-1),(int)Monitor.X,(int)Monitor.Y,(int)Monitor.Width,(int)Monitor.Height,Native.SWP_NOACTIVATE|Native.SWP_SHOWWINDOW);
if(Host==IntPtr.Zero)Host=Native.CreateHost(Handle,Monitor);
// Ground is the work-area bottom in DIPs relative to the monitor; a work bottom of 1560 px on a
// monitor at top 0 with Scale 1.5 gives 1040.
Model.Configure(Width,Height,App.Mode,App.Intensity);Model.Snowmen.SetGround((Work.Bottom-Monitor.Top)/Scale);
}
public void RefreshInteractions()
{
var specs=new List<HitSpec>();
// Only the primary overlay, while playing and not fullscreen, gets hit windows; otherwise specs
// stays empty and the loop below closes them all.
if(App.Playing&&!Fullscreen&&Primary)
{
if(Model.Mode==Mode.Winter)
{
for(var i=0;i<Model.Snowmen.Balls.Count;i++)
{int index=i;var b=Model.Snowmen.Balls[i];if(!b.Visible)continue;
// The rectangle pads the ball by 2 on each side, so Draw centres it at radius+2 in window-local
// coordinates.
specs.Add(new("ball"+i,new(b.Center.X-b.Radius-2,b.Center.Y-b.Radius-2,b.Radius*2+4,b.Radius*2+4),c=>Art.Ball(c,new(b.Radius+2,b.Radius+2),b.Radius,b.Rotation),p=>Model.Snowmen.Grab(index,p),p=>Model.Snowmen.Drag(p),()=>Model.Snowmen.Release(),b.Rotation));}
foreach(var f in Model.Snowmen.Figures)
{var height=f.Radii.Sum()*2+2;var width=2*Math.Max(f.Radii[0],f.Radii[1]+12)+4;
// X is replaced with width/2 so the snowman is drawn in window-local coordinates; a press destroys
// the figure and never starts a drag.
specs.Add(new("figure"+f.Id,new(f.X-width/2,Model.Ground-height,width,height),c=>Art.Snowman(c,f with{X=width/2},height),p=>{Model.Snowmen.Destroy(f.Id);return false;},null,null));}
}
// A pile's x is its Unit fraction along the surface width; piles whose surface is missing from
// Reservoirs get no hit window.
if(Model.Mode==Mode.Fall)foreach(var p in Model.Piles)if(Model.Reservoirs.TryGetValue(p.Surface,out var surface))
{double x=surface.Surface.X+p.Unit*surface.Surface.Width;var r=new Rect(x-p.Width/2,surface.Surface.Y-p.Height,p.Width,p.Height);
// The drawing seed is derived from the pile Id, so a pile redraws the same way on each refresh.
specs.Add(new("pile"+p.Id,r,c=>Art.LeafPile(c,new(0,0,p.Width,p.Height),p.Id*43+19),_=>{Model.Burst(p.Id);return false;},null,null));}
if(Model.Mode==Mode.Summer&&!Model.Clock.HouseDismissed)
{var house=SceneCanvas.HouseRect(Model);if(house.Bottom>0)specs.Add(new("house",house,_=>{},_=>{Model.Clock.HouseDismissed=true;return false;},null,null));}
}
// It iterates over a copy because entries are removed from hits inside the loop.
foreach(var existing in hits.ToList())if(!specs.Any(s=>s.Id==existing.Id)){existing.Close();hits.Remove(existing);}
foreach(var spec in specs)
{var window=hits.FirstOrDefault(h=>h.Id==spec.Id);
if(window==null){window=new(this,spec);hits.Add(window);window.Show();}window.Update(spec);}
}
public object[] InteractionDiagnostics()=>hits.Select(h=>new{h.Id,handle=h.Handle,routesInput=h.RoutesInput()}).ToArray();
/// <summary>
/// Hit windows are closed before this window, and the host is destroyed and zeroed afterwards so
/// EnsureComposition skips it.
/// </summary>
public void DisposeOverlay(){foreach(var h in hits)h.Close();hits.Clear();Close();if(Host!=IntPtr.Zero){Native.DestroyWindow(Host);Host=IntPtr.Zero;}}
}
