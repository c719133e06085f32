/*
 * Loads a catalog of creature definitions, their part-based models and WAV cues from an assets
 * folder into static caches, then builds Unity object hierarchies from those models and animates
 * them each frame. Assets.Load must run first: it sets Root and fills Roster, Models and Clips,
 * which LoadLoot, BuildModel, Bounds, Clip and CreatureRig all read. BuildModel makes one
 * CreatureRig.Node per model part, and the rig's LateUpdate looks up its gait in Roster by index,
 * then combines locomotion, attack pose, hurt recoil and the per-part animation names into local
 * transforms. Meshes, materials and wear textures are cached by key, so repeated builds share
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Audio;

namespace AfterHours {
public sealed class CreatureDef {
 public string id, name, color, mechanic, counter;
 public int index, tier, health, damage; public float speed, cooldown, tell, range; public bool meme;
 public GaitDef locomotion;
}
public sealed class GaitDef {
 public string gait, feet, route;
 public float period, stride, lift, bob, roll;
}
/// <summary>
/// CreatureRig uses role to pick the joint a limb part hangs from: "upper" uses hip, "lower" uses
/// knee, any other value uses foot.
/// </summary>
public sealed class LimbDef { public float[] hip, knee, foot; public float phase; public int side, slot; public string role; }
public sealed class ModelFile { public string id; public PartFile[] parts; }
/// <summary>
/// vertices is a flat run of x,y,z floats, and each entry of triangles names a vertex triple, not a
/// float offset.
/// </summary>
public sealed class PartFile { public string name, anim, parent; public float[] pivot, vertices, color; public int[] triangles; public float phase; public LimbDef limb; public bool smooth, wheel; public float metallic, roughness; }
internal static class Assets {
 public static CreatureDef[] Roster; public static string Root;
 public static AudioMixerGroup Mixer;
 /// <summary>
 /// Models and Clips are filled with Add, so a repeated key throws instead of replacing the earlier
 /// entry.
 /// </summary>
 static readonly Dictionary<string,ModelFile> Models = new Dictionary<string,ModelFile>();
 static readonly Dictionary<string,AudioClip> Clips = new Dictionary<string,AudioClip>();
 static readonly Dictionary<string,Mesh> Meshes = new Dictionary<string,Mesh>();
 static readonly Dictionary<string,Material> Materials = new Dictionary<string,Material>();
 /// <summary>
 /// Keyed by the folded pattern 0..15, so one generated texture serves every material that uses
 /// that pattern.
 /// </summary>
 static readonly Dictionary<int,Texture2D> WearTextures = new Dictionary<int,Texture2D>();
 public static Vector3 V(float[] v){return new Vector3(v[0],v[1],v[2]);}
 public static void Load(string directory) {
  Root=Path.Combine(directory,"assets");
  Roster=JsonConvert.DeserializeObject<CreatureDef[]>(File.ReadAllText(Path.Combine(Root,"catalog.json")));
  // Exactly 42 entries with distinct ids are required, because other code indexes Roster by a
  // creature's index.
  if(Roster.Length!=42 || Roster.Select(d=>d.id).Distinct().Count()!=Roster.Length) throw new InvalidDataException("The After Hours catalog must contain 42 distinct creatures.");
  foreach(CreatureDef c in Roster) {
   // index must fall in 0..41, tell must be at least 1 and damage non-negative; the exception
   // message is the offending id.
   if(c.index<0 || c.index>=Roster.Length || c.tell<1f || c.damage<0) throw new InvalidDataException(c.id);
   Models.Add(c.id,JsonConvert.DeserializeObject<ModelFile>(File.ReadAllText(Path.Combine(Root,"models",c.id+".json"))));
   // Each creature needs all eight cues on disk, stored under id + "_" + event; a missing file
   // makes File.OpenRead throw.
   foreach(string ev in new[]{"idle","tell","attack","hurt","death","idle_alt","attack_alt","step"}) Clips.Add(c.id+"_"+ev,ReadWave(Path.Combine(Root,"audio",c.id+"_"+ev+".wav")));
  }
 }
 public static void LoadLoot() {
  // Depends on Root, which only Load sets.
  LootFactory.Definitions=JsonConvert.DeserializeObject<LootDef[]>(File.ReadAllText(Path.Combine(Root,"loot.json")));
  foreach(LootDef c in LootFactory.Definitions) {
   Models.Add("loot_"+c.id,JsonConvert.DeserializeObject<ModelFile>(File.ReadAllText(Path.Combine(Root,"loot-models",c.id+".json"))));
   foreach(string cue in new[]{"idle","tell","attack"}) Clips.Add("loot_"+c.id+"_"+cue,ReadWave(Path.Combine(Root,"audio","loot_"+c.id+"_"+cue+".wav")));
  }
 }
 public static AudioClip LootClip(LootDef d,string cue){return Clips["loot_"+d.id+"_"+cue];}
 public static AudioClip Clip(CreatureDef d,string ev){return Clips[d.id+"_"+ev];}
 public static Material Material(Color color,bool glow=false,float metallic=.08f,float roughness=.7f,int pattern=0) {
  // Folds any seed into 0..15; for example BuildModel with index 3 and part 5 passes 38, giving
  // pattern 6.
  pattern=Math.Abs(pattern)%16;
  // The key uses RGB hex without alpha and two-decimal metallic and roughness, so colors differing
  // only in alpha or finer decimals share one material.
  string key=ColorUtility.ToHtmlStringRGB(color)+(glow?"g":"m")+metallic.ToString("F2")+roughness.ToString("F2")+"p"+pattern;
  Material m; if(Materials.TryGetValue(key,out m)) return m;
  Shader shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse"); if(!shader)throw new InvalidOperationException("No compatible surface shader available.");
  // The Standard shader takes smoothness, so roughness is inverted here.
  m=new Material(shader) { name="AH_"+key, color=color }; m.SetFloat("_Glossiness",1f-roughness); m.SetFloat("_Metallic",metallic);
  Texture2D surface;
  if(!WearTextures.TryGetValue(pattern,out surface)) {
   surface=new Texture2D(128,128,TextureFormat.RGB24,true){ name="AH worn surface "+pattern, wrapMode=TextureWrapMode.Repeat, anisoLevel=2};
   Color[] pixels=new Color[128*128];
   for(int y=0;y<128;y++) for(int x=0;x<128;x++) {
    // Each pattern turns the noise sampling by pattern × π/8, so the 16 patterns face different
    // directions.
    float axis=pattern*.392699f;
    float rx=Mathf.Cos(axis),ry=Mathf.Sin(axis);
    float px=(x*rx-y*ry)*(.042f+(pattern%4)*.011f)+pattern*3.1f;
    float py=(x*ry+y*rx)*(.048f+(pattern%3)*.014f)+pattern*1.7f;
    float pigment=Mathf.PerlinNoise(px,py);
    float grain=Mathf.PerlinNoise(x*.31f+pattern,y*.27f-pattern);
    // Before scratches, value runs from about 0.55 to 1.0, mixing a coarse pigment layer with a
    // fine grain layer.
    float value=.55f+pigment*.31f+grain*.14f;
    // Scratches are diagonal lines where a linear pixel sum falls below 1+pattern%3 modulo a
    // pattern-dependent period; for pattern 0 that is (13x+29y)%101 < 1, which is darkened to 55%.
    int scratch=(x*(13+pattern)+y*(29-pattern))%(101+pattern*3);
    if(scratch<1+pattern%3) value*=.55f;
    // warmth spans -0.024..0.024, raising red and lowering blue by the same amount.
    float warmth=((pattern%5)-2)*.012f;
    pixels[y*128+x]=new Color(value*(1f+warmth),value*.985f,value*(.95f-warmth));
   }
   // Apply(true,true) rebuilds the mipmaps and then drops the CPU copy, so the pixels cannot be
   // read back.
   surface.SetPixels(pixels); surface.Apply(true,true); WearTextures[pattern]=surface;
  }
  m.mainTexture=surface; m.mainTextureScale=new Vector2(1.15f+(pattern%4)*.27f,1.05f+(pattern%3)*.31f);
  // When the shader has a parallax slot, the same wear texture doubles as a height map.
  if(m.HasProperty("_ParallaxMap")) {m.SetTexture("_ParallaxMap",surface);m.SetFloat("_Parallax",.012f+(pattern%4)*.003f);m.EnableKeyword("_PARALLAXMAP");}
  // Glowing parts emit 22% of their base color.
  if(glow) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor",color*.22f); }
  Materials[key]=m; return m;
 }
 public static GameObject BuildModel(CreatureDef d,Transform parent){return BuildModel(d.id,d.index,parent);}
 public static GameObject BuildModel(string id,int index,Transform parent) {
  GameObject root=new GameObject("After Hours Visuals");
  root.transform.SetParent(parent,false); CreatureRig rig=root.AddComponent<CreatureRig>();
  var nodes=new System.Collections.Generic.List<CreatureRig.Node>();
  // Incremented per part, so each part of one creature gets its own pattern seed index*11+n.
  int material=0;
  foreach(PartFile p in Models[id].parts) {
   GameObject go=new GameObject(p.name); go.transform.SetParent(root.transform,false); go.transform.localPosition=V(p.pivot);
   // Meshes are cached by id and part name, so later builds of the same creature reuse the
   // geometry.
   string meshKey=id+"/"+p.name;
   Mesh shared;
   if(!Meshes.TryGetValue(meshKey,out shared)) {
    var vertices=new System.Collections.Generic.List<Vector3>();
    int[] tris=new int[p.triangles.Length];
    var welded=new System.Collections.Generic.Dictionary<Vector3,int>();
    for(int i=0;i<tris.Length;i++) {
     // A triangle entry of 4 reads floats 12, 13 and 14 of the vertex array.
     int f=p.triangles[i]*3; Vector3 v=new Vector3(p.vertices[f],p.vertices[f+1],p.vertices[f+2]);
     // Smooth parts weld identical positions so RecalculateNormals averages across faces; other
     // parts get a fresh vertex per corner, giving flat shading.
     int real; if(!p.smooth || !welded.TryGetValue(v,out real)) { real=vertices.Count; vertices.Add(v); if(p.smooth) welded[v]=real; }
     tris[i]=real;
    }
    Mesh m=new Mesh { name=meshKey }; m.SetVertices(vertices); m.triangles=tris; m.RecalculateNormals(); m.RecalculateBounds();
    // UVs are a planar projection of vertex position scaled by 1.7, with z skewing u so side faces
    // do not smear.
    m.uv=vertices.Select(v=>new Vector2(v.x*1.7f+v.z*.7f,v.y*1.7f)).ToArray(); Meshes[meshKey]=shared=m;
   }
   go.AddComponent<MeshFilter>().sharedMesh=shared;
   // Parts animated as "pulse" or "flame" get an emissive material.
   var renderer=go.AddComponent<MeshRenderer>(); renderer.sharedMaterial=Material(new Color(p.color[0],p.color[1],p.color[2]),p.anim=="pulse"||p.anim=="flame",p.metallic,p.roughness,index*11+material++);
   nodes.Add(new CreatureRig.Node{transform=go.transform,origin=go.transform.localPosition,animation=p.anim,phase=p.phase,limb=p.limb,wheel=p.wheel});
  }
  // Parenting waits until every node exists, so a part may name a parent listed after it; a parent
  // name that matches no part leaves the child under the root.
  foreach(PartFile p in Models[id].parts) if(!string.IsNullOrEmpty(p.parent)) {
   var child=nodes.First(n=>n.transform.name==p.name); var owner=nodes.FirstOrDefault(n=>n.transform.name==p.parent);
   // worldPositionStays keeps the part where it was, and origin is re-read in the new parent's
   // space because the animation code writes localPosition.
   if(owner!=null){child.transform.SetParent(owner.transform,true); child.origin=child.transform.localPosition;}
  }
  // The rig uses index to find its gait and speed in Roster, so it must match the catalog
  // position.
  rig.nodes=nodes.ToArray(); rig.index=index;
  return root;
 }
 public static Bounds Bounds(CreatureDef d){return Bounds(d.id);}
 public static Bounds Bounds(string id) {
  // The box starts as a point at the origin, so the result always contains the model's origin.
  Bounds b=new Bounds(Vector3.zero,Vector3.zero);
  // Vertices are offset by their part's pivot, but parent transforms applied later in BuildModel
  // are not included.
  foreach(PartFile p in Models[id].parts) for(int i=0;i<p.vertices.Length;i+=3) b.Encapsulate(new Vector3(p.vertices[i],p.vertices[i+1],p.vertices[i+2])+V(p.pivot));
  return b;
 }
 internal static AudioClip ReadWave(string path) {
  using(BinaryReader r=new BinaryReader(File.OpenRead(path))) {
   if(new string(r.ReadChars(4))!="RIFF") throw new InvalidDataException(path); r.ReadInt32();
   if(new string(r.ReadChars(4))!="WAVE") throw new InvalidDataException(path);
   // Defaults apply only when the file has no "fmt " chunk.
   int rate=22050,channels=1; short bits=16,format=1; byte[] data=null;
   while(r.BaseStream.Position+8<=r.BaseStream.Length) {
    string name=new string(r.ReadChars(4)); int size=r.ReadInt32(); long next=r.BaseStream.Position+size;
    if(size<0||next>r.BaseStream.Length) throw new InvalidDataException(path);
    // Byte rate and block align are read past because they are derived from the other fields.
    if(name=="fmt ") {format=r.ReadInt16();channels=r.ReadInt16();rate=r.ReadInt32();r.ReadInt32();r.ReadInt16();bits=r.ReadInt16();}
    if(name=="data") data=r.ReadBytes(size);
    // RIFF chunks are padded to even length, so an odd size skips one extra byte.
    r.BaseStream.Position=next+(size%2);
   }
   // Only mono 16-bit PCM is accepted; any other layout throws with the path.
   if(format!=1 || bits!=16 || channels!=1 || data==null) throw new InvalidDataException("Expected mono PCM16: "+path);
   float[] samples=new float[data.Length/2];
   // Each 16-bit sample is divided by 32768, giving floats in -1..just under 1.
   for(int i=0;i<samples.Length;i++) samples[i]=BitConverter.ToInt16(data,i*2)/32768f;
   AudioClip clip=AudioClip.Create(Path.GetFileNameWithoutExtension(path),samples.Length,1,rate,false); clip.SetData(samples,0); return clip;
  }
 }
}
public sealed class CreatureRig : MonoBehaviour {
 [Serializable] public sealed class Node { public Transform transform; public Vector3 origin; public string animation; public float phase; public LimbDef limb; public bool smooth, wheel; public float metallic,roughness; }
 public Node[] nodes; public int index; public float motion=1,threat;
 internal float strideRate=1;
 internal int attackPhase; internal float attackTime; internal int attackMode; internal float attackProgress; internal float poseTime;
 public bool preview; float gaitClock, hurtUntil; int hurtSeed; internal int FootfallSerial;
 Vector3 restPosition; Quaternion restRotation; Vector3 restScale;
 /// <summary>
 /// The hurt window lasts 0.42 to 0.60 seconds depending on index%4.
 /// </summary>
 internal void Hurt(int seed) { hurtSeed=seed; hurtUntil=Time.time+.42f+(index%4)*.06f; }
 /// <summary>
 /// Rest values are captured once; every frame's body offsets are added to them rather than
 /// accumulated.
 /// </summary>
 void Start() { restPosition=transform.localPosition; restRotation=transform.localRotation; restScale=transform.localScale; }
 void LateUpdate() {
  // Preview rigs use unscaled time, so they keep moving while the time scale is zero.
  if(nodes==null) return; float t=preview?Time.unscaledTime:Time.time; motion=Mathf.Clamp01(motion); threat=Mathf.Clamp01(threat);
  float tell,attack; AttackPose.Weights(index,attackMode,attackPhase,attackProgress,poseTime,out tell,out attack);
  // threat is replaced by the tell weight every frame, so an outside write does not last.
  threat=tell;
  GaitDef gait=index>=0&&index<Assets.Roster.Length?Assets.Roster[index].locomotion:null;
  float previousClock=gaitClock;
  // Converts gait speed to cycles: period 1, speed 2, a non-scuttle gait and stride 0.5 give
  // 1×2×0.68/0.5 = 2.72; undulating or strideless gaits use 1.
  float stepCycle=gait==null||gait.stride<=0f||gait.gait=="undulate"?1f:gait.period*Assets.Roster[index].speed*(gait.gait=="scuttle"?.62f:.68f)/gait.stride;
  gaitClock+=(preview?Time.unscaledDeltaTime:Time.deltaTime)*Mathf.Max(0,strideRate)*stepCycle;
  if(gait!=null && motion>.1f) {
   // An upper limb steps when its phase-shifted cycle count crosses an integer; with period 1 and
   // phase 0.25, clock 0.7→0.8 moves 0.95→1.05 and counts one footfall, and break caps limbs at
   // one per frame.
   foreach(Node n in nodes) if(n.limb!=null && n.limb.role=="upper" && Mathf.FloorToInt(previousClock/gait.period+n.limb.phase)!=Mathf.FloorToInt(gaitClock/gait.period+n.limb.phase)) { FootfallSerial++; break; }
   // Gaits without feet count one footfall per period from the unshifted clock.
   if(gait.feet=="belly"||gait.feet=="none"||gait.feet=="tendril") if(Mathf.FloorToInt(previousClock/gait.period)!=Mathf.FloorToInt(gaitClock/gait.period)) FootfallSerial++;
  }
  float stride=gaitClock;
  Vector3 root=gait==null?Vector3.zero:Locomotion.Body(gait,stride,motion);
  // During attack phase 2, creature 18 hops in a sine arc peaking at 0.28 over the first 0.35 of
  // every 0.5 seconds.
  float attackLift=(index==18&&attackPhase==2)?Mathf.Sin(Mathf.Clamp01(Mathf.Repeat(attackTime,.5f)/.35f)*Mathf.PI)*.28f:0;
  Vector3 attackSlide;Vector3 attackTurn;Vector3 attackGrow;
  AttackPose.Evaluate(index,attackMode,attackPhase,attackProgress,poseTime,out attackSlide,out attackTurn,out attackGrow);
  // As hit falls to zero, shock swings through 1.5 to 3 damped cycles, the count set by index%4.
  float hit=Mathf.Clamp01((hurtUntil-Time.time)/.5f), shock=Mathf.Sin((1-hit)*Mathf.PI*(3+index%4))*hit;
  Vector3 recoil=new Vector3(((index+hurtSeed)%2==0?1:-1)*shock*.06f,shock*.025f,-Mathf.Abs(shock)*.08f);
  Vector3 flinch=new Vector3(shock*(5+index%5),0,shock*(((index%2==0?1:-1))*(7+index%6)));
  transform.localPosition=restPosition+root+Vector3.up*attackLift+attackSlide+recoil;
  transform.localRotation=restRotation*Quaternion.Euler(attackTurn+flinch);
  // For creature 9's first attack mode, height squashes to 2% over the last quarter of phase 1,
  // then eases back to full over 0.18 seconds of phase 2.
  float deflate=index==9&&attackMode==0?(attackPhase==1?1-.98f*AttackPose.Ease((attackProgress-.75f)/.25f):(attackPhase==2?.02f+.98f*AttackPose.Ease(attackTime/.18f):1)):1;
  transform.localScale=Vector3.Scale(restScale,new Vector3(1,deflate,1));
  foreach(Node n in nodes) {
   float m=Mathf.Sin(t*(2.2f+index*.017f)+n.phase); Vector3 p=n.origin, r=Vector3.zero, s=Vector3.one;
   if(n.limb!=null && gait!=null) {
    Vector3 withHips;Quaternion turn;
    // Limb parts skip the named animations and take position and rotation from the gait, so their
    // animation field is ignored here.
    Locomotion.Limb(gait,n.limb,stride,motion,root.y,attackSlide,Quaternion.Euler(attackTurn),out withHips,out turn);
    if(n.wheel) turn=Quaternion.AngleAxis(Locomotion.WheelAngle(gait,stride,Assets.Roster[index].speed),Vector3.right);
    // The part's offset from its role's joint is rotated by turn and then placed at the moved
    // joint position.
    n.transform.localPosition=withHips+turn*(n.origin-Assets.V(n.limb.role=="upper"?n.limb.hip:n.limb.role=="lower"?n.limb.knee:n.limb.foot));
    n.transform.localRotation=turn; n.transform.localScale=Vector3.one; continue;
   }
   switch(n.animation) {
    case "salute": r.z=Mathf.Sin(t*1.7f+n.phase)*12+threat*38; r.x=-threat*22; break;
    case "scroll": p.y+=Mathf.Sin(t*2+n.phase)*.025f; break;
    case "fan_yaw": r.y=index==37&&attackMode==0&&attackPhase>=2?SpecialAttackRules.SpinDegrees(attackTime):0; break;
    case "spinface": r.z=t*65+(index==37&&attackMode==0&&attackPhase>=2?SpecialAttackRules.SpinDegrees(attackTime):0); break;
    case "pop": p.y+=-.5f+threat*.6f; r.x=-threat*35; break;
    case "ventral": p.z+=Mathf.Sin(stride*4+n.phase)*.07f*motion; s.x=1+Mathf.Sin(stride*4+n.phase)*.07f*motion; break;
    case "tendril": r.x=Mathf.Sin(t*2+n.phase)*12; r.z=Mathf.Cos(t*1.4f+n.phase)*8; break;
    case "walk": r.x=Mathf.Sin(t*(5+motion*3)+n.phase)*motion*18; p.y+=Mathf.Abs(Mathf.Sin(t*6+n.phase))*.055f*motion; break;
    case "sway": r.z=m*(4+threat*7); r.x=Mathf.Sin(t*1.8f+n.phase)*3; break;
    case "breathe": s.y=1+m*.035f; break;
    case "pulse": s=Vector3.one*(1+Mathf.Sin(t*4+n.phase)*(.03f+threat*.06f)); break;
    case "flame": s.y=1+m*.18f; p.x+=Mathf.Sin(t*7+n.phase)*.035f; break;
    case "jaw": r.x=-threat*30+Mathf.Sin(t*3)*4; break;
    case "tongue": s.z=1+threat*.8f; r.x=m*7; break;
    case "pendulum": r.z=Mathf.Sin(t*3+n.phase)*(14+threat*32); p.x+=Mathf.Sin(t*3+n.phase)*.08f; break;
    case "head": r.y=m*8; r.x=-threat*18; break;
    case "wing": r.z=Mathf.Sin(t*7+n.phase)*(10+threat*20); break;
    case "ear": r.z=m*8+threat*15; break;
    case "spin": r.y=t*45+(index==37&&attackMode==0&&attackPhase>=2?SpecialAttackRules.SpinDegrees(attackTime):0); break;
    // orbit replaces the position outright with a 0.6-radius circle centered 1.35 up, turning the
    // part to follow the angle.
    case "orbit": float a=t*2+n.phase; p=new Vector3(Mathf.Cos(a)*.6f,1.35f+Mathf.Sin(a)*.6f,0); r.z=a*Mathf.Rad2Deg; break;
   }
   // Attack offsets stack on top of the idle motion only while an attack phase is active.
   if(attackPhase!=0) {
    if(n.animation=="jaw") r.x+=-tell*24+attack*38;
    if(n.animation=="tongue") s.z+=attack*1.5f;
    if(n.animation=="head") r.x+=tell*12-attack*22;
    if(n.animation=="salute"||n.animation=="pendulum") { r.x+=-tell*35+attack*60; r.z+=tell*20-attack*45; }
    if(n.animation=="breathe"||n.animation=="pulse") s=Vector3.Scale(s,attackGrow);
   }
   // An animation name matching no case leaves the part at its origin with no rotation and unit
   // scale.
   n.transform.localPosition=p; n.transform.localRotation=Quaternion.Euler(r); n.transform.localScale=s;
  }
 }
}
}
