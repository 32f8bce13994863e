/*
 * Runs the enemy logistics AI every five seconds while the match settings enable both enemy AI and
 * AI economy. Each think first keeps one enemy supply convoy in play, then pulls nearby enemy
 * units to escort it, then sends fast units to raid a player convoy. The enemyConvoy field is
 * shared by the first two steps and is refreshed by a scene search whenever it is lost. That order
 * lets the escort step act on a convoy spawned earlier in the same think.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class LogisticsAIController : MonoBehaviour
    {
        private float nextThink, nextRaidOrder, nextConvoy;
        private SupplyConvoy enemyConvoy;
        private void Update()
        {
            if (!RtsMatchSetup.EnemyAiEnabled || !RtsMatchSetup.AiEconomyEnabled || Time.time < nextThink) return;
            nextThink = Time.time + 5f;
            MaintainEnemyConvoy();
            OrderEscort();
            OrderSupplyRaid();
        }
        private void MaintainEnemyConvoy()
        {
            // A new convoy is considered only while enemy grain is at most 1500 and the 45-second
            // spawn cooldown has passed.
            if (ArmyGrainController.Instance == null || ArmyGrainController.Instance.EnemyArmyGrain > 1500 || Time.time < nextConvoy) return;
            enemyConvoy = FindObjectsByType<SupplyConvoy>().FirstOrDefault(c => c != null && c.Team == RtsTeam.Enemy);
            if (enemyConvoy != null) return;
            Vector3 start = ThreeKingdomsMapController.EnemyCapitalCenter + new Vector3(-8, 0, -4);
            GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cube); c.name = "Enemy AI • Lương Xa";
            c.transform.position = start + Vector3.up * 0.65f; c.transform.localScale = new Vector3(1.7f, 1.1f, 2.5f);
            Renderer r = c.GetComponent<Renderer>(); if (r != null) r.material.color = new Color(0.68f, .34f, .24f);
            Collider col = c.GetComponent<Collider>(); if (col != null) Destroy(col);
            enemyConvoy = c.AddComponent<SupplyConvoy>(); enemyConvoy.Initialize(RtsTeam.Enemy, 360, 13f); enemyConvoy.SetDestination(ThreeKingdomsMapController.WorldCenter);
            // The cooldown is set only after spawning, so while a convoy already exists the search
            // simply repeats on each think.
            nextConvoy = Time.time + 45f;
        }
        private void OrderEscort()
        {
            if (enemyConvoy == null) enemyConvoy = FindObjectsByType<SupplyConvoy>().FirstOrDefault(c => c != null && c.Team == RtsTeam.Enemy);
            if (enemyConvoy == null) return;
            // Takes the four alive enemy units nearest the convoy and moves only those more than 7
            // units away. Each gets a slot beside it from its CombatId: for id 5, x is (5%3-1)*2 =
            // 2 and z is -2 because 5 is odd.
            foreach (RtsUnit u in FindObjectsByType<RtsUnit>().Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Enemy).OrderBy(u=>Vector3.Distance(u.transform.position,enemyConvoy.transform.position)).Take(4))
                if (Vector3.Distance(u.transform.position, enemyConvoy.transform.position) > 7f) u.TacticalMoveTo(enemyConvoy.transform.position + new Vector3((u.CombatId%3 - 1) * 2f, 0, u.CombatId%2==0?2:-2));
        }
        private void OrderSupplyRaid()
        {
            if (Time.time < nextRaidOrder) return;
            SupplyConvoy target = FindObjectsByType<SupplyConvoy>().FirstOrDefault(c => c != null && c.Team == RtsTeam.Player);
            if (target == null) return;
            // Up to three of the nearest cavalry, scout or steppe lancer units; the first player
            // convoy found is the target.
            RtsUnit[] raiders = FindObjectsByType<RtsUnit>().Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Enemy && (u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.Scout || u.Role == RtsUnitRole.SteppeLancer)).OrderBy(u=>Vector3.Distance(u.transform.position,target.transform.position)).Take(3).ToArray();
            foreach(RtsUnit u in raiders) u.TacticalMoveTo(target.transform.position);
            // The 28-second raid cooldown starts only when at least one raider was ordered, so
            // with none the order is retried on the next think.
            if(raiders.Length>0){ GameEventLog.Instance?.Add("TRINH SÁT: kỵ binh địch đang tập kích lương đạo!"); nextRaidOrder=Time.time+28f; }
        }
    }
}
