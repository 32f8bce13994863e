/*
 * Swaps a root's older camp or Jingzhou presentation component for the newer one, and draws a
 * world-space status display for a field camp. The camp component reads its sibling camp marker
 * and the camp controller singleton. It builds halo discs, four corner masts with lamps and
 * pennants, three text labels and HP and capture bars. It then refreshes them on a throttled
 * timer, faces the labels toward the main camera and animates the halo and crown each frame.
 */
using UnityEngine;
namespace RtsPrototype { public static class RtsSpecialArchitecturePresentationV11 { public static void EnsureCamp(Transform root){ if(root==null)return; var old=root.GetComponent<RtsCampPresentationV10>();if(old)Object.Destroy(old);if(root.GetComponent<RtsCampPresentationV11>()==null)root.gameObject.AddComponent<RtsCampPresentationV11>(); } public static void EnsureJingzhou(Transform root){ if(root==null)return;var old=root.GetComponent<RtsJingzhouPresentationV10>();if(old)Object.Destroy(old);if(root.GetComponent<RtsJingzhouPresentationV11>()==null)root.gameObject.AddComponent<RtsJingzhouPresentationV11>(); } }
 /// <summary>
 /// The pennants array is filled by Build; nextRefresh starts at zero, so the first LateUpdate
 /// refreshes at once.
 /// </summary>
 public sealed class RtsCampPresentationV11:MonoBehaviour{ RtsCentralFieldCampMarkerV84 marker;TextMesh title,subtitle,badge;Transform hpFill,captureFill,ringOuter,ringInner,crown;Renderer outerRenderer,innerRenderer;readonly Renderer[] pennants=new Renderer[4];float nextRefresh;string lastOwner=string.Empty;bool hovered;
/// <summary>
/// Build must run before Refresh, since Refresh writes into the renderers, texts and bars that
/// Build creates.
/// </summary>
void Awake(){marker=GetComponent<RtsCentralFieldCampMarkerV84>();Build();Refresh(true);} void OnMouseEnter(){hovered=true;}void OnMouseExit(){hovered=false;}
/// <summary>
/// Unscaled time keeps the refresh (about 8 per second) and animation running while timeScale is
/// zero. The idle pulse is 1±0.018 at 3.2 rad/s and the hovered pulse 1±0.055 at 7.5 rad/s, so a
/// hovered halo peaks near 18.6×1.055≈19.6; the crown turns 12 degrees per second.
/// </summary>
void LateUpdate(){if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+.12f;Refresh(false);}Billboard(title?.transform);Billboard(subtitle?.transform);Billboard(badge?.transform);float pulse=1f+(hovered?.055f:.018f)*Mathf.Sin(Time.unscaledTime*(hovered?7.5f:3.2f));if(ringOuter)ringOuter.localScale=new Vector3(18.6f*pulse,.035f,18.6f*pulse);if(crown)crown.localRotation=Quaternion.Euler(0,Time.unscaledTime*12,0);}
/// <summary>
/// The inner disc sits slightly above the outer one. The crown is an empty transform that
/// LateUpdate only rotates.
/// </summary>
void Build(){ringOuter=CreateDisc("V11 Camp Outer Halo",18.6f,.09f,out outerRenderer);ringInner=CreateDisc("V11 Camp Inner Halo",15.4f,.115f,out innerRenderer);crown=new GameObject("V11 Camp Strategic Crown").transform;crown.SetParent(transform,false);crown.localPosition=new Vector3(0,8.8f,0);
 // Angles are 45°, 135°, 225° and 315°, so masts stand on the diagonals; i=0 gives (9.55, 0,
 // 9.55). A unit cylinder is 2 high, so y-scale 5.1 centred at 5.1 puts its base at ground level.
 for(int i=0;i<4;i++){float a=i*Mathf.PI*.5f+Mathf.PI*.25f;Vector3 p=new Vector3(Mathf.Cos(a)*13.5f,0,Mathf.Sin(a)*13.5f);var mast=GameObject.CreatePrimitive(PrimitiveType.Cylinder);mast.name="V11 Camp Mast";mast.transform.SetParent(transform,false);mast.transform.localPosition=p+new Vector3(0,5.1f,0);mast.transform.localScale=new Vector3(.22f,5.1f,.22f);KillCollider(mast);var lamp=GameObject.CreatePrimitive(PrimitiveType.Sphere);lamp.name="V11 Camp Signal Lamp";lamp.transform.SetParent(mast.transform,false);lamp.transform.localPosition=new Vector3(0,.94f,0);lamp.transform.localScale=Vector3.one*.72f;KillCollider(lamp);var pen=GameObject.CreatePrimitive(PrimitiveType.Cube);pen.name="V11 Camp Pennant";pen.transform.SetParent(mast.transform,false);pen.transform.localPosition=new Vector3(1.25f,.62f,0);pen.transform.localScale=new Vector3(2.35f,.82f,.08f);KillCollider(pen);pennants[i]=pen.GetComponent<Renderer>();}
 // The bar width 10.2 must match the full width passed to SetBar in Refresh.
 title=CreateText("V11 Camp Title",new Vector3(0,16.6f,0),1.7f,34);subtitle=CreateText("V11 Camp Subtitle",new Vector3(0,14.35f,0),.94f,28);badge=CreateText("V11 Camp Badge",new Vector3(0,12.75f,0),.78f,26);hpFill=CreateBar("V11 Camp HP",new Vector3(0,11.65f,0),10.2f,.22f);captureFill=CreateBar("V11 Camp Capture",new Vector3(0,11.05f,0),10.2f,.14f);}
/// <summary>
/// A blank owner code counts as "neutral", and owners compare case-insensitively, so only a real
/// owner change recolours. With no controller, HP reads 0 and payout -1.
/// </summary>
void Refresh(bool force){if(marker==null)marker=GetComponent<RtsCentralFieldCampMarkerV84>();if(marker==null)return;string owner=string.IsNullOrWhiteSpace(marker.OwnerCode)?"neutral":marker.OwnerCode;Color col=OwnerColor(owner);if(force||!string.Equals(owner,lastOwner,System.StringComparison.OrdinalIgnoreCase)){if(outerRenderer)outerRenderer.material.color=new Color(col.r,col.g,col.b,.78f);if(innerRenderer)innerRenderer.material.color=new Color(col.r,col.g,col.b,.34f);foreach(var r in pennants)if(r)r.material.color=col;if(title)title.color=col;lastOwner=owner;}bool mine=marker.IsPlayerOwned;bool neutral=string.Equals(owner,"neutral",System.StringComparison.OrdinalIgnoreCase);string side=neutral?"TRUNG LẬP":mine?"CỦA BẠN":FactionVisualRegistry.ShortName(owner);float hp=RtsCentralFieldCampControllerV75.Instance?.GetCampHealth01(marker.CampIndex)??0;float cap=Mathf.Clamp01(marker.CaptureProgress01);float payout=RtsCentralFieldCampControllerV75.Instance?.GetCampNextPayoutSeconds(marker.CampIndex)??-1;
 // The capture part is appended only above 0.001. Payout minutes round up, so 61 s shows 2; a
 // negative payout shows the plain controlled badge.
 if(title)title.text=string.Format("DOANH TRẠI {0}  •  {1}",marker.CampIndex,side);if(subtitle)subtitle.text=string.Format("{0}  •  HP {1:0}%",marker.ContextAction,hp*100f)+(cap>.001f?string.Format("  •  CHIẾM {0:0}%",cap*100f):string.Empty);if(badge)badge.text=mine?(payout>=0?string.Format("★ TIẾP TẾ +100 VÀNG / +100 BẠC  •  {0} PHÚT",Mathf.CeilToInt(payout/60f)):"★ ĐÃ KIỂM SOÁT"):neutral?"◇ MỤC TIÊU CHIẾM ĐÓNG":"⚔ MỤC TIÊU CƯỚP ĐOẠT";
 // The capture bar is hidden at zero progress but still resized, so it shows the right width when
 // it reappears.
 SetBar(hpFill,hp,new Color(.25f,.9f,.38f,1),10.2f);if(captureFill)captureFill.gameObject.SetActive(cap>.001f);SetBar(captureFill,cap,new Color(.98f,.73f,.12f,1),10.2f);}
/// <summary>
/// The value scales a unit-diameter cylinder, so the disc spans that many units across.
/// </summary>
Transform CreateDisc(string n,float radius,float y,out Renderer rr){var g=GameObject.CreatePrimitive(PrimitiveType.Cylinder);g.name=n;g.transform.SetParent(transform,false);g.transform.localPosition=new Vector3(0,y,0);g.transform.localScale=new Vector3(radius,.035f,radius);KillCollider(g);rr=g.GetComponent<Renderer>();return g.transform;}
/// <summary>
/// The label shows its own name until the first Refresh overwrites it.
/// </summary>
TextMesh CreateText(string n,Vector3 p,float size,int font){var o=new GameObject(n);o.transform.SetParent(transform,false);o.transform.localPosition=p;var t=o.AddComponent<TextMesh>();t.anchor=TextAnchor.MiddleCenter;t.alignment=TextAlignment.Center;t.characterSize=size;t.fontSize=font;t.text=n;return t;}
/// <summary>
/// The fill is shorter and sits 0.03 toward local −z, so a dark border of background stays visible;
/// SetBar sets its colour.
/// </summary>
Transform CreateBar(string n,Vector3 p,float w,float h){var bg=GameObject.CreatePrimitive(PrimitiveType.Cube);bg.name=n+" Background";bg.transform.SetParent(transform,false);bg.transform.localPosition=p;bg.transform.localScale=new Vector3(w,h,.22f);KillCollider(bg);bg.GetComponent<Renderer>().material.color=new Color(.025f,.025f,.025f,.92f);var fill=GameObject.CreatePrimitive(PrimitiveType.Cube);fill.name=n+" Fill";fill.transform.SetParent(transform,false);fill.transform.localPosition=p+new Vector3(0,0,-.03f);fill.transform.localScale=new Vector3(w,h*.72f,.18f);KillCollider(fill);return fill.transform;}
/// <summary>
/// The bar is left-anchored with a minimum width of 0.01: v=0.5 and full=10.2 give width 5.1 at
/// x=−2.55, so the left edge stays at −5.1.
/// </summary>
static void SetBar(Transform f,float v,Color c,float full){if(f==null)return;v=Mathf.Clamp01(v);Vector3 s=f.localScale;f.localScale=new Vector3(Mathf.Max(.01f,full*v),s.y,s.z);f.localPosition=new Vector3(-full*.5f+f.localScale.x*.5f,f.localPosition.y,f.localPosition.z);var r=f.GetComponent<Renderer>();if(r)r.material.color=c;}
static Color OwnerColor(string o){if(string.IsNullOrWhiteSpace(o)||string.Equals(o,"neutral",System.StringComparison.OrdinalIgnoreCase))return new Color(.84f,.7f,.32f,1);return FactionVisualRegistry.ColorFor(o);}
/// <summary>
/// Only the horizontal camera forward is used, which keeps text upright; when looking straight
/// down, the rotation is left unchanged.
/// </summary>
static void Billboard(Transform t){if(t==null||Camera.main==null)return;Vector3 f=Camera.main.transform.forward;f.y=0;if(f.sqrMagnitude>.001f)t.rotation=Quaternion.LookRotation(f.normalized,Vector3.up);}
/// <summary>
/// Decorative primitives lose their colliders so they don't block mouse or physics queries; Destroy
/// takes effect at end of frame.
/// </summary>
static void KillCollider(GameObject g){var c=g?.GetComponent<Collider>();if(c)Object.Destroy(c);}}
}
