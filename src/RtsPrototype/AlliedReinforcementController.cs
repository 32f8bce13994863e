/*
 * Runs allied reinforcement detachments that appear while a faction holds a joint war commitment.
 * Every five seconds CheckCommitments reads FactionDiplomacyController and spawns or withdraws one
 * detachment per faction code. Every frame each active detachment moves toward an objective,
 * drains supply and morale, and earns contribution near that objective. Withdraw is the single
 * path that destroys a detachment and clears its diplomatic commitment, and it is reached from
 * CheckCommitments, TickDetachment and the OnGUI retreat button. The active and contribution
 * dictionaries, keyed case-insensitively by faction, are the state these paths share.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class AlliedReinforcementController : MonoBehaviour
    {
        public static AlliedReinforcementController Instance { get; private set; }
        /// <summary>
        /// At most one detachment per faction; presence of a key is what CheckCommitments tests
        /// before spawning or withdrawing.
        /// </summary>
        readonly Dictionary<string, Detachment> active = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Accumulated score per faction, capped at 100. Entries are never removed, so a faction's
        /// score persists after its detachment withdraws.
        /// </summary>
        readonly Dictionary<string, float> contribution = new(System.StringComparer.OrdinalIgnoreCase);

        class Detachment
        {
            /// <summary>
            /// Parent of the soldiers, commander and banner, so destroying it in Withdraw removes
            /// all of them at once.
            /// </summary>
            public GameObject root;
            public readonly List<GameObject> soldiers=new();
            public string faction = "";
            public string targetFaction="";
            /// <summary>
            /// Time.time at which TickDetachment next re-picks the objective and checks the
            /// withdrawal thresholds; zero makes the first tick do so immediately.
            /// </summary>
            public float nextThink;
            public Vector3 objective;
            public float morale=100f;
            public float supply=100f;
            public GameObject banner;
            public GameObject commander;
            public string commanderName="";
        }

        float nextCheck;
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        public float GetContribution(string faction) => contribution.TryGetValue(faction, out float v) ? v : 0f;

        void Update()
        {
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 5f;
                CheckCommitments();
            }
            // Iterates a copy because TickDetachment can remove entries through Withdraw or the
            // destroyed-root check.
            foreach (var d in active.Values.ToArray()) TickDetachment(d);
        }

        void CheckCommitments()
        {
            var diplomacy = FactionDiplomacyController.Instance;
            if (diplomacy == null) return;
            string target = diplomacy.CurrentWarTargetCode();
            foreach (string faction in new[] { "wei", "shu", "wu" })
            {
                bool committed = diplomacy.HasJointWarCommitment(faction);
                // Spawns only when there is a war target, the faction is not the target itself,
                // and it has no detachment yet; the else branch withdraws once the commitment or
                // the target disappears.
                if (committed && !string.IsNullOrEmpty(target) && faction != target && !active.ContainsKey(faction))
                    SpawnDetachment(faction, target);
                else if ((!committed || string.IsNullOrEmpty(target)) && active.ContainsKey(faction))
                    Withdraw(faction, "Hiệp đồng tác chiến kết thúc");
            }
        }

        void SpawnDetachment(string faction, string target)
        {
            Vector3 entry=FindEntryPoint(faction);
            // The objective is fixed at spawn and then refreshed every three seconds by
            // TickDetachment.
            var d=new Detachment{faction=faction,targetFaction=target,root=new GameObject("Allied Detachment "+faction.ToUpperInvariant()),objective=FindObjective()};
            d.root.transform.position=entry;
            d.root.AddComponent<FactionIdentity>().SetFaction(faction);
            Color color=FactionColor(faction);
            d.commanderName=CommanderName(faction);
            d.banner=CreateBanner(d.root.transform,entry,faction,color);
            d.commander=GameObject.CreatePrimitive(PrimitiveType.Capsule);
            d.commander.name=faction.ToUpperInvariant()+" Danh Tướng • "+d.commanderName;
            d.commander.transform.SetParent(d.root.transform);
            // The commander stands 2 units behind the entry point on z, in front of the banner at
            // -3.2.
            d.commander.transform.position=entry+new Vector3(0f,0f,-2f);
            d.commander.transform.localScale=new Vector3(0.9f,1.2f,0.9f);
            var rr=d.commander.GetComponent<Renderer>();
            if(rr!=null) rr.material.color=Color.Lerp(color,Color.white,0.2f);
            var cc=d.commander.GetComponent<Collider>();
            // Trigger colliders keep the primitives from physically pushing each other or blocking
            // units.
            if(cc!=null) cc.isTrigger=true;
            var cbattle=d.commander.AddComponent<FactionBattleAgent>();
            cbattle.SearchRadius=22f;
            cbattle.Damage=12f;
            cbattle.AttackRange=2.4f;
            int count=6;
            for(int i=0;i<count;i++)
            {
                var s=GameObject.CreatePrimitive(PrimitiveType.Capsule);
                s.name=faction.ToUpperInvariant()+" Viện Binh "+(i+1);
                s.transform.SetParent(d.root.transform);
                // Lays the six soldiers in a 3 by 2 grid: i%3-1 gives columns -1, 0, 1 spaced 1.45
                // apart and i/3 gives rows 0 and 1 spaced 1.65 apart, so i=4 lands at x 0, z 1.65
                // from the entry.
                s.transform.position=entry+new Vector3((i%3-1)*1.45f,0,i/3*1.65f);
                s.transform.localScale=new Vector3(0.65f,0.85f,0.65f);
                var r=s.GetComponent<Renderer>();
                if(r!=null) r.material.color=color;
                var c=s.GetComponent<Collider>();
                if(c!=null) c.isTrigger=true;
                AddFactionMarker(s.transform,faction,color);
                s.AddComponent<FactionBattleAgent>();
                d.soldiers.Add(s);
            }
            active[faction]=d;
            // Null-conditional so spawning still works when no event log exists.
            GameEventLog.Instance?.Add("VIỆN BINH "+faction.ToUpperInvariant()+" đã tiến vào chiến trường • mục tiêu "+target.ToUpperInvariant()+".");
        }

        static Color FactionColor(string faction)
        {
            return faction switch
            {
                "wei" => new Color(0.19f, 0.38f, 0.72f),
                "shu" => new Color(0.18f, 0.62f, 0.28f),
                "wu" => new Color(0.78f, 0.24f, 0.18f),
                _ => new Color(0.72f, 0.62f, 0.24f),
            };
        }

        static string CommanderName(string faction)
        {
            return faction switch
            {
                "wei" => "Tào Nhân",
                "shu" => "Triệu Vân",
                "wu" => "Chu Thái",
                _ => "Liên Quân Tướng",
            };
        }

        static GameObject CreateBanner(Transform parent, Vector3 entry, string faction, Color color)
        {
            var pole=GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name=faction.ToUpperInvariant()+" Đại Kỳ";
            pole.transform.SetParent(parent);
            pole.transform.position=entry+new Vector3(0f,1.6f,-3.2f);
            pole.transform.localScale=new Vector3(0.09f,1.6f,0.09f);
            var brown=pole.GetComponent<Renderer>();
            if(brown!=null) brown.material.color=new Color(.25f,.16f,.07f);
            var prc=pole.GetComponent<Collider>();
            if(prc!=null) prc.isTrigger=true;
            var flag=GameObject.CreatePrimitive(PrimitiveType.Cube);
            flag.name=faction.ToUpperInvariant()+" Cờ Hiệu";
            // The flag's localPosition and localScale are expressed in the pole's scaled space.
            flag.transform.SetParent(pole.transform);
            flag.transform.localPosition=new Vector3(.9f,.55f,0f);
            flag.transform.localScale=new Vector3(1.65f,.62f,.08f);
            var r=flag.GetComponent<Renderer>();
            if(r!=null) r.material.color=color;
            var c=flag.GetComponent<Collider>();
            if(c!=null) c.isTrigger=true;
            return pole;
        }

        static void AddFactionMarker(Transform soldier, string faction, Color color)
        {
            var headPiece=GameObject.CreatePrimitive(PrimitiveType.Cube);
            headPiece.name=faction.ToUpperInvariant()+" Giáp Hiệu";
            headPiece.transform.SetParent(soldier);
            headPiece.transform.localPosition=new Vector3(0,.42f,-.34f);
            headPiece.transform.localScale=new Vector3(.48f,.22f,.08f);
            var r=headPiece.GetComponent<Renderer>();
            if(r!=null) r.material.color=Color.Lerp(color,Color.white,.18f);
            var c=headPiece.GetComponent<Collider>();
            if(c!=null) c.isTrigger=true;
        }

        Vector3 FindEntryPoint(string faction)
        {
            var map=StrategicSettlementController.Instance;
            if(map!=null&&map.Sites.Count>0)
            {
                // Chooses the non-player site farthest from the world origin (squared position
                // length, not distance to WorldCenter) and enters 5 units off it on x and z.
                var site=map.Sites.Where(s=>s!=null&&s.Owner!=RtsTeam.Player).OrderByDescending(s=>s.transform.position.sqrMagnitude).FirstOrDefault();
                if(site!=null) return site.transform.position+new Vector3(5f,0f,5f);
            }
            // Without sites, wei enters 42 units to the +x side of the map center and every other
            // faction 42 units to the -x side, both 35 units along z.
            float side=faction=="wei"?1f:-1f;
            return ThreeKingdomsMapController.WorldCenter+new Vector3(side*42f,0,35f);
        }

        Vector3 FindObjective()
        {
            var map=StrategicSettlementController.Instance;
            if(map!=null&&map.Sites.Count>0)
            {
                // Targets the non-player site nearest WorldCenter, falling back to WorldCenter
                // itself.
                var site=map.Sites.Where(s=>s!=null&&s.Owner!=RtsTeam.Player).OrderBy(s=>Vector3.Distance(s.transform.position,ThreeKingdomsMapController.WorldCenter)).FirstOrDefault();
                if(site!=null) return site.transform.position;
            }
            return ThreeKingdomsMapController.WorldCenter;
        }

        void TickDetachment(Detachment d)
        {
            // Drops the entry if the root was destroyed by something other than Withdraw.
            if(d.root==null){active.Remove(d.faction);return;}
            // Supply falls 0.18 per second: from 100 it reaches 25 after about 417 seconds, when
            // morale starts falling 0.35 per second, and 12 after about 489 seconds.
            d.supply=Mathf.Max(0,d.supply-Time.deltaTime*.18f);
            if(d.supply<25f)d.morale=Mathf.Max(0,d.morale-Time.deltaTime*.35f);
            if(!contribution.ContainsKey(d.faction))contribution[d.faction]=0f;
            // Contribution grows 0.8 per second while within 18 units of the objective, so from
            // zero it caps at 100 after 125 seconds there.
            if(Vector3.Distance(d.root.transform.position,d.objective)<18f) contribution[d.faction]=Mathf.Min(100f,contribution[d.faction]+Time.deltaTime*.8f);
            if(Time.time>=d.nextThink)
            {
                d.nextThink=Time.time+3f;
                d.objective=FindObjective();
                // Thresholds are checked only on these three-second thinks, and return stops
                // movement for this frame after the detachment is withdrawn.
                if(d.supply<12||d.morale<18f){Withdraw(d.faction,"Viện binh thiếu lương hoặc sĩ khí thấp");return;}
            }
            Vector3 dir=d.objective-d.root.transform.position;
            dir.y=0;
            // Moves on the XZ plane at 3.2 units per second and stops once within 3 units (squared
            // distance 9) of the objective.
            if(dir.sqrMagnitude>9)d.root.transform.position+=dir.normalized*3.2f*Time.deltaTime;
        }

        void Withdraw(string faction,string reason)
        {
            if(!active.TryGetValue(faction,out Detachment d))return;
            if(d.root!=null)Destroy(d.root);
            active.Remove(faction);
            // Clearing the commitment stops the next CheckCommitments from respawning the
            // detachment right away.
            FactionDiplomacyController.Instance?.SetJointWarCommitment(faction,false);
            GameEventLog.Instance?.Add("VIỆN BINH "+faction.ToUpperInvariant()+" rút quân • "+reason+".");
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if(active.Count==0||!RtsUiWindowManager.IsVisible("nation_strategy",true)) return;
            // Panel height grows by 48 pixels per detachment, matching the y step for each row
            // below.
            Rect p=new Rect(18f,508f,355f,35f+active.Count*48f);
            GUI.Box(p,"LIÊN QUÂN • VIỆN BINH");
            float y=p.y+25f;
            // Copy because the retreat button calls Withdraw, which removes from active during the
            // loop.
            foreach(var d in active.Values.ToArray())
            {
                GUI.Label(new Rect(p.x+10,y,220,18),d.faction.ToUpperInvariant()+" • "+d.commanderName+" → "+d.targetFaction.ToUpperInvariant());
                GUI.Label(new Rect(p.x+10,y+18,220,18),d.soldiers.Count+" quân • Lương "+Mathf.RoundToInt(d.supply)+" • Sĩ khí "+Mathf.RoundToInt(d.morale));
                if(GUI.Button(new Rect(p.x+245,y+5,95,25),RtsUiIconRegistry.ContentWithText(UiIconId.Retreat,"CHO RÚT","Yêu cầu viện binh đồng minh rút quân")))Withdraw(d.faction,"Người chơi yêu cầu");
                y+=48f;
            }
        }
    }
}
