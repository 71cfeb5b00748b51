/*
 * Builds the settings window that writes the user's choices into SeasonsApp and shows the app's
 * current state back. The combo boxes, checkbox, slider and buttons each call straight into the
 * app or into every overlay's Engine. UpdateState pushes app state into the controls while the
 * updating flag is raised, so those assignments do not re-enter the app setters. Closing the
 * window only hides it, unless the dispatcher is already shutting down. The demo buttons stamp
 * clock fields with each model's current time or call model helpers directly.
 */
using System.Windows;
using System.Windows.Controls;
namespace DesktopSeasons;
public sealed class Controls:Window
{
readonly SeasonsApp app;readonly Button playback=new();readonly ComboBox modes=new(),intensity=new(),sound=new();readonly TextBlock status=new();
readonly CheckBox grassOnIcons=new(){Content="Grass on desktop icons",Margin=new(0,10,0,0)};
/// <summary>
/// Set only for the length of UpdateState; the selection and check handlers ignore events raised
/// while it is true.
/// </summary>
bool updating;
public Controls(SeasonsApp app){this.app=app;Title="Desktop Seasons";Width=430;Height=660;MinHeight=620;ResizeMode=ResizeMode.CanMinimize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
Background=Art.Color(0xF6F3EA);Foreground=Art.Color(0x263D49);var panel=new StackPanel{Margin=new(24)};Content=panel;
panel.Children.Add(new TextBlock{Text="Desktop Seasons",FontSize=26,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,12)});
panel.Children.Add(new TextBlock{Text="Original Winter, Rain, Fall and Summer scenes.",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,16)});
AddChoice(panel,"Season",modes,Enum.GetNames<Mode>());AddChoice(panel,"Activity",intensity,["Gentle","Medium","Flurry"]);AddChoice(panel,"Sound",sound,["Off","Ambience","Rain + Thunder"]);
// The season list is filled from Enum.GetNames<Mode>(), so casting the index back to Mode is right
// only while the enum values run from zero in declaration order.
modes.SelectionChanged+=delegate{if(!updating&&modes.SelectedIndex>=0)app.SetMode((Mode)modes.SelectedIndex);};
intensity.SelectionChanged+=delegate{if(!updating&&intensity.SelectedIndex>=0)app.SetIntensity(intensity.SelectedIndex);};
// The chosen label string itself becomes app.Sound, and UpdateState selects by that same string,
// so app.Sound must equal one of the three labels to show a selection.
sound.SelectionChanged+=delegate{if(!updating&&sound.SelectedItem is string item){app.Sound=item;app.Apply();}};
panel.Children.Add(new TextBlock{Text="Volume",Margin=new(0,8,0,2)});var volume=new Slider{Minimum=0,Maximum=1,Value=app.Audio.Volume,Height=25,IsMoveToPointEnabled=true};
// The slider has no updating guard; UpdateState never sets it, so it cannot feed back into the
// app.
volume.ValueChanged+=delegate{app.Audio.Volume=volume.Value;};panel.Children.Add(volume);
panel.Children.Add(grassOnIcons);grassOnIcons.Checked+=delegate{if(!updating)app.SetGrassOnIcons(true);};grassOnIcons.Unchecked+=delegate{if(!updating)app.SetGrassOnIcons(false);};
playback.Margin=new(0,12,0,8);playback.Height=38;playback.Click+=delegate{app.Paused=!app.Paused;app.Apply();};panel.Children.Add(playback);
var demos=new WrapPanel();panel.Children.Add(demos);
AddButton(demos,"Preview scene",()=>{foreach(var o in app.Overlays){o.Model.Clock.Feature=o.Model.Time;o.Model.Clock.HouseDismissed=false;}});
AddButton(demos,"Preview vehicle",()=>{foreach(var o in app.Overlays)o.Model.Clock.Vehicle=o.Model.Time;});
// Lightning and Submarine do nothing outside Rain mode.
AddButton(demos,"Lightning",()=>{if(app.Mode==Mode.Rain)foreach(var o in app.Overlays)o.Model.Clock.Lightning=o.Model.Time;});
AddButton(demos,"Submarine",()=>{if(app.Mode==Mode.Rain)foreach(var o in app.Overlays)o.Model.Clock.Submarine=o.Model.Time;});
AddButton(demos,"Leaf piles",()=>{foreach(var o in app.Overlays)o.Model.AddPile();});
// Reset rebuilds the snowballs for the model width; the ground height is applied again afterwards.
AddButton(demos,"Fresh snowballs",()=>{foreach(var o in app.Overlays){o.Model.Snowmen.Reset(o.Model.Width);o.Model.Snowmen.SetGround(o.Model.Ground);}});
AddButton(demos,"Clear buildup",()=>{foreach(var o in app.Overlays)o.Model.Clear();});
panel.Children.Add(status);
var bottom=new WrapPanel{Margin=new(0,18,0,0)};panel.Children.Add(bottom);AddButton(bottom,"Hide controls",Hide);AddButton(bottom,"Quit",app.Shutdown);
// Cancelling the close and hiding keeps this one window reusable; once dispatcher shutdown has
// begun, the close goes through.
Closing+=(_,e)=>{if(app.Dispatcher.HasShutdownStarted)return;e.Cancel=true;Hide();};UpdateState();}
static void AddChoice(Panel p,string label,ComboBox combo,string[] values){p.Children.Add(new TextBlock{Text=label,Margin=new(0,6,0,4)});foreach(var v in values)combo.Items.Add(v);combo.Height=30;p.Children.Add(combo);}
static void AddButton(Panel p,string title,Action action){var b=new Button{Content=title,Padding=new(9,6,9,6),Margin=new(0,3,6,3)};b.Click+=delegate{action();};p.Children.Add(b);}
public void UpdateState(){updating=true;grassOnIcons.IsChecked=app.GrassOnIcons;modes.SelectedIndex=(int)app.Mode;intensity.SelectedIndex=app.Intensity;sound.SelectedItem=app.Sound;sound.IsEnabled=true;
// The status text checks sleep first, then a locked session, then playing, so sleep wins when both
// sleep and a locked session apply.
playback.Content=app.Playing?"Pause":"Resume";status.Text=app.Sleeping?"Paused during sleep":!app.SessionActive?"Paused while locked":app.Playing?"Playing · tray menu has Pause and Quit":"Paused · no animation or sound";status.Margin=new(0,12,0,0);updating=false;}
}
