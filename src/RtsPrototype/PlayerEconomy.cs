/*
 * Tracks one player's stockpiles of seven resources, together with unit population, housing
 * capacity and a hard population limit, and raises ResourcesChanged after each successful mutation
 * so listeners can refresh. ConfigureMatchStart seeds everything from the match setup, and Restore
 * overwrites the core values afterwards. Gathering goes through Add, which applies the faction
 * gather multiplier and records statistics, while Refund and AddSilver credit the exact amount.
 * Only food, wood and gold can be spent, either directly or while reserving a population slot.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class PlayerEconomy : MonoBehaviour
    {
        public const int MaximumPopulationCapacity = 1000;

        public int Food { get; private set; } = 200;
        public int Wood { get; private set; } = 200;
        public int Gold { get; private set; } = 100;
        public int Silver { get; private set; }
        public int Stone { get; private set; }
        public int Iron { get; private set; }
        public int Herbs { get; private set; }
        public int Population { get; private set; }
        public int PopulationCapacity { get; private set; } = 20;
        public int PopulationLimit { get; private set; } = 100;

        public event System.Action ResourcesChanged;

        public void ConfigureMatchStart()
        {
            // The limit is set first because the capacity below is capped by it. For example,
            // StartingUnits 5 with limit 100 gives capacity max(20, 5) = 20.
            PopulationLimit = Mathf.Clamp(RtsMatchSetup.PopulationLimit, 20, MaximumPopulationCapacity);
            Food = Mathf.Max(0, RtsMatchSetup.Food);
            Wood = Mathf.Max(0, RtsMatchSetup.Wood);
            Gold = Mathf.Max(0, RtsMatchSetup.Gold);
            Silver = 0;
            Stone = Mathf.Max(0, RtsMatchSetup.Stone);
            Iron = Mathf.Max(0, RtsMatchSetup.Iron);
            Herbs = Mathf.Max(0, RtsMatchSetup.Herbs);
            Population = 0;
            PopulationCapacity = Mathf.Min(Mathf.Max(20, RtsMatchSetup.StartingUnits), PopulationLimit);
            ResourcesChanged?.Invoke();
        }

        public void Add(ResourceType type, int amount)
        {
            AddInternal(type, amount, true);
        }

        public void Refund(ResourceType type, int amount)
        {
            AddInternal(type, amount, false);
        }

        private void AddInternal(ResourceType type, int amount, bool recordCollection)
        {
            // Zero or negative amounts return early and raise no event and no statistics.
            if (amount <= 0) return;
            var grantedAmount = amount;
            if (recordCollection && FactionController.Instance != null)
            {
                // Scaling only applies to gathered income and never rounds down to nothing. For
                // example, 3 units at multiplier 0.1 rounds to 0, which is lifted to 1.
                grantedAmount = Mathf.Max(1, Mathf.RoundToInt(amount * FactionController.Instance.GetGatherMultiplier(type)));
            }
            switch (type)
            {
                case ResourceType.Food: Food += grantedAmount; break;
                case ResourceType.Wood: Wood += grantedAmount; break;
                case ResourceType.Gold: Gold += grantedAmount; break;
                case ResourceType.Stone: Stone += grantedAmount; break;
                case ResourceType.Iron: Iron += grantedAmount; break;
                case ResourceType.Herbs: Herbs += grantedAmount; break;
                case ResourceType.Silver: Silver += grantedAmount; break;
            }
            // The event fires even when the switch matched no case.
            ResourcesChanged?.Invoke();
            if (recordCollection)
                GameStatistics.Instance?.RecordResources(grantedAmount);
        }

        public void AddSilver(int amount)
        {
            if (amount <= 0) return;
            Silver += amount;
            ResourcesChanged?.Invoke();
        }

        public bool CanAfford(int food, int wood, int gold)
        {
            // Negative costs are treated as zero, so a cost can never increase a stockpile.
            food = Mathf.Max(0, food); wood = Mathf.Max(0, wood); gold = Mathf.Max(0, gold);
            return Food >= food && Wood >= wood && Gold >= gold;
        }

        public bool TrySpend(int food, int wood, int gold)
        {
            food = Mathf.Max(0, food); wood = Mathf.Max(0, wood); gold = Mathf.Max(0, gold);
            // Checking before deducting keeps the spend all-or-nothing.
            if (!CanAfford(food, wood, gold)) return false;
            Food -= food; Wood -= wood; Gold -= gold;
            ResourcesChanged?.Invoke();
            return true;
        }

        public void RegisterExistingUnit()
        {
            Population++;
            ResourcesChanged?.Invoke();
        }

        public bool TryReserveUnit(int food, int wood, int gold)
        {
            food = Mathf.Max(0, food); wood = Mathf.Max(0, wood); gold = Mathf.Max(0, gold);
            // Both capacity and limit must leave room. Otherwise the method fails without charging
            // anything.
            if (Population >= PopulationCapacity || Population >= PopulationLimit || !CanAfford(food, wood, gold)) return false;
            Food -= food; Wood -= wood; Gold -= gold; Population++;
            ResourcesChanged?.Invoke();
            return true;
        }

        public void AddPopulationCapacity(int amount)
        {
            // For example, capacity 95 plus 10 under limit 100 becomes 100.
            PopulationCapacity = Mathf.Clamp(PopulationCapacity + Mathf.Max(0, amount), 0, PopulationLimit);
            ResourcesChanged?.Invoke();
        }

        public void ReleaseUnit()
        {
            // Floors at zero, so extra releases cannot make the population negative.
            Population = Mathf.Max(0, Population - 1);
            ResourcesChanged?.Invoke();
        }

        public void RemovePopulationCapacity(int amount)
        {
            // The capacity may drop below Population, and TryReserveUnit then fails until enough
            // units are released.
            PopulationCapacity = Mathf.Max(0, PopulationCapacity - Mathf.Max(0, amount));
            ResourcesChanged?.Invoke();
        }

        public void Restore(int food, int wood, int gold, int population, int capacity)
        {
            Food = Mathf.Max(0, food);
            Wood = Mathf.Max(0, wood);
            Gold = Mathf.Max(0, gold);
            Population = Mathf.Max(0, population);
            // The capacity is clamped against the current PopulationLimit, so that limit must be
            // set first. Silver, stone, iron, herbs and the limit keep their current values.
            PopulationCapacity = Mathf.Clamp(capacity, 0, PopulationLimit);
            ResourcesChanged?.Invoke();
        }
    }
}
