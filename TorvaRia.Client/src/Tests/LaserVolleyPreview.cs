/*
 * Builds an offline preview window with five side-by-side viewports, each showing one laser ammo
 * profile firing from a ship mesh at a sphere. Create runs deferred and fills the ship and volley
 * arrays, which _Process then animates every frame. Command-line arguments choose interactive,
 * capture or movie mode.
 */
using Godot;
using GC=TorvaRia.Client.UI;
namespace TorvaRia.Client.Tests;
public partial class LaserVolleyPreview:SceneTree{string? _capture;bool _movie;int _frames;double _time;readonly GC.LaserVolley[] _volleys=new GC.LaserVolley[5];readonly MeshInstance3D[] _ships=new MeshInstance3D[5];
/// <summary>
/// Clearing the NetworkService autoload before the tree starts keeps it from loading for this
/// preview.
/// </summary>
public LaserVolleyPreview(){ProjectSettings.SetSetting("autoload/NetworkService",default);} public override void _Initialize()=>Callable.From(Create).CallDeferred();
/// <summary>
/// The ship model is instantiated only to borrow its mesh; the instance is freed and the mesh
/// reused across all five panels.
/// </summary>
void Create(){var a=OS.GetCmdlineUserArgs();if(a.Length==2 && a[0]=="--capture")_capture=a[1];_movie=a.Length==1 && a[0]=="--movie";Root.AddChild(new Label{Position=new(24,12),Text="LASER · ANTEPRIMA OFFLINE · profili visivi, nessun consumo o danno simulato"});var o=GC.ModelCatalog.Instantiate("Ships/Titan/Goliath.glb");var mesh=o.GetNode<MeshInstance3D>("Mesh").Mesh;o.Free();string[] names={"x1 · ROSSO","x2 · VERDE","x3 · BLU","x4 · BIANCO","x6 · ARANCIONE"};
// Panels tile three per row: index 4 lands at x=640, y=48+490=538. Each viewport owns its own 3D
// world so scenes don't overlap.
for(int i=0;i<5;i++){var panel=new SubViewportContainer{Position=new(i%3*640,48+i/3*490),Size=new(640,460)};Root.AddChild(panel);var vp=new SubViewport{Size=new(640,460),OwnWorld3D=true,RenderTargetUpdateMode=SubViewport.UpdateMode.Always,Msaa3D=Viewport.Msaa.Msaa4X};panel.AddChild(vp);vp.AddChild(new WorldEnvironment{Environment=new(){BackgroundMode=Godot.Environment.BGMode.Color,BackgroundColor=new(.007f,.012f,.028f),AmbientLightSource=Godot.Environment.AmbientSource.Color,AmbientLightColor=Colors.White,AmbientLightEnergy=.30f}});var cam=new Camera3D{Current=true};vp.AddChild(cam);GC.PlanarWorldCamera.Configure(cam);cam.Size=14;GC.PlanarWorldCamera.Follow(cam,Vector3.Zero);vp.AddChild(new DirectionalLight3D{RotationDegrees=new(-55,-25,0),LightEnergy=1.5f});
_ships[i]=new MeshInstance3D{Mesh=mesh,Position=new(-6,0,0),Scale=Vector3.One*1.8f,Rotation=new(0,Mathf.Pi,0)};vp.AddChild(_ships[i]);
vp.AddChild(new MeshInstance3D{Position=new(6,0,0),Mesh=new SphereMesh{Radius=.7f,Height=1.4f},MaterialOverride=new StandardMaterial3D{AlbedoColor=new(.2f,.25f,.3f)}});
// Index i is cast to the ammo profile, so panel order follows the enum's first five values.
_volleys[i]=new((GC.LaserAmmoProfile)i,4,false);vp.AddChild(_volleys[i]);vp.AddChild(new Label{Text=names[i]+" · 4 punti di fuoco",Position=new(20,20)});}}
/// <summary>
/// The shot phase t repeats every 0.75 s, rising from 0 to about 3.1; capture mode freezes it at
/// 0.45 so the image is repeatable.
/// </summary>
public override bool _Process(double delta){if(_ships[0] is null)return false;_time+=delta;if(Input.IsPhysicalKeyPressed(Key.Escape))Quit();float t=_capture is null?(float)(_time%.75)/.24f:.45f;for(int i=0;i<5;i++)_volleys[i].UpdatePose(_ships[i],new(6,.25f,0),t,true);if(_capture is not null && ++_frames==20)Capture();if(_movie && _time>=6)Quit();return false;}
/// <summary>
/// Waiting for FramePostDraw ensures the root texture holds a rendered frame; the exit code reports
/// whether saving succeeded.
/// </summary>
async void Capture(){await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);using var image=Root.GetTexture().GetImage();var e=image.SavePng(_capture!);GD.Print($"LASER CAPTURE {e} {_capture}");Quit(e==Error.Ok?0:1);}}
