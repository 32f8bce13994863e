/*
 * Builds a proximity graph of strategic nodes and uses it to answer frontline, isolation and
 * target questions. Update rebuilds the graph every 3 seconds. Rebuild links every pair of nodes
 * within a fixed range and then marks isolated nodes for each of the three factions. A node is
 * isolated when it cannot be reached from the faction's capital through chains of same-owner
 * links. IsFrontline, BestFrontlineTarget and IsolationSupplyMultiplier read the cached links and
 * isolation set, so their answers can be up to one refresh old.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionFrontlineController : MonoBehaviour
    {
        public static FactionFrontlineController Instance { get; private set; }
        /// <summary>
        /// An undirected edge stored once with a before b, so lookups check both ends.
        /// </summary>
        public sealed class Link{public StrategicNodeSovereigntyController.Node a,b;public float distance;}
        private readonly List<Link> links=new List<Link>();
        /// <summary>
        /// Codes of owned nodes cut off from their faction's capital, rebuilt on each refresh.
        /// </summary>
        private readonly HashSet<string> isolated=new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private float nextRefresh;
        public IReadOnlyList<Link> Links=>links;

        private void Awake(){Instance=this;}private void OnDestroy(){if(Instance==this)Instance=null;}
        /// <summary>
        /// nextRefresh starts at 0, so the graph is built on the first Update and links stay empty
        /// until then.
        /// </summary>
        private void Update(){if(Time.time>=nextRefresh){nextRefresh=Time.time+3f;Rebuild();}}
        private void Rebuild()
        {
            links.Clear();isolated.Clear();StrategicNodeSovereigntyController nodes=StrategicNodeSovereigntyController.Instance;if(nodes==null||nodes.Nodes.Count==0)return;
            // The link range is 23% of the map side, and every pair of nodes is compared, which
            // costs n·(n−1)/2 distance checks.
            List<StrategicNodeSovereigntyController.Node> list=nodes.Nodes.ToList();float connectRange=ThreeKingdomsMapController.WorldSide*0.23f;
            for(int i=0;i<list.Count;i++)
                for(int j=i+1;j<list.Count;j++)
                {
                    float d=Vector3.Distance(list[i].position,list[j].position);
                    if(d<=connectRange)links.Add(new Link{a=list[i],b=list[j],distance=d});
                }
            // Isolation is computed only for these three factions.
            foreach(string faction in new[]{"wei","shu","wu"})MarkIsolation(faction,list);
        }
        private void MarkIsolation(string faction,List<StrategicNodeSovereigntyController.Node> nodes)
        {
            List<StrategicNodeSovereigntyController.Node> owned=nodes.Where(n=>n.owner==faction).ToList();if(owned.Count==0)return;
            // Falls back to the world centre when there is no capital controller.
            Vector3 capital=FactionCapitalController.Instance!=null?FactionCapitalController.Instance.GetCapitalCenter(faction):ThreeKingdomsMapController.WorldCenter;
            // The owned node closest to the capital is the root that connectivity is measured
            // from.
            StrategicNodeSovereigntyController.Node root=owned.OrderBy(n=>Vector3.Distance(n.position,capital)).FirstOrDefault();if(root==null)return;
            // A breadth-first search that only crosses links into nodes of the same owner. Enemy
            // or neutral nodes break the chain.
            HashSet<string> reachable=new HashSet<string>(System.StringComparer.OrdinalIgnoreCase){root.code};Queue<StrategicNodeSovereigntyController.Node> q=new Queue<StrategicNodeSovereigntyController.Node>();q.Enqueue(root);
            while(q.Count>0)
            {
                StrategicNodeSovereigntyController.Node cur=q.Dequeue();
                foreach(Link l in links)
                {
                    StrategicNodeSovereigntyController.Node n=l.a==cur?l.b:(l.b==cur?l.a:null);
                    if(n==null || n.owner!=faction || reachable.Contains(n.code))continue;
                    reachable.Add(n.code);q.Enqueue(n);
                }
            }
            // Owned nodes the search did not reach are marked isolated, and the root is never
            // among them.
            foreach(StrategicNodeSovereigntyController.Node n in owned)if(!reachable.Contains(n.code))isolated.Add(n.code);
        }
        public bool IsIsolated(string code){return !string.IsNullOrEmpty(code)&&isolated.Contains(code);}
        public bool IsFrontline(StrategicNodeSovereigntyController.Node n)
        {
            // Neutral nodes are never frontline.
            if(n==null||n.owner=="neutral")return false;
            foreach(Link l in links)
            {
                StrategicNodeSovereigntyController.Node other=l.a==n?l.b:(l.b==n?l.a:null);
                // A node is frontline if any linked neighbour is neutral or hostile to its owner.
                if(other!=null&&(other.owner=="neutral"||FactionCombatRules.AreHostile(n.owner,other.owner)))return true;
            }
            return false;
        }
        public StrategicNodeSovereigntyController.Node BestFrontlineTarget(string faction,Vector3 from)
        {
            StrategicNodeSovereigntyController nodes=StrategicNodeSovereigntyController.Instance;if(nodes==null)return null;
            StrategicNodeSovereigntyController.Node best=null;float bestScore=float.MaxValue;
            foreach(StrategicNodeSovereigntyController.Node n in nodes.Nodes)
            {
                if(n.owner==faction)continue;
                // A candidate must be linked to at least one node the faction already owns.
                bool adjacent=false;foreach(Link l in links)if((l.a.owner==faction&&l.b==n)||(l.b.owner==faction&&l.a==n)){adjacent=true;break;}
                if(!adjacent||(n.owner!="neutral"&&!FactionCombatRules.AreHostile(faction,n.owner)))continue;
                // A lower score is better, and supply offsets distance. A node 100 away with
                // supply 40 scores 86 and beats a node 90 away with supply 0, which scores 90.
                float score=Vector3.Distance(from,n.position)-n.supplyValue*0.35f;if(score<bestScore){bestScore=score;best=n;}
            }
            return best;
        }
        public float IsolationSupplyMultiplier(string faction,Vector3 p)
        {
            StrategicNodeSovereigntyController nodes=StrategicNodeSovereigntyController.Instance;if(nodes==null)return 1f;
            StrategicNodeSovereigntyController.Node n=nodes.FindNearest(p,35f);
            // Supply is cut to 48% only when the nearest node belongs to this faction and is
            // isolated; otherwise the multiplier is 1.
            return n!=null&&n.owner==faction&&IsIsolated(n.code)?0.48f:1f;
        }
        private void OnGUI()
        {
            if(!RtsGameplayUiGate.Visible)return;
            if(!RtsUiWindowManager.IsVisible("nation_strategy",true))return;
            StrategicNodeSovereigntyController nodes=StrategicNodeSovereigntyController.Instance;if(nodes==null)return;
            int frontline=nodes.Nodes.Count(IsFrontline);
            Rect r=new Rect(Screen.width-370,495,350,90);GUI.Box(r,"MẶT TRẬN • ĐƯỜNG BIÊN");
            GUI.Label(new Rect(r.x+12,r.y+29,326,20),"Cứ điểm tiền tuyến: "+frontline+" • Bị cô lập: "+isolated.Count);
            // This text matches the 0.48 multiplier in IsolationSupplyMultiplier.
            GUI.Label(new Rect(r.x+12,r.y+52,326,20),"Cô lập hậu cần: hiệu suất chỉ còn 48%");
        }
    }
}
