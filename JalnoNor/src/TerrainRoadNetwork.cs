/*
 * Keeps a set of roads laid over a heightfield terrain, and re-derives the terrain and the road
 * meshes from an unstamped copy of the heights each time the roads change. Rebuild turns each
 * usable road into a sampled curve and profiles it against that base. It then finds crossings,
 * applies stored user choices, stamps the roads into the field and builds or reuses per-road mesh
 * objects. Live edits queue a throttled rebuild from Update and defer the collider refresh.
 * BeginEdit and CommitEdit wrap changes in before/after snapshots that become undo steps, and
 * settings plus new-road defaults persist through PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class TerrainRoadNetwork:MonoBehaviour{
public TerrainBuilderField field;
public TerrainBuilderMesh terrainMesh;
public TerrainRoadDesign design;
public TerrainRoadLook look;
public PaintEngine paintEngine;
public List<TerrainRoad> roads=new List<TerrainRoad>();
public List<TerrainRoadCrossing> crossings=new List<TerrainRoadCrossing>();
public List<TerrainRoadCrossingChoice> choices=new List<TerrainRoadCrossingChoice>();
/// <summary>
/// Terrain heights without roads; each rebuild stamps roads from this into field, so direct edits
/// to field are lost unless passed through AbsorbSculpt.
/// </summary>
public float[] baseHeight;
public GameObject holder;
public GameObject roadsParent;
/// <summary>
/// Reset to {0,0,-1,-1} by Clear and whenever EnsureBase replaces the base, and handed to the
/// stamper on every rebuild.
/// </summary>
public int[] stampedRect=new int[]{0,0,-1,-1};
public bool pavementOn=true;
/// <summary>
/// While set, Update will not auto-commit a pending edit.
/// </summary>
public bool holdCommit;
/// <summary>
/// Only ever raised (CreateRoad increments, Restore takes the max), so an id handed out is not
/// issued again.
/// </summary>
public int nextId=1;
public TerrainRoadState defaults=new TerrainRoadState();
public List<TerrainRoadGeometry> geometry=new List<TerrainRoadGeometry>();
public int rebuilds;
public int lastRebuildMs;
public int lastStampCells;
public int bridgeTriangles;
public int pavementTriangles;
public int bridgeCount;
/// <summary>
/// Seconds of unscaled time between throttled live rebuilds.
/// </summary>
public float liveRebuildInterval=0.12f;
/// <summary>
/// Seconds of quiet after the last BeginEdit before Update commits the edit.
/// </summary>
public float editCommitDelay=0.6f;
public string lastProblem="";
public event Action OnRebuilt;
const string KeyPrefix="smp.terrain.road.";
string pendingLabel="Road";
TerrainRoadSnapshot pendingBefore;
float pendingTime;
bool rebuildQueued;
bool colliderStale;
float lastLiveRebuild=-10f;
readonly TerrainRoadMeshBuffer buf=new TerrainRoadMeshBuffer();
void Awake(){
LoadSettings();
}
public void LoadSettings(){
if(design==null)design=GetComponent<TerrainRoadDesign>();
if(design!=null){
design.terrainSizeMeters=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"size",design.terrainSizeMeters),0.001f,500000f);
design.maxGrade=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"grade",design.maxGrade),0.01f,0.15f);
// The stored "ver" gates keys added later: with no saved version it reads as 1, so cut values load
// only from ver 3 saves and reach/fill only from ver 2 or later; SaveSettings always writes 3.
bool cutOk=PlayerPrefs.GetInt(KeyPrefix+"ver",1)>=3;
if(cutOk)design.cutSlopeRun=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"cut",design.cutSlopeRun),0.05f,4f);
if(cutOk)design.cutRoughness=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"rough",design.cutRoughness),0f,6f);
design.clearance=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"clear",design.clearance),2f,12f);
design.sideSlopeRun=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"slope",design.sideSlopeRun),0.5f,8f);
bool widthOk=PlayerPrefs.GetInt(KeyPrefix+"ver",1)>=2;
if(widthOk)design.bankReach=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"reach",design.bankReach),2f,120f);
design.gutterDepth=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"gdepth",design.gutterDepth),0.1f,3f);
design.gutterBottom=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"gwidth",design.gutterBottom),0f,6f);
if(widthOk)design.maxFillHeight=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"fill",design.maxFillHeight),2f,40f);
// Seeds the default shoulder from the design, though a saved def.shoulder below still overrides
// it.
defaults.shoulder=design.defaultShoulder;
}
pavementOn=PlayerPrefs.GetInt(KeyPrefix+"pave",pavementOn?1:0)!=0;
defaults.lanes=Mathf.Clamp(PlayerPrefs.GetInt(KeyPrefix+"def.lanes",defaults.lanes),1,12);
defaults.kind=Mathf.Clamp(PlayerPrefs.GetInt(KeyPrefix+"def.kind",defaults.kind),0,4);
defaults.shoulder=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"def.shoulder",defaults.shoulder),0f,4f);
defaults.raise=Mathf.Clamp(PlayerPrefs.GetFloat(KeyPrefix+"def.raise",defaults.raise),-5f,40f);
defaults.edge=Mathf.Clamp(PlayerPrefs.GetInt(KeyPrefix+"def.edge",defaults.edge),0,2);
}
public void SaveSettings(){
if(design!=null){
PlayerPrefs.SetFloat(KeyPrefix+"size",design.terrainSizeMeters);
PlayerPrefs.SetFloat(KeyPrefix+"grade",design.maxGrade);
PlayerPrefs.SetFloat(KeyPrefix+"cut",design.cutSlopeRun);
PlayerPrefs.SetFloat(KeyPrefix+"rough",design.cutRoughness);
PlayerPrefs.SetFloat(KeyPrefix+"clear",design.clearance);
PlayerPrefs.SetFloat(KeyPrefix+"slope",design.sideSlopeRun);
PlayerPrefs.SetFloat(KeyPrefix+"reach",design.bankReach);
PlayerPrefs.SetFloat(KeyPrefix+"gdepth",design.gutterDepth);
PlayerPrefs.SetFloat(KeyPrefix+"gwidth",design.gutterBottom);
PlayerPrefs.SetFloat(KeyPrefix+"fill",design.maxFillHeight);
PlayerPrefs.SetInt(KeyPrefix+"ver",3);
}
PlayerPrefs.SetInt(KeyPrefix+"pave",pavementOn?1:0);
PlayerPrefs.SetInt(KeyPrefix+"def.lanes",defaults.lanes);
PlayerPrefs.SetInt(KeyPrefix+"def.kind",defaults.kind);
PlayerPrefs.SetFloat(KeyPrefix+"def.shoulder",defaults.shoulder);
PlayerPrefs.SetFloat(KeyPrefix+"def.raise",defaults.raise);
PlayerPrefs.SetInt(KeyPrefix+"def.edge",defaults.edge);
}
public bool HasTerrain(){
return terrainMesh!=null&&terrainMesh.IsAttached()&&field!=null&&field.HasField();
}
public bool HasRoads(){
return roads.Count>0;
}
public TerrainRoad FindRoad(int id){
for(int i=0;i<roads.Count;i++)if(roads[i]!=null&&roads[i].id==id)return roads[i];
return null;
}
/// <summary>
/// The id is consumed even if the road is later removed.
/// </summary>
public TerrainRoad CreateRoad(){
TerrainRoad r=MakeRoadObject(nextId++);
defaults.CopySettingsTo(r);
r.roadName="Road "+r.id;
r.gameObject.name=r.roadName;
roads.Add(r);
return r;
}
TerrainRoad MakeRoadObject(int id){
if(roadsParent==null){
roadsParent=new GameObject("Terrain Roads (data)");
roadsParent.transform.SetParent(transform,false);
}
GameObject go=new GameObject("Road "+id);
go.transform.SetParent(roadsParent.transform,false);
TerrainRoad r=go.AddComponent<TerrainRoad>();
r.id=id;
return r;
}
public void RemoveRoad(TerrainRoad r){
if(r==null)return;
roads.Remove(r);
// Drops crossing choices that name this road, so they cannot attach to a later road.
for(int i=choices.Count-1;i>=0;i--)if(choices[i].roadA==r.id||choices[i].roadB==r.id)choices.RemoveAt(i);
Destroy(r.gameObject);
}
public void Clear(){
CancelEdit();
for(int i=0;i<roads.Count;i++)if(roads[i]!=null)Destroy(roads[i].gameObject);
roads.Clear();
crossings.Clear();
choices.Clear();
for(int i=0;i<geometry.Count;i++)if(geometry[i]!=null)Destroy(geometry[i].gameObject);
geometry.Clear();
if(holder!=null)Destroy(holder);
holder=null;
baseHeight=null;
stampedRect[0]=0;stampedRect[1]=0;stampedRect[2]=-1;stampedRect[3]=-1;
rebuildQueued=false;
colliderStale=false;
holdCommit=false;
bridgeTriangles=0;
pavementTriangles=0;
bridgeCount=0;
}
public void EnsureBase(){
if(field==null||!field.HasField())return;
// Takes the current field as the base only when none exists or the grid size changed; otherwise
// the base is kept, because field already holds stamped roads.
if(baseHeight==null||baseHeight.Length!=field.height.Length){
baseHeight=field.Copy();
stampedRect[0]=0;stampedRect[1]=0;stampedRect[2]=-1;stampedRect[3]=-1;
}
}
public float[] CopyBase(){
if(baseHeight==null)return null;
float[] c=new float[baseHeight.Length];
Array.Copy(baseHeight,c,c.Length);
return c;
}
public void RestoreBase(float[] src){
if(src==null)return;
if(baseHeight==null||baseHeight.Length!=src.Length)baseHeight=new float[src.Length];
Array.Copy(src,baseHeight,src.Length);
}
/// <summary>
/// Adds the sculpt's change per cell to the base and then rebuilds, so the sculpt survives
/// re-stamping. Example: base 10, field before 12, field after 13 gives base 11. Returns false
/// without changes if any array size differs.
/// </summary>
public bool AbsorbSculpt(float[] before){
if(baseHeight==null||before==null||field==null||!field.HasField())return false;
if(before.Length!=baseHeight.Length||field.height.Length!=baseHeight.Length)return false;
float[] h=field.height;
for(int i=0;i<h.Length;i++)baseHeight[i]+=h[i]-before[i];
Rebuild(true);
return true;
}
public void FillBase(float v){
if(baseHeight==null)return;
for(int i=0;i<baseHeight.Length;i++)baseHeight[i]=v;
Rebuild(true);
}
/// <summary>
/// A non-live request rebuilds at once in final mode; a live one only sets a flag for Update.
/// </summary>
public void RequestRebuild(bool live){
if(!live){
rebuildQueued=false;
Rebuild(true);
return;
}
rebuildQueued=true;
}
void Update(){
float now=Time.unscaledTime;
// Queued requests coalesce: any number of calls within 0.12 s produce one non-final rebuild.
if(rebuildQueued&&now-lastLiveRebuild>=liveRebuildInterval){
rebuildQueued=false;
lastLiveRebuild=now;
Rebuild(false);
}
// The costly collider refresh waits until no rebuild is queued, the pointer is released and 0.3 s
// have passed since the last live rebuild.
if(colliderStale&&!rebuildQueued&&!PointerInput.IsPressed()&&now-lastLiveRebuild>0.3f){
colliderStale=false;
if(HasTerrain())terrainMesh.RefreshCollider();
}
// Commits after editCommitDelay of no new BeginEdit, with the pointer up and commits not held.
if(pendingBefore!=null&&!holdCommit&&now-pendingTime>editCommitDelay&&!PointerInput.IsPressed())CommitEdit();
}
public bool Rebuild(bool final){
lastProblem="";
if(!HasTerrain()){
lastProblem="no terrain";return false;
}
if(design==null){
lastProblem="no design";return false;
}
Stopwatch sw=Stopwatch.StartNew();
TerrainRoadSpace sp=TerrainRoadSpace.Make(field,terrainMesh,design.terrainSizeMeters);
if(sp==null){
lastProblem="no space";return false;
}
EnsureBase();
// Curve sample step follows cell size. Example: cellMeters 1 and sampleSpacing 0.5 give 0.75,
// inside [0.2, 1]; the upper bound is never below 0.25.
float step=Mathf.Clamp(sp.cellMeters*0.75f,0.2f,Mathf.Max(0.25f,design.sampleSpacing*2f));
List<TerrainRoad> live=new List<TerrainRoad>();
for(int i=0;i<roads.Count;i++){
TerrainRoad r=roads[i];
if(r==null)continue;
// Roads that are not usable, or whose curve is not usable, get a null curve and zero length and
// are left out of every later stage.
r.curve=r.Usable()?TerrainRoadCurve.Build(r.points,r.closed,step):null;
if(r.curve!=null&&!r.curve.Usable())r.curve=null;
r.curveRevision=r.revision;
r.lengthMeters=r.curve!=null?r.curve.length:0f;
r.bridgeRuns=0;
r.bridgeMeters=0f;
if(r.curve!=null)live.Add(r);
}
// Order matters: stored choices are applied to the freshly found crossings before AutoMode and
// ApplyCrossings run on them, and stamping comes last so it sees final profiles.
for(int i=0;i<live.Count;i++)TerrainRoadProfiler.BaseProfile(live[i],sp,baseHeight,design);
crossings=TerrainRoadCrossingFinder.Find(live,design);
ApplyChoices();
for(int i=0;i<crossings.Count;i++)TerrainRoadProfiler.AutoMode(crossings[i],design);
TerrainRoadProfiler.ApplyCrossings(crossings,design);
TerrainRoadProfiler.MarkStructure(live,crossings,design,sp,baseHeight);
TerrainRoadCrossingFinder.MarkPavement(crossings,design);
lastStampCells=TerrainRoadStamper.Stamp(live,sp,baseHeight,field,design,pavementOn,stampedRect);
terrainMesh.PushDirty();
// A final rebuild refreshes the collider now; a live one marks it stale for Update to refresh
// later.
if(final){
terrainMesh.RefreshCollider();
colliderStale=false;
}else{
colliderStale=true;
}
BuildGeometry(sp,live);
// Records each road's lowest and highest curve z after all profiling.
for(int i=0;i<live.Count;i++){
TerrainRoadCurve c=live[i].curve;
float lo=float.MaxValue;
float hi=float.MinValue;
for(int k=0;k<c.Count;k++){
lo=Mathf.Min(lo,c.z[k]);
hi=Mathf.Max(hi,c.z[k]);
}
live[i].lowestZ=lo;
live[i].highestZ=hi;
}
rebuilds++;
lastRebuildMs=(int)sw.ElapsedMilliseconds;
if(OnRebuilt!=null)OnRebuilt();
return true;
}
/// <summary>
/// Matches each non-junction crossing to the nearest stored choice with the same roadA/roadB ids,
/// in that order, within 25 plan units (compared squared, 625). The choice's point then moves to
/// the crossing's point so it keeps tracking as roads shift.
/// </summary>
void ApplyChoices(){
for(int i=0;i<crossings.Count;i++){
TerrainRoadCrossing x=crossings[i];
if(x.junction)continue;
TerrainRoadCrossingChoice match=null;
float best=25f*25f;
for(int c=0;c<choices.Count;c++){
TerrainRoadCrossingChoice ch=choices[c];
if(ch.roadA!=x.roadA.id||ch.roadB!=x.roadB.id)continue;
float d=(ch.point-x.point).sqrMagnitude;
if(d<best){
best=d;
match=ch;
}
}
if(match!=null){
x.mode=match.mode;
x.chosen=true;
match.point=x.point;
}
}
}
/// <summary>
/// Recreates the holder, and drops all cached geometry, if it is missing or the terrain root
/// changed; the scale is set on every call.
/// </summary>
void EnsureHolder(TerrainRoadSpace sp){
Transform p=terrainMesh.root.transform;
if(holder==null||holder.transform.parent!=p){
if(holder!=null)Destroy(holder);
for(int i=0;i<geometry.Count;i++)if(geometry[i]!=null)Destroy(geometry[i].gameObject);
geometry.Clear();
holder=new GameObject("Roads");
holder.transform.SetParent(p,false);
holder.transform.localPosition=Vector3.zero;
holder.transform.localRotation=Quaternion.identity;
}
holder.transform.localScale=sp.HolderScale();
}
/// <summary>
/// Cached meshes are keyed by kind code and road id (0 pavement, 1 bridge, 2 ballast, 3 ties, 4
/// rails, 5 median, 6 water). A renamed road renames its objects, and every returned entry is
/// recorded in used for the sweep.
/// </summary>
TerrainRoadGeometry GetGeometry(int kind,TerrainRoad r,string name,Material mat,List<TerrainRoadGeometry> used){
for(int i=0;i<geometry.Count;i++){
TerrainRoadGeometry g=geometry[i];
if(g==null||g.kind!=kind||g.roadId!=r.id)continue;
if(g.gameObject.name!=name){
g.gameObject.name=name;
if(g.mesh!=null)g.mesh.name=name;
}
used.Add(g);
return g;
}
TerrainRoadGeometry n=TerrainRoadGeometry.Create(holder.transform,name,kind,r.id,mat);
geometry.Add(n);
used.Add(n);
return n;
}
/// <summary>
/// Each road gets at most one of water, rail or pavement meshes, and then a bridge pass; water and
/// rail triangles also count toward pavementTriangles.
/// </summary>
void BuildGeometry(TerrainRoadSpace sp,List<TerrainRoad> live){
EnsureHolder(sp);
List<TerrainRoadGeometry> used=new List<TerrainRoadGeometry>();
bridgeTriangles=0;
pavementTriangles=0;
bridgeCount=0;
for(int i=0;i<live.Count;i++){
TerrainRoad r=live[i];
if(r.IsWater()){
buf.Clear();
TerrainRoadWaterBuilder.Build(r,design,buf,buf.colors);
Material wm=look!=null?look.WaterMaterial():null;
TerrainRoadGeometry wg=GetGeometry(6,r,r.roadName+" Water",wm,used);
wg.SetFrom(buf,wm);
pavementTriangles+=wg.triangleCount;
}else if(r.IsRail()){
// Rails use three new buffers because all three meshes are filled in one builder call.
TerrainRoadMeshBuffer ball=new TerrainRoadMeshBuffer();
TerrainRoadMeshBuffer ties=new TerrainRoadMeshBuffer();
TerrainRoadMeshBuffer rails=new TerrainRoadMeshBuffer();
TerrainRailBuilder.Build(r,design,ball,ties,rails);
Material bm=look!=null?look.BallastMaterial():null;
Material tm=look!=null?look.TieMaterial():null;
Material rm=look!=null?look.RailMaterial():null;
GetGeometry(2,r,r.roadName+" Ballast",bm,used).SetFrom(ball,bm);
GetGeometry(3,r,r.roadName+" Ties",tm,used).SetFrom(ties,tm);
GetGeometry(4,r,r.roadName+" Rails",rm,used).SetFrom(rails,rm);
pavementTriangles+=ball.TriangleCount+ties.TriangleCount+rails.TriangleCount;
}else if(pavementOn){
buf.Clear();
TerrainRoadPavementBuilder.Build(r,design,buf);
Material pm=look!=null?look.AsphaltMaterial(r):null;
TerrainRoadGeometry g=GetGeometry(0,r,r.roadName+" Pavement",pm,used);
g.SetFrom(buf,pm);
pavementTriangles+=g.triangleCount;
// Medians exist only for divided roads when pavement is on.
if(r.IsDivided()){
buf.Clear();
TerrainRoadMedianBuilder.Build(r,design,buf);
Material cm=look!=null?look.ConcreteMaterial():null;
GetGeometry(5,r,r.roadName+" Median",cm,used).SetFrom(buf,cm);
}
}
buf.Clear();
buf.uvScale=0.25f;
// Every live road runs the bridge pass; a mesh is kept only if it produced triangles, and runs
// adds to bridgeCount.
int runs=TerrainRoadBridgeBuilder.Build(r,live,sp,baseHeight,design,buf,pavementOn);
if(buf.TriangleCount>0){
Material cm=look!=null?look.ConcreteMaterial():null;
TerrainRoadGeometry g=GetGeometry(1,r,r.roadName+" Bridge",cm,used);
g.SetFrom(buf,cm);
bridgeTriangles+=g.triangleCount;
bridgeCount+=runs;
}
}
// Destroys cached meshes not used this pass, such as those of removed roads or kinds no longer
// built.
for(int i=geometry.Count-1;i>=0;i--){
TerrainRoadGeometry g=geometry[i];
if(g==null){
geometry.RemoveAt(i);
continue;
}
if(!used.Contains(g)){
Destroy(g.gameObject);
geometry.RemoveAt(i);
}
}
}
public List<TerrainRoadGeometry> ShowingGeometry(){
List<TerrainRoadGeometry> r=new List<TerrainRoadGeometry>();
for(int i=0;i<geometry.Count;i++)if(geometry[i]!=null&&geometry[i].HasGeometry())r.Add(geometry[i]);
return r;
}
/// <summary>
/// Scales road points and stored choice points together so choices still match their crossings; it
/// marks roads changed but does not rebuild.
/// </summary>
public void ScalePlan(float f){
if(f<=0f||Mathf.Approximately(f,1f))return;
for(int i=0;i<roads.Count;i++){
TerrainRoad r=roads[i];
if(r==null)continue;
for(int p=0;p<r.points.Count;p++)r.points[p]*=f;
r.Touch();
}
for(int i=0;i<choices.Count;i++)choices[i].point*=f;
}
/// <summary>
/// Replaces choices for the same road pair within 25 units, then rebuilds and commits, so the mode
/// change is one undo step.
/// </summary>
public void SetCrossingMode(TerrainRoadCrossing c,int mode){
if(c==null||c.junction||c.roadA==null||c.roadB==null)return;
BeginEdit("Road crossing");
for(int i=choices.Count-1;i>=0;i--){
TerrainRoadCrossingChoice ch=choices[i];
if(ch.roadA!=c.roadA.id||ch.roadB!=c.roadB.id)continue;
if((ch.point-c.point).sqrMagnitude<25f*25f)choices.RemoveAt(i);
}
TerrainRoadCrossingChoice n=new TerrainRoadCrossingChoice();
n.roadA=c.roadA.id;
n.roadB=c.roadB.id;
n.point=c.point;
n.mode=Mathf.Clamp(mode,0,2);
choices.Add(n);
Rebuild(true);
CommitEdit();
}
/// <summary>
/// Unlike SetCrossingMode, this removes every choice for the pair regardless of distance, and
/// neither rebuilds nor records undo.
/// </summary>
public void SetCrossingModeQuiet(TerrainRoadCrossing c,int mode){
if(c==null||c.junction||c.roadA==null||c.roadB==null)return;
for(int i=choices.Count-1;i>=0;i--){
TerrainRoadCrossingChoice ch=choices[i];
if(ch.roadA!=c.roadA.id||ch.roadB!=c.roadB.id)continue;
choices.RemoveAt(i);
}
TerrainRoadCrossingChoice n=new TerrainRoadCrossingChoice();
n.roadA=c.roadA.id;
n.roadB=c.roadB.id;
n.point=c.point;
n.mode=Mathf.Clamp(mode,0,2);
choices.Add(n);
}
public TerrainRoadCrossing CrossingNear(Vector2 plan,float within){
TerrainRoadCrossing res=null;
// Only crossings strictly closer than within are found; the nearest wins.
float best=within*within;
for(int i=0;i<crossings.Count;i++){
float d=(crossings[i].point-plan).sqrMagnitude;
if(d<best){
best=d;
res=crossings[i];
}
}
return res;
}
/// <summary>
/// Stores road states, cloned choices and nextId, the whole state Restore rebuilds.
/// </summary>
public TerrainRoadSnapshot Capture(){
TerrainRoadSnapshot s=new TerrainRoadSnapshot();
for(int i=0;i<roads.Count;i++)if(roads[i]!=null)s.roads.Add(TerrainRoadState.From(roads[i]));
for(int i=0;i<choices.Count;i++)s.choices.Add(choices[i].Clone());
s.nextId=nextId;
return s;
}
/// <summary>
/// Reuses road objects by id, creates any missing and destroys those absent from the snapshot, so
/// references to surviving roads stay valid.
/// </summary>
public void Restore(TerrainRoadSnapshot s){
if(s==null)return;
Dictionary<int,TerrainRoad> keep=new Dictionary<int,TerrainRoad>();
for(int i=0;i<roads.Count;i++)if(roads[i]!=null)keep[roads[i].id]=roads[i];
List<TerrainRoad> next=new List<TerrainRoad>();
for(int i=0;i<s.roads.Count;i++){
TerrainRoadState st=s.roads[i];
TerrainRoad r;
if(!keep.TryGetValue(st.id,out r)||r==null)r=MakeRoadObject(st.id);
else keep.Remove(st.id);
st.ApplyTo(r);
r.gameObject.name=r.roadName;
next.Add(r);
}
foreach(KeyValuePair<int,TerrainRoad> pair in keep)if(pair.Value!=null)Destroy(pair.Value.gameObject);
roads=next;
choices.Clear();
for(int i=0;i<s.choices.Count;i++)choices.Add(s.choices[i].Clone());
// Taking the max keeps ids issued after the snapshot from being reissued.
nextId=Mathf.Max(nextId,s.nextId);
if(HasTerrain())Rebuild(true);
}
/// <summary>
/// Only the first call of an edit captures the before state; later calls just restart the commit
/// timer, so a drag becomes one undo step.
/// </summary>
public void BeginEdit(string label){
if(pendingBefore==null){
pendingBefore=Capture();
pendingLabel=string.IsNullOrEmpty(label)?"Road":label;
}
pendingTime=Time.unscaledTime;
}
public bool EditPending(){
return pendingBefore!=null;
}
/// <summary>
/// Pairs the stored before snapshot with a fresh after snapshot; without an undo journal the edit
/// is simply dropped.
/// </summary>
public void CommitEdit(){
if(pendingBefore==null)return;
TerrainRoadSnapshot b=pendingBefore;
TerrainRoadSnapshot a=Capture();
pendingBefore=null;
if(paintEngine==null||paintEngine.undoJournal==null)return;
TerrainRoadNetwork self=this;
// Undo and redo restore only while the network still exists and has terrain.
paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(pendingLabel,
delegate{if(self!=null&&self.HasTerrain())self.Restore(b);},
delegate{if(self!=null&&self.HasTerrain())self.Restore(a);}));
}
/// <summary>
/// Discards the before snapshot without restoring it; the current roads stay as they are.
/// </summary>
public void CancelEdit(){
pendingBefore=null;
}
}
