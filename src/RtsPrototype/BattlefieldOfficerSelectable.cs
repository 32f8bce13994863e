/*
 * Represents an officer that can be selected and, when it belongs to the player's current faction,
 * moved by order. Initialize stores the officer's identity, tries to obtain a NavMesh agent and
 * prepares hidden labels. SetSelected highlights the ring and puts the officer under manual
 * control. IssueMove stores a target, and TickManualMovement advances toward it each frame,
 * through the agent when it is on the NavMesh and by direct sliding otherwise.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class BattlefieldOfficerSelectable : MonoBehaviour
    {
        public string Faction { get; private set; } = "";
        public string OfficerCode { get; private set; } = "";
        public string DisplayName { get; private set; } = "";
        public CommandStaffRole Role { get; private set; }
        public bool IsSelected { get; private set; }
        public bool IsManuallyControlled { get; private set; }
        /// <summary>
        /// Faction strings must match exactly in lowercase, so "Wei" fails. Without a
        /// FactionController instance, no officer is controllable.
        /// </summary>
        public bool CanPlayerControl => FactionController.Instance != null && ((FactionController.Instance.CurrentFaction == RtsFaction.Wei && Faction == "wei") || (FactionController.Instance.CurrentFaction == RtsFaction.Shu && Faction == "shu") || (FactionController.Instance.CurrentFaction == RtsFaction.Wu && Faction == "wu"));
        UnityEngine.Renderer selectionRing;
        Color normalColor;
        Vector3 normalScale;
        TextMesh[] labels;
        UnityEngine.AI.NavMeshAgent movementAgent;
        Vector3 manualTarget;
        bool hasManualTarget;
        public void Initialize(string faction, string officerCode, string displayName, CommandStaffRole role, Renderer ring)
        {
            Faction = faction ?? ""; OfficerCode = officerCode ?? ""; DisplayName = displayName ?? "Officer"; Role = role;
            EnsureMovementAgent();
            selectionRing = ring;
            // The baseline colour and scale are cached so that deselecting can restore them, so
            // this must run before SetSelected.
            if (selectionRing != null) { normalColor = selectionRing.material.color; normalScale = selectionRing.transform.localScale; }
            labels = GetComponentsInChildren<TextMesh>(true);
            foreach (var label in labels) if (label != null) { label.text = DisplayName + "\n" + Role.ToString().ToUpperInvariant(); label.characterSize = 0.2f; label.color = new Color(1f, 0.82f, 0.18f, 1f); label.gameObject.SetActive(false); }
        }
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            // Selecting takes manual control and drops any earlier order. Deselecting leaves
            // IsManuallyControlled set.
            if (selected && CanPlayerControl) { IsManuallyControlled = true; hasManualTarget = false; if (movementAgent != null && movementAgent.isOnNavMesh) movementAgent.ResetPath(); }
            if (selectionRing == null) return;
            selectionRing.gameObject.SetActive(true);
            selectionRing.material.color = selected ? new Color(1f, 0.78f, 0.08f, 1f) : normalColor;
            selectionRing.transform.localScale = selected ? normalScale * 1.22f : normalScale;
            if (labels == null) return;
            foreach (var label in labels) if (label != null) label.gameObject.SetActive(selected);
        }
        /// <summary>
        /// Snaps the destination to the nearest NavMesh point within 5 units, or keeps it as given.
        /// Returns false only for a faction the player does not control. Without an agent on the
        /// NavMesh, only the stored target drives the fallback movement in TickManualMovement.
        /// </summary>
        public bool IssueMove(Vector3 destination) { if (!CanPlayerControl) return false; EnsureMovementAgent(); if (UnityEngine.AI.NavMesh.SamplePosition(destination, out var hit, 5f, UnityEngine.AI.NavMesh.AllAreas)) destination = hit.position; manualTarget = destination; hasManualTarget = true; IsManuallyControlled = true; if (movementAgent != null && movementAgent.isOnNavMesh) { movementAgent.isStopped = false; movementAgent.SetDestination(manualTarget); } return true; }
        /// <summary>
        /// False tells the caller the officer is not manually controlled. True means manual control
        /// owns this frame, even when idle.
        /// </summary>
        public bool TickManualMovement(float speed)
        {
            if (!IsManuallyControlled) return false;
            if (!hasManualTarget) return true;
            // The arrival threshold is at least 0.2. With the 0.18 stopping distance it is 0.26.
            if (movementAgent != null && movementAgent.isOnNavMesh) { if (!movementAgent.pathPending && movementAgent.remainingDistance <= Mathf.Max(0.2f, movementAgent.stoppingDistance + 0.08f)) { movementAgent.ResetPath(); hasManualTarget = false; } return true; }
            Vector3 target = manualTarget; target.y = transform.position.y;
            // Fallback movement holds the current height and moves at no less than 1 unit per
            // second.
            transform.position = Vector3.MoveTowards(transform.position, target, Mathf.Max(1f, speed) * Time.deltaTime);
            // A squared distance of 0.05 is about 0.22 units.
            if ((transform.position - target).sqrMagnitude <= 0.05f) hasManualTarget = false;
            return true;
        }
        void EnsureMovementAgent()
        {
            if (movementAgent != null) return;
            movementAgent = GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (movementAgent == null)
            {
                // An agent is added only once navigation is ready and the object lies within 1
                // unit of the NavMesh. Otherwise the field stays null and the next IssueMove tries
                // again.
                if (RtsBootstrap.Instance == null || !RtsBootstrap.Instance.NavigationReadyForGameplay) return;
                if (!UnityEngine.AI.NavMesh.SamplePosition(transform.position, out var hit, 1f, UnityEngine.AI.NavMesh.AllAreas)) return;
                if ((hit.position - transform.position).sqrMagnitude > 1f) return;
                movementAgent = gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
            }
            // These settings apply to an existing agent as well as to a newly added one.
            movementAgent.speed = 4.2f; movementAgent.acceleration = 18f; movementAgent.angularSpeed = 720f; movementAgent.radius = 0.42f; movementAgent.height = 1.8f; movementAgent.stoppingDistance = 0.18f; movementAgent.obstacleAvoidanceType = UnityEngine.AI.ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        }
    }
}
