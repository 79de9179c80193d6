/*
 * Blacks out scene lighting for the view camera's render only. Before culling, it saves and zeroes
 * ambient and reflection settings, swaps in black lightmaps and a black clear colour, turns off
 * enabled Lights, and writes rule-derived property blocks per material slot. After rendering, or
 * at the next Tick or Before, Restore undoes all of it. Renderers, their shader rules (cached per
 * shader) and lights are rescanned at most once a second, and a Surface is reused while its shared
 * material array is unchanged.
 */
using System;using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhiteKnuckle.Cinema {
sealed class CinemaBlackout{
 readonly CinemaPlugin p;
 Camera rendering;
 /// <summary>
 /// Flags recording which saved state Restore still has to put back.
 /// </summary>
 bool connected,ambientSaved,cameraSaved;
 /// <summary>
 /// scanAt is the realtime after which the next rescan may run; 0 forces one on the next check.
 /// </summary>
 CameraClearFlags clearFlags;Color background;float scanAt;
 Color ambientLight,ambientSky,ambientEquator,ambientGround;float ambientIntensity,reflectionIntensity;AmbientMode ambientMode;SphericalHarmonicsL2 ambientProbe;LightmapData[] originalMaps;LightmapData[] darkMaps;
 readonly List<Light> unityLights=new List<Light>();
 readonly List<Light> disabledLights=new List<Light>();
 readonly List<Surface> surfaces=new List<Surface>();
 readonly Dictionary<Shader,BlackoutMaterialRule[]> rules=new Dictionary<Shader,BlackoutMaterialRule[]>();
 readonly BlackoutGlobals globals=new BlackoutGlobals();
 internal CinemaBlackout(CinemaPlugin plugin){p=plugin;}
 /// <summary>
 /// True only between Before taking a camera and Restore releasing it.
 /// </summary>
 internal bool Active=>rendering!=null&&p.SceneLights.Blackout;
 /// <summary>
 /// The connected flag keeps the global camera callbacks from being added twice.
 /// </summary>
 internal void Connect(){if(connected)return;Camera.onPreCull+=Before;Camera.onPostRender+=After;connected=true;}
 internal void Disconnect(){if(connected){Camera.onPreCull-=Before;Camera.onPostRender-=After;connected=false;}Clear();}
 internal void Clear(){Restore();surfaces.Clear();unityLights.Clear();rules.Clear();scanAt=0f;darkMaps=null;}
 /// <summary>
 /// Restores first, so a render that never reached After cannot leave the scene dark. With blackout
 /// off, scanAt is zeroed so that switching it on rescans at once.
 /// </summary>
 internal void Tick(){
  Restore();if(!p.SceneLights.Blackout){scanAt=0f;return;}
  if(Time.realtimeSinceStartup>=scanAt)Refresh();
 }
 void Refresh(){
  Dictionary<Renderer,Surface> old=new Dictionary<Renderer,Surface>();
  foreach(Surface surface in surfaces)if(surface.Renderer!=null)old[surface.Renderer]=surface;
  surfaces.Clear();unityLights.Clear();
  foreach(Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include,FindObjectsSortMode.None)){
   // Skips renderers outside a loaded scene and any UI under a Canvas, including inactive parents.
   if(renderer==null||!renderer.gameObject.scene.IsValid()||!renderer.gameObject.scene.isLoaded||renderer.GetComponentInParent<Canvas>(true)!=null)continue;
   Material[] materials=renderer.sharedMaterials;Surface surface;
   // Reusing the Surface keeps its Slot objects and property blocks instead of rebuilding them.
   if(old.TryGetValue(renderer,out surface)&&SameMaterials(surface.Materials,materials)){surfaces.Add(surface);continue;}
   surface=new Surface{Renderer=renderer,Materials=materials};
   for(int i=0;i<materials.Length;i++){
    Material material=materials[i];if(material==null||material.shader==null)continue;
    BlackoutMaterialRule[] matching;
    // Empty rule arrays are cached too, so a shader without rules is looked up once.
    if(!rules.TryGetValue(material.shader,out matching)){matching=BlackoutMaterialRule.For(material.shader);rules[material.shader]=matching;}
    // Slots without rules are skipped, but the surface is still kept so its probe usage is
    // switched off.
    if(matching.Length==0)continue;
    surface.Slots.Add(new Slot{Index=i,Material=material,Rules=matching});
   }
   surfaces.Add(surface);
  }
  foreach(Light light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include,FindObjectsSortMode.None))
   if(light!=null&&light.gameObject.scene.IsValid()&&light.gameObject.scene.isLoaded)unityLights.Add(light);
  scanAt=Time.realtimeSinceStartup+1f;
 }
 static bool SameMaterials(Material[] a,Material[] b){if(a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;}
 internal void Before(Camera camera){
  // Every other camera, and any frame outside live gameplay, renders untouched.
  if(camera==null||!p.isActiveAndEnabled||!p.SceneLights.Blackout||!p.LightingStore.Ready||!CL_GameManager.IsInGame()||CL_GameManager.IsLoading()||camera!=CinemaPlugin.ViewCamera)return;
  // Undoes any pass still applied before saving, so the saved originals are never the blacked-out
  // values.
  Restore();rendering=camera;
  try{
   if(Time.realtimeSinceStartup>=scanAt)Refresh();
   clearFlags=camera.clearFlags;background=camera.backgroundColor;cameraSaved=true;
   camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=Color.black;
   SaveAmbient();
   // Only lights enabled right now are recorded, so Restore re-enables exactly those.
   foreach(Light light in unityLights)if(light!=null&&light.enabled){disabledLights.Add(light);light.enabled=false;}
   foreach(Surface surface in surfaces)ApplySurface(surface);
   globals.Apply();
  }catch(Exception error){
   // Any failure reverts everything applied so far before logging.
   Restore();p.LogLighting("Blackout render failed; restored lighting: "+error);
  }
 }
 void SaveAmbient(){
  ambientLight=RenderSettings.ambientLight;ambientSky=RenderSettings.ambientSkyColor;ambientEquator=RenderSettings.ambientEquatorColor;ambientGround=RenderSettings.ambientGroundColor;
  ambientIntensity=RenderSettings.ambientIntensity;reflectionIntensity=RenderSettings.reflectionIntensity;ambientMode=RenderSettings.ambientMode;ambientProbe=RenderSettings.ambientProbe;
  originalMaps=LightmapSettings.lightmaps;ambientSaved=true;
  RenderSettings.ambientMode=AmbientMode.Flat;
  RenderSettings.ambientLight=Color.black;Color black=Color.black;RenderSettings.ambientGroundColor=black;RenderSettings.ambientEquatorColor=black;RenderSettings.ambientSkyColor=black;
  RenderSettings.ambientIntensity=0f;RenderSettings.reflectionIntensity=0f;
  RenderSettings.ambientProbe=new SphericalHarmonicsL2();
  if(originalMaps!=null&&originalMaps.Length>0){
   // The black lightmap array is rebuilt only when the lightmap count changes.
   if(darkMaps==null||darkMaps.Length!=originalMaps.Length){
    darkMaps=new LightmapData[originalMaps.Length];
    for(int i=0;i<darkMaps.Length;i++)darkMaps[i]=new LightmapData{lightmapColor=Texture2D.blackTexture,lightmapDir=Texture2D.blackTexture,shadowMask=Texture2D.whiteTexture};
   }
   LightmapSettings.lightmaps=darkMaps;
  }
 }
 void ApplySurface(Surface surface){
  // Applied is set only for surfaces actually changed, and Restore undoes only those.
  Renderer renderer=surface.Renderer;if(renderer==null||!renderer.enabled||!renderer.gameObject.activeInHierarchy)return;
  surface.LightProbes=renderer.lightProbeUsage;surface.ReflectionProbes=renderer.reflectionProbeUsage;surface.Applied=true;
  renderer.lightProbeUsage=LightProbeUsage.Off;renderer.reflectionProbeUsage=ReflectionProbeUsage.Off;
  foreach(Slot slot in surface.Slots){
   if(slot.Material==null)continue;
   // Original snapshots the slot's existing block. Block starts from it, or from the renderer-wide
   // block when the slot has none, and the rules then edit Block.
   renderer.GetPropertyBlock(slot.Original,slot.Index);renderer.GetPropertyBlock(slot.Block,slot.Index);
   if(slot.Block.isEmpty)renderer.GetPropertyBlock(slot.Block);
   foreach(BlackoutMaterialRule rule in slot.Rules)rule.Apply(slot.Block,slot.Material);
   slot.Applied=true;renderer.SetPropertyBlock(slot.Block,slot.Index);
  }
 }
 /// <summary>
 /// Lifts the global overrides around another pass while a blackout render is in progress, then
 /// reapplies them afterwards.
 /// </summary>
 internal void BeforeNativeFX(){if(Active)globals.Restore();}
 internal void AfterNativeFX(){if(Active)globals.Apply();}
 /// <summary>
 /// Restores only for the camera that was blacked out.
 /// </summary>
 internal void After(Camera camera){if(camera==rendering)Restore();}
 internal void Restore(){
  globals.Restore();
  foreach(Surface surface in surfaces){
   Renderer renderer=surface.Renderer;
   if(surface.Applied){
    surface.Applied=false;
    // An empty snapshot is restored as null, clearing the slot's block.
    foreach(Slot slot in surface.Slots)if(slot.Applied){slot.Applied=false;if(renderer!=null)renderer.SetPropertyBlock(slot.Original.isEmpty?null:slot.Original,slot.Index);}
    // Probe usage is put back only while still Off, so a value changed by other code in the
    // meantime is kept; the camera settings below follow the same rule.
    if(renderer!=null){if(renderer.lightProbeUsage==LightProbeUsage.Off)renderer.lightProbeUsage=surface.LightProbes;if(renderer.reflectionProbeUsage==ReflectionProbeUsage.Off)renderer.reflectionProbeUsage=surface.ReflectionProbes;}
   }
  }
  foreach(Light light in disabledLights)if(light!=null&&!light.enabled)light.enabled=true;
  disabledLights.Clear();
  if(ambientSaved){
   RenderSettings.ambientMode=ambientMode;RenderSettings.ambientLight=ambientLight;RenderSettings.ambientSkyColor=ambientSky;RenderSettings.ambientEquatorColor=ambientEquator;RenderSettings.ambientGroundColor=ambientGround;
   RenderSettings.ambientIntensity=ambientIntensity;RenderSettings.reflectionIntensity=reflectionIntensity;RenderSettings.ambientProbe=ambientProbe;
   LightmapSettings.lightmaps=originalMaps;originalMaps=null;ambientSaved=false;
  }
  if(cameraSaved&&rendering!=null){if(rendering.clearFlags==CameraClearFlags.SolidColor)rendering.clearFlags=clearFlags;if(rendering.backgroundColor==Color.black)rendering.backgroundColor=background;}
  cameraSaved=false;rendering=null;
 }
 sealed class Surface{internal Renderer Renderer;internal LightProbeUsage LightProbes;internal ReflectionProbeUsage ReflectionProbes;internal bool Applied;internal Material[] Materials;internal readonly List<Slot> Slots=new List<Slot>();}
 sealed class Slot{internal int Index;internal Material Material;internal BlackoutMaterialRule[] Rules;internal bool Applied;internal MaterialPropertyBlock Block=new MaterialPropertyBlock();internal MaterialPropertyBlock Original=new MaterialPropertyBlock();}
}
}
