/*
 * Runs a timed domestic-policy AI for the three factions wei, shu and wu. Update gives each
 * faction its own Brain and checks its timer; when the timer is due, Decide reads legitimacy,
 * morale and survival state from the restoration controller, and node ownership plus frontline
 * status. Decide then takes the first matching action in a fixed priority chain, such as
 * pacifying, granting titles, rewarding officers or reinforcing a garrison. SetAction records the
 * chosen action and logs it, and OnGUI shows each faction's last action and urgency.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionDomesticAIController : MonoBehaviour
    {
        public static FactionDomesticAIController Instance { get; private set; }
        /// <summary>
        /// Per-faction AI state: the time of the next decision, the urgency last computed for
        /// display, the last action label and a count of decisions made.
        /// </summary>
        private sealed class Brain { public string faction="";public float nextDecision;public float urgency;public string lastAction="Quan sát";public int decisions; }
        /// <summary>
        /// Keyed case-insensitively, so "Wei" and "wei" share one Brain.
        /// </summary>
        private readonly Dictionary<string,Brain> brains=new Dictionary<string,Brain>(System.StringComparer.OrdinalIgnoreCase);
        private float nextUiRefresh;
        private void Awake(){Instance=this;}private void OnDestroy(){if(Instance==this)Instance=null;}
        private void Start(){Ensure();} 
        /// <summary>
        /// Adds only the missing entries, so calling it every frame keeps existing timers. A random
        /// 4–9 s first delay stops the factions from all deciding on the same frame.
        /// </summary>
        private void Ensure(){foreach(string faction in new[]{"wei","shu","wu"}){if(!brains.ContainsKey(faction))brains[faction]=new Brain{faction=faction,nextDecision=Time.time+Random.Range(4f,9f)};}}
        private void Update()
        {
            Ensure();
            foreach(Brain b in brains.Values)
            {
                if(Time.time<b.nextDecision)continue;
                Decide(b);
                // The timer moves on even when Decide returns early because a controller is
                // missing, so the next attempt waits a full interval.
                b.nextDecision=Time.time+DecisionInterval(b.faction);
            }
        }
        /// <summary>
        /// The interval is 11 s for wei and 14 s for shu; any other faction, wu included, gets 12.5
        /// s.
        /// </summary>
        private float DecisionInterval(string faction){return faction=="wei"?11f:faction=="shu"?14f:12.5f;}
        private void Decide(Brain b)
        {
            FactionCollapseRestorationController restoration=FactionCollapseRestorationController.Instance;
            FactionCohesionController cohesion=FactionCohesionController.Instance;
            StrategicNodeSovereigntyController nodes=StrategicNodeSovereigntyController.Instance;
            // Destroyed factions are skipped without changing lastAction or urgency.
            if(restoration==null||cohesion==null||nodes==null||restoration.IsDestroyed(b.faction))return;
            float legitimacy=restoration.GetLegitimacy(b.faction);
            float morale=restoration.GetFactionMorale(b.faction);
            FactionSurvivalState survival=restoration.GetSurvivalState(b.faction);
            // Counts every node this faction owns, frontline or not.
            int ownedNodes=nodes.Nodes.Count(n=>n.owner==b.faction);
            // Counts only this faction's frontline nodes, and is zero when no frontline controller
            // exists.
            int owned=nodes.Nodes.Count(n=>n.owner==b.faction && FactionFrontlineController.Instance!=null && FactionFrontlineController.Instance.IsFrontline(n));
            // Legitimacy under 55 adds pressure, each frontline node adds 0.08, and exile adds
            // 0.35. For example, legitimacy 33 with 2 frontline nodes and no exile gives 0.4 +
            // 0.16 = 0.56, which is shown as 56%.
            b.urgency=Mathf.Clamp01((55f-legitimacy)/55f+owned*0.08f+(survival==FactionSurvivalState.ExiledCourt?0.35f:0f));

            // The checks run in priority order and the first match returns: exile, low legitimacy,
            // low morale, frontline pressure, then the faction's default.
            if(survival==FactionSurvivalState.ExiledCourt)
            {
                if(legitimacy<48f){cohesion.Pacify(b.faction);SetAction(b,"Chiêu an hào tộc quanh tạm đô");return;}
                cohesion.GrantTitles(b.faction);SetAction(b,"Phong tước giữ quan tướng lưu vong");return;
            }
            if(legitimacy<42f)
            {
                cohesion.Pacify(b.faction);
                SetAction(b,"Chiêu an để cứu Chính Thống");
                return;
            }
            if(morale<48f)
            {
                cohesion.GrantTitles(b.faction);
                ArmyCommandStaffController.Instance?.RewardOfficers(b.faction);
                SetAction(b,"Phong thưởng ổn định quân tâm và bộ chỉ huy");
                return;
            }
            // Uses integer division. With 7 owned nodes, 3 must be frontline; with 3 owned nodes,
            // max(2,1) = 2 are needed.
            if(owned>=Mathf.Max(2,ownedNodes/2))
            {
                // Passes on the frontline come first, and ties are broken by the highest
                // supplyValue.
                StrategicNodeSovereigntyController.Node target=nodes.Nodes
                    .Where(n=>n.owner==b.faction && n.kind==StrategicNodeKind.Pass)
                    .OrderByDescending(n=>FactionFrontlineController.Instance!=null && FactionFrontlineController.Instance.IsFrontline(n))
                    .ThenByDescending(n=>n.supplyValue).FirstOrDefault();
                // If the faction owns no Pass, control falls through to the faction default below.
                if(target!=null)
                {
                    // shu adds 4 troops here, and the other factions add 3.
                    int reinforce=b.faction=="shu"?4:3;
                    StrategicGarrisonController.Instance?.Reinforce(target.code,b.faction,reinforce);
                    SetAction(b,"Tăng quân giữ Quan Ải "+target.name);
                    return;
                }
            }
            if(b.faction=="wei")
            {
                // Below 70 legitimacy wei grants titles; at 70 or above it pacifies.
                if(legitimacy<70f)cohesion.GrantTitles(b.faction);else cohesion.Pacify(b.faction);
                SetAction(b,legitimacy<70f?"Ngụy: chỉnh đốn quan lại":"Ngụy: củng cố hào tộc");
            }
            else if(b.faction=="shu")
            {
                cohesion.Pacify(b.faction);
                SetAction(b,"Thục: an dân, giữ Chính Thống");
            }
            else
            {
                // wu also considers counties. If it owns neither counties nor passes, it pacifies
                // instead.
                StrategicNodeSovereigntyController.Node edge=nodes.Nodes
                    .Where(n=>n.owner==b.faction && (n.kind==StrategicNodeKind.County || n.kind==StrategicNodeKind.Pass))
                    .OrderByDescending(n=>FactionFrontlineController.Instance!=null && FactionFrontlineController.Instance.IsFrontline(n))
                    .ThenByDescending(n=>n.supplyValue).FirstOrDefault();
                if(edge!=null)
                {
                    StrategicGarrisonController.Instance?.Reinforce(edge.code,b.faction,3);
                    SetAction(b,"Ngô: tăng quân tuyến phòng thủ "+edge.name);
                }
                else
                {
                    cohesion.Pacify(b.faction);
                    SetAction(b,"Ngô: ổn định vùng hậu phương");
                }
            }
        }
        /// <summary>
        /// Every action goes through here, so decisions counts all actions taken and each one
        /// writes a line to the event log.
        /// </summary>
        private void SetAction(Brain b,string action){b.lastAction=action;b.decisions++;GameEventLog.Instance?.Add("NỘI CHÍNH AI • "+FactionVisualRegistry.ShortName(b.faction)+": "+action+".");}
        private void OnGUI()
        {
            if(!RtsGameplayUiGate.Visible)return;
            if(!RtsUiWindowManager.IsVisible("nation_strategy",true))return;
            Rect r=new Rect(Screen.width-405,185,385,142);GUI.Box(r,"NỘI CHÍNH AI • TAM QUỐC");float y=r.y+29;
            foreach(string faction in new[]{"wei","shu","wu"})
            {
                // Indexes brains directly and relies on Ensure, run in Start and Update, having
                // created all three entries.
                Brain b=brains[faction];GUI.Label(new Rect(r.x+12,y,355,20),FactionVisualRegistry.ShortName(faction)+" • "+b.lastAction+" • Ưu tiên "+Mathf.RoundToInt(b.urgency*100)+"%");y+=34;
            }
        }
    }
}
