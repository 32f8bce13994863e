/*
 * Adds simple primitive-shape models and floating text labels as children of every RtsUnit and
 * RtsBuilding in the scene, giving each one a look based on its team and its role or building
 * type. A single instance registers itself in a static property and, about once a second, scans
 * the scene for units and buildings. Each found object goes through a Decorate overload that
 * records a hash of its entity id in a set, so each object is built only once. The Decorate
 * overloads pick builders through a switch, and every builder ends in Part or Label to create the
 * actual child objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsUnitBuildingIdentityV18 : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// destroyed duplicate cannot clear the live instance.
        /// </summary>
        public static RtsUnitBuildingIdentityV18 Instance { get; private set; }
        /// <summary>
        /// nextScan holds the unscaled time at which the next scene scan may run. The two sets hold
        /// the id hashes of units and buildings that are already decorated. Nothing is ever removed
        /// from either set.
        /// </summary>
        private float nextScan; private readonly HashSet<int> units=new HashSet<int>(), buildings=new HashSet<int>();
        /// <summary>
        /// A second component only destroys itself, not its GameObject, and returns before it can
        /// replace Instance.
        /// </summary>
        void Awake(){ if(Instance!=null && Instance!=this){Destroy(this);return;} Instance=this;}
        void OnDestroy(){ if(Instance==this)Instance=null;}
        /// <summary>
        /// Uses unscaled time, so scans keep running while Time.timeScale is zero. For example, a
        /// scan at 10.3 s sets nextScan to 11.3 s, and every frame before that returns early. Every
        /// scan re-finds all units and buildings, and Decorate skips the ones already handled.
        /// </summary>
        void Update(){ if(Time.unscaledTime<nextScan)return; nextScan=Time.unscaledTime+1f; foreach(RtsUnit u in FindObjectsByType<RtsUnit>())Decorate(u); foreach(RtsBuilding b in FindObjectsByType<RtsBuilding>())Decorate(b);}
        /// <summary>
        /// When Add returns false the id hash is already in the set, so the unit keeps the model it
        /// was given earlier.
        /// </summary>
        void Decorate(RtsUnit u){ if(u==null)return; int id=u.GetEntityId().GetHashCode(); if(!units.Add(id))return;
            // Passing false keeps the local transform, so the root sits exactly at the unit's
            // origin and follows its rotation.
            GameObject r=new GameObject("V18 Full Unit Identity"); r.transform.SetParent(u.transform,false);
            // Player units get the blue tone. Every other team gets the red tone.
            Color team=u.Team==RtsTeam.Player?new Color(0.22f,.42f,.72f):new Color(.68f,.22f,.18f);
            // Builds the shared body for every role: a team-coloured capsule torso, a sphere head
            // at 1.88, and two dark cube legs at x = ±0.18.
            Part(r,PrimitiveType.Capsule,new Vector3(0,1.05f,0),new Vector3(.52f,.72f,.42f),team); Part(r,PrimitiveType.Sphere,new Vector3(0,1.88f,0),new Vector3(.48f,.48f,.48f),new Color(.78f,.61f,.43f)); Part(r,PrimitiveType.Cube,new Vector3(-.18f,.35f,0),new Vector3(.18f,.68f,.22f),new Color(.28f,.20f,.15f)); Part(r,PrimitiveType.Cube,new Vector3(.18f,.35f,0),new Vector3(.18f,.68f,.22f),new Color(.28f,.20f,.15f));
            // Roles that share a case get the same gear. Cavalry and SteppeLancer get both a horse
            // and a 2.1-long spear. Any role not listed falls to the sword.
            switch(u.Role){case RtsUnitRole.Worker:Tool(r,new Vector3(.55f,1.05f,0),new Vector3(.1f,1.25f,.1f),new Color(.45f,.28f,.12f));break;case RtsUnitRole.Archer:case RtsUnitRole.LongbowRanger:case RtsUnitRole.FemaleArcher:Bow(r);break;case RtsUnitRole.Crossbowman:Crossbow(r);break;case RtsUnitRole.Pikeman:case RtsUnitRole.FemalePikeman:Spear(r,1.9f);break;case RtsUnitRole.Cavalry:case RtsUnitRole.SteppeLancer:Horse(r);Spear(r,2.1f);break;case RtsUnitRole.Siege:SiegeFrame(r);break;case RtsUnitRole.Healer:Banner(r,new Color(.82f,.8f,.58f));break;case RtsUnitRole.RoyalGuard:Armor(r,new Color(.78f,.61f,.2f));Spear(r,1.7f);break;case RtsUnitRole.IronJuggernaut:Armor(r,new Color(.25f,.28f,.30f));break;default:Sword(r);break;}
            // The label shows the enum name of the role, placed above the head at a height of
            // 2.55.
            Label(r,u.Role.ToString(),new Vector3(0,2.55f,0));
        }
        void Decorate(RtsBuilding b){ if(b==null)return; int id=b.GetEntityId().GetHashCode(); if(!buildings.Add(id))return;
            // Player buildings use a lighter wood colour than all other teams. Only the cases that
            // pass this colour to Hall, and the default case, use it.
            GameObject r=new GameObject("V18 Building Identity"); r.transform.SetParent(b.transform,false); Color wood=b.Team==RtsTeam.Player?new Color(.70f,.52f,.28f):new Color(.56f,.42f,.30f);
            // Stronghold and TownCenter share the widest grand hall. SiegeWorkshop and Blacksmith
            // share the same workshop. Types that are not listed get a plain 4.5-wide hall.
            switch(b.Type){case RtsBuildingType.Stronghold:case RtsBuildingType.TownCenter:Hall(r,6.8f,wood,true);break;case RtsBuildingType.Barracks:Hall(r,5.2f,wood,false);Banner(r,new Color(.72f,.18f,.12f));break;case RtsBuildingType.Stable:Hall(r,5.4f,wood,false);Part(r,PrimitiveType.Cube,new Vector3(2.2f,.65f,0),new Vector3(1.4f,1.3f,3.2f),new Color(.43f,.29f,.16f));break;case RtsBuildingType.Farm:Farm(r);break;case RtsBuildingType.Market:Market(r);break;case RtsBuildingType.WatchTower:Tower(r);break;case RtsBuildingType.Gate:Gate(r);break;case RtsBuildingType.Wall:Part(r,PrimitiveType.Cube,new Vector3(0,1.1f,0),new Vector3(5.8f,2.2f,1.2f),new Color(.50f,.46f,.39f));break;case RtsBuildingType.RecruitmentHall:Hall(r,5.8f,new Color(.73f,.50f,.24f),true);Banner(r,new Color(.66f,.16f,.12f));break;case RtsBuildingType.Temple:Hall(r,5.4f,new Color(.75f,.58f,.30f),true);break;case RtsBuildingType.SiegeWorkshop:Workshop(r);break;case RtsBuildingType.Blacksmith:Workshop(r);break;case RtsBuildingType.Granary:Granary(r);break;case RtsBuildingType.LumberCamp:Camp(r,new Color(.38f,.25f,.13f));break;case RtsBuildingType.MiningCamp:Camp(r,new Color(.42f,.40f,.36f));break;default:Hall(r,4.5f,wood,false);break;}
            Label(r,BuildingName(b.Type),new Vector3(0,4.2f,0));
        }
        /// <summary>
        /// The roof is one unit wider and 0.8 deeper than the 4.2-deep body, and it is tilted 5°
        /// about z. Grand halls add two front pillars at x = ±0.34·w. For w = 6.8, that puts them
        /// at ±2.312, with z = −2.15 just in front of the body's face.
        /// </summary>
        void Hall(GameObject r,float w,Color c,bool grand){Part(r,PrimitiveType.Cube,new Vector3(0,1.2f,0),new Vector3(w,2.4f,4.2f),c); Part(r,PrimitiveType.Cube,new Vector3(0,2.65f,0),new Vector3(w+1,.42f,5),new Color(.35f,.16f,.09f)).transform.localRotation=Quaternion.Euler(0,0,5); if(grand){Part(r,PrimitiveType.Cylinder,new Vector3(-w*.34f,1.45f,-2.15f),new Vector3(.28f,2.8f,.28f),new Color(.62f,.18f,.12f));Part(r,PrimitiveType.Cylinder,new Vector3(w*.34f,1.45f,-2.15f),new Vector3(.28f,2.8f,.28f),new Color(.62f,.18f,.12f));}}
        /// <summary>
        /// Seven thin crop rows at x = i·0.55 for i from −3 to 3, spanning −1.65 to 1.65.
        /// </summary>
        void Farm(GameObject r){ for(int i=-3;i<=3;i++)Part(r,PrimitiveType.Cube,new Vector3(i*.55f,.18f,0),new Vector3(.12f,.36f,4.8f),new Color(.72f,.61f,.17f)); }
        void Market(GameObject r){Hall(r,4.8f,new Color(.67f,.48f,.27f),false);Part(r,PrimitiveType.Cube,new Vector3(0,1.5f,-2.5f),new Vector3(4.6f,.18f,1.8f),new Color(.65f,.18f,.14f));}
        void Tower(GameObject r){Part(r,PrimitiveType.Cube,new Vector3(0,2.1f,0),new Vector3(2.2f,4.2f,2.2f),new Color(.48f,.43f,.35f));Part(r,PrimitiveType.Cube,new Vector3(0,4.25f,0),new Vector3(3.1f,.45f,3.1f),new Color(.34f,.17f,.10f));}
        void Gate(GameObject r){Part(r,PrimitiveType.Cube,new Vector3(-2.2f,1.7f,0),new Vector3(1.3f,3.4f,2),new Color(.48f,.43f,.35f));Part(r,PrimitiveType.Cube,new Vector3(2.2f,1.7f,0),new Vector3(1.3f,3.4f,2),new Color(.48f,.43f,.35f));Part(r,PrimitiveType.Cube,new Vector3(0,3.3f,0),new Vector3(5.6f,.7f,2),new Color(.35f,.18f,.10f));}
        void Workshop(GameObject r){Hall(r,5.2f,new Color(.48f,.38f,.26f),false);Part(r,PrimitiveType.Cylinder,new Vector3(2.4f,.65f,-2),new Vector3(.75f,.28f,.75f),new Color(.25f,.25f,.24f));}
        /// <summary>
        /// Three silos at x = −1.6, 0 and 1.6.
        /// </summary>
        void Granary(GameObject r){for(int i=-1;i<=1;i++)Part(r,PrimitiveType.Cylinder,new Vector3(i*1.6f,1.1f,0),new Vector3(1.15f,2.2f,1.15f),new Color(.65f,.50f,.28f));}
        void Camp(GameObject r,Color c){Part(r,PrimitiveType.Cube,new Vector3(0,.8f,0),new Vector3(4.6f,1.6f,3.4f),c);Part(r,PrimitiveType.Cube,new Vector3(0,1.8f,0),new Vector3(5,.3f,3.8f),new Color(.30f,.17f,.10f));}
        void Horse(GameObject r){Part(r,PrimitiveType.Capsule,new Vector3(0,.72f,.25f),new Vector3(.72f,.55f,1.15f),new Color(.42f,.27f,.15f));}
        void Armor(GameObject r,Color c){Part(r,PrimitiveType.Cube,new Vector3(0,1.22f,-.05f),new Vector3(.68f,.85f,.48f),c);}
        void Sword(GameObject r){Tool(r,new Vector3(.55f,1.15f,0),new Vector3(.08f,1.3f,.08f),new Color(.68f,.70f,.70f));}
        void Spear(GameObject r,float h){Tool(r,new Vector3(.55f,1.2f,0),new Vector3(.08f,h,.08f),new Color(.48f,.30f,.14f));}
        void Bow(GameObject r){Part(r,PrimitiveType.Cylinder,new Vector3(.55f,1.2f,0),new Vector3(.07f,1.25f,.07f),new Color(.48f,.28f,.12f));}
        void Crossbow(GameObject r){Tool(r,new Vector3(.48f,1.2f,0),new Vector3(.8f,.08f,.08f),new Color(.42f,.27f,.13f));}
        void SiegeFrame(GameObject r){Part(r,PrimitiveType.Cube,new Vector3(0,.65f,.2f),new Vector3(1.5f,.8f,1.8f),new Color(.40f,.25f,.12f));}
        /// <summary>
        /// Places a pole on the left side of the unit and a thin flag near its top. Healers and
        /// some buildings reuse this.
        /// </summary>
        void Banner(GameObject r,Color c){Tool(r,new Vector3(-.8f,1.8f,0),new Vector3(.08f,2.7f,.08f),new Color(.35f,.22f,.12f));Part(r,PrimitiveType.Cube,new Vector3(-.35f,2.65f,0),new Vector3(.9f,.65f,.05f),c);}
        /// <summary>
        /// Always a cube. It only names the intent at the call sites.
        /// </summary>
        void Tool(GameObject r,Vector3 p,Vector3 s,Color c){Part(r,PrimitiveType.Cube,p,s,c);}
        /// <summary>
        /// CreatePrimitive attaches a collider, which is destroyed here so decorations add no
        /// physics shapes. Reading renderer.material gives each part its own material instance
        /// before it is coloured. Returns the object so callers can adjust it further, as Hall does
        /// with the roof rotation.
        /// </summary>
        GameObject Part(GameObject r,PrimitiveType type,Vector3 p,Vector3 s,Color c){GameObject o=GameObject.CreatePrimitive(type);o.transform.SetParent(r.transform,false);o.transform.localPosition=p;o.transform.localScale=s;Collider col=o.GetComponent<Collider>();if(col!=null)Destroy(col);o.GetComponent<Renderer>().material.color=c;return o;}
        /// <summary>
        /// Text is centred both by anchor and by alignment. A small characterSize with a large
        /// fontSize keeps the text sharp at world scale.
        /// </summary>
        void Label(GameObject r,string text,Vector3 p){GameObject o=new GameObject("Identity Label");o.transform.SetParent(r.transform,false);o.transform.localPosition=p;TextMesh m=o.AddComponent<TextMesh>();m.text=text;m.anchor=TextAnchor.MiddleCenter;m.alignment=TextAlignment.Center;m.fontSize=36;m.characterSize=.055f;m.color=Color.white;}
        /// <summary>
        /// Gives fixed display names to nine building types. Every other type falls back to its
        /// enum name.
        /// </summary>
        string BuildingName(RtsBuildingType t)=>t==RtsBuildingType.TownCenter?"Phủ Thành":t==RtsBuildingType.Stronghold?"Thành Trì":t==RtsBuildingType.Barracks?"Doanh Trại":t==RtsBuildingType.RecruitmentHall?"Chiêu Hiền Quán":t==RtsBuildingType.Granary?"Kho Lương":t==RtsBuildingType.Market?"Chợ":t==RtsBuildingType.Temple?"Miếu":t==RtsBuildingType.Stable?"Mã Trường":t==RtsBuildingType.SiegeWorkshop?"Công Thành Xưởng":t.ToString();
    }
}
