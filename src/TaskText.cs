using System.Globalization;
using UnityEngine;

namespace DSPTaskMaster
{
    // Text helpers and display names. All formatting is culture-invariant
    // so the UI never depends on locale.
    public static class TaskText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Thresholds are 1e9 for G, 1e6 for M and 1e5 for k. Between 1M and 10M two decimals are
        /// kept, so 1,234,567 gives "1.23M", while 10M and up keep one. Below 100,000 the full
        /// value is shown with comma grouping, so 99,999 stays "99,999".
        /// </summary>
        public static string Fmt(long value)
        {
            // Abbreviate big numbers (Factorio style): 11,934,341 -> 11.9M,
            // 137,456 -> 137.5k. Exact values stay visible on small numbers.
            if (value < 0) return "-" + Fmt(-value);
            // "0.##" drops trailing zeros, so 2,000,000,000 gives "2G" rather than "2.00G".
            if (value >= 1000000000L) return (value / 1e9).ToString("0.##", Inv) + "G";
            if (value >= 1000000L) return (value / 1e6).ToString(value >= 10000000L ? "0.#" : "0.##", Inv) + "M";
            if (value >= 100000L) return (value / 1e3).ToString("0.#", Inv) + "k";
            return value.ToString("N0", Inv);
        }

        /// <summary>With an explicit sign, for difference readouts (+120 / -45).</summary>
        public static string FmtSigned(long value)
        {
            // Zero gets no sign. Negatives already carry "-" from Fmt, so only positives need the
            // added "+".
            return value > 0 ? "+" + Fmt(value) : Fmt(value);
        }

        /// <summary>Rates arrive with decimals (items/min); round big ones to whole numbers.</summary>
        public static string FmtRate(double perMinute)
        {
            // Rates of 100 and up are rounded half up by adding 0.5 and truncating, so 149.5
            // becomes 150 and prints "150". Smaller or negative rates keep one decimal, so 12.34
            // prints "12.3".
            return perMinute >= 100.0 ? Fmt((long)(perMinute + 0.5)) : perMinute.ToString("0.#", Inv);
        }

        /// <summary>Power given in MW.</summary>
        public static string FmtPower(long megawatts)
        {
            // The input is already in MW, so 1,500 gives "1.5 GW" and 1,000,000 gives "1 TW".
            // Values under 1000 stay in MW with grouping.
            if (megawatts < 0) return "-" + FmtPower(-megawatts);
            if (megawatts >= 1000000L) return (megawatts / 1e6).ToString("0.##", Inv) + " TW";
            if (megawatts >= 1000L) return (megawatts / 1000.0).ToString("0.##", Inv) + " GW";
            return megawatts.ToString("N0", Inv) + " MW";
        }

        /// <summary>Power in watts, shown from kW upwards (499.9 kW).</summary>
        public static string FmtWatts(double watts)
        {
            // There is no watt tier: anything under 1 MW is shown in kW, so 1,500 W prints "1.5
            // kW".
            if (watts < 0) return "-" + FmtWatts(-watts);
            if (watts >= 1e12) return (watts / 1e12).ToString("0.##", Inv) + " TW";
            if (watts >= 1e9) return (watts / 1e9).ToString("0.##", Inv) + " GW";
            if (watts >= 1e6) return (watts / 1e6).ToString("0.##", Inv) + " MW";
            return (watts / 1000.0).ToString("0.#", Inv) + " kW";
        }

        /// <summary>
        /// Same sign rule as FmtSigned, in power units.
        /// </summary>
        public static string FmtPowerSigned(long megawatts)
        {
            return megawatts > 0 ? "+" + FmtPower(megawatts) : FmtPower(megawatts);
        }

        /// <summary>
        /// Research measures against TotalAmount, which the tracker fills from the tech's needed
        /// hashes, while every other type uses TargetAmount. A zero or negative denominator yields
        /// 0 instead of dividing. Clamp01 caps overshoot, so 150 of 100 gives 1.
        /// </summary>
        public static float Progress(TodoItem item)
        {
            if (item.Type == TaskType.Research)
            {
                // An unlocked tech counts as full even when its totals were never filled in.
                if (item.IsCompleted) return 1f;
                return item.TotalAmount <= 0 ? 0f : Mathf.Clamp01((float)item.CurrentAmount / item.TotalAmount);
            }
            return item.TargetAmount <= 0 ? 0f : Mathf.Clamp01((float)item.CurrentAmount / item.TargetAmount);
        }

        /// <summary>
        /// The progress line: current against target with the percentage,
        /// in the unit of the task's type.
        /// </summary>
        public static string ProgressLine(TodoItem item)
        {
            // The cast truncates, so 0.999 shows as 99% and 100% appears only at full progress.
            var p = (int)(Progress(item) * 100f);
            switch (item.Type)
            {
                case TaskType.ProductionTarget:
                    // A production goal without a target shows a dedicated text instead of "0 / 0
                    // [0%]".
                    if (item.TargetAmount <= 0) return Loc.T("progress.noTarget");
                    return Loc.T("progress.production", Fmt(item.CurrentAmount), Fmt(item.TargetAmount), p);
                case TaskType.Research:
                    if (item.IsCompleted) return Loc.T("progress.unlocked");
                    if (item.TotalAmount <= 0) return Loc.T("progress.notStarted");
                    return Loc.T("progress.research", Fmt(item.CurrentAmount), Fmt(item.TotalAmount), p);
                case TaskType.Building:
                    // Building has no zero-target branch, so a missing target prints as "n / 0"
                    // with 0%.
                    return Loc.T("progress.building", Fmt(item.CurrentAmount), Fmt(item.TargetAmount), p);
                case TaskType.Sphere:
                    // Sphere is assembled directly in MW/GW/TW without a localized template.
                    return FmtPower(item.CurrentAmount) + " / " + FmtPower(item.TargetAmount) + " [" + p + "%]";
                case TaskType.Surplus:
                    return Loc.T("progress.surplus", FmtSigned(item.CurrentAmount), FmtSigned(item.TargetAmount), p);
                case TaskType.Power:
                    // The current balance is signed because it can go negative; the target is
                    // printed unsigned.
                    return Loc.T("progress.power", FmtPowerSigned(item.CurrentAmount), FmtPower(item.TargetAmount), p);
                default:
                    return item.TargetAmount <= 0
                        ? Loc.T("progress.noTarget")
                        : Fmt(item.CurrentAmount) + " / " + Fmt(item.TargetAmount) + " [" + p + "%]";
            }
        }

        /// <summary>Full title for the overlay: names the quantity and the thing.</summary>
        public static string Title(TodoItem item)
        {
            var name = SubjectName(item);
            // If no subject name is found, the Description is used, or an empty string when that
            // is null too.
            if (name == null) return item.Description ?? "";

            switch (item.Type)
            {
                case TaskType.ProductionTarget: return Loc.T("title.produce", name);
                case TaskType.Surplus:       return Loc.T("title.surplus", name);
                case TaskType.InventoryTarget: return Loc.T("title.obtain", name);
                case TaskType.Research:      return Loc.T("title.research", name);
                // Only the building title carries the target count, for example the number of
                // buildings to place.
                case TaskType.Building:      return Loc.T("title.build", Fmt(item.TargetAmount), name);
                case TaskType.Sphere:        return Loc.T("title.sphere", name);
                case TaskType.Power:         return Loc.T("title.power", name);
                default:                     return item.Description ?? "";
            }
        }

        /// <summary>
        /// Short name for the Todo headers. Bare name when the row already says
        /// what the quantity is; the overlay's full Title keeps the quantity.
        /// </summary>
        public static string ShortName(TodoItem item)
        {
            // These three types return the bare name, since their rows already state the quantity.
            // When no name is found they fall back to Title, which in turn falls back to the
            // Description.
            var name = SubjectName(item);
            switch (item.Type)
            {
                case TaskType.InventoryTarget:
                case TaskType.ProductionTarget:
                case TaskType.Research:      return name ?? Title(item);
                case TaskType.Surplus:       return name == null ? Title(item) : Loc.T("title.surplusShort", name);
                case TaskType.Power:         return name == null ? Title(item) : Loc.T("title.powerShort", name);
                default:                     return Title(item);
            }
        }

        /// <summary>
        /// The subject's name (item/tech/star/planet), or null for types
        /// without a subject.
        /// </summary>
        private static string SubjectName(TodoItem item)
        {
            // ItemId holds an item, tech or star id depending on the type. Power alone is keyed by
            // PlanetId.
            switch (item.Type)
            {
                case TaskType.InventoryTarget:
                case TaskType.ProductionTarget:
                case TaskType.Building:
                case TaskType.Surplus:
                    return GameData.ItemName(item.ItemId);
                case TaskType.Research:
                    return GameData.TechName(item.ItemId);
                case TaskType.Sphere:
                    return GameData.StarName(item.ItemId);
                case TaskType.Power:
                    return GameData.PlanetName(item.PlanetId);
                default:
                    return null;
            }
        }

        public static string ItemName(int itemId)
        {
            // Unlike SubjectName, these helpers never return null. The planet and star fallbacks
            // embed the raw id so entries can still be told apart.
            return GameData.ItemName(itemId) ?? Loc.T("name.unknownItem");
        }

        public static string PlanetName(int planetId)
        {
            return GameData.PlanetName(planetId) ?? Loc.T("name.planet", planetId);
        }

        public static string StarName(int starId)
        {
            return GameData.StarName(starId) ?? Loc.T("name.star", starId);
        }

        /// <summary>
        /// Any status other than the three listed, including NotQueued, reads as not queued.
        /// </summary>
        public static string ResearchStatusText(ResearchStatus status)
        {
            switch (status)
            {
                case ResearchStatus.Done:        return Loc.T("research.done");
                case ResearchStatus.Researching: return Loc.T("research.researching");
                case ResearchStatus.InQueue:     return Loc.T("research.inQueue");
                default:                         return Loc.T("research.notQueued");
            }
        }

        /// <summary>
        /// Progress in the unit the player thinks in: rates for production goals,
        /// counts elsewhere, and MW/GW/TW for sphere/power goals.
        /// </summary>
        public static string OverlayValue(TodoItem item)
        {
            switch (item.Type)
            {
                case TaskType.ProductionTarget:
                    return Loc.T("value.rate", Fmt(item.CurrentAmount), Fmt(item.TargetAmount));
                // Research shows only a truncated percentage, with the same rounding as
                // ProgressLine.
                case TaskType.Research:    return ((int)(Progress(item) * 100f)) + "%";
                case TaskType.Building:    return Loc.T("value.placed", Fmt(item.CurrentAmount), Fmt(item.TargetAmount));
                case TaskType.Sphere:      return FmtPower(item.CurrentAmount) + " / " + FmtPower(item.TargetAmount);
                case TaskType.Surplus:     return Loc.T("value.rate", FmtSigned(item.CurrentAmount), FmtSigned(item.TargetAmount));
                case TaskType.Power:       return FmtPowerSigned(item.CurrentAmount) + " / " + FmtPower(item.TargetAmount);
                default:                   return Fmt(item.CurrentAmount) + " / " + Fmt(item.TargetAmount);
            }
        }

        /// <summary>
        /// Compact value for the Todo display.
        /// </summary>
        public static string ShortValue(TodoItem item)
        {
            switch (item.Type)
            {
                // ProductionTarget is the only type that reads ActualAmount, which the tracker
                // fills from the last minute's statistics.
                case TaskType.ProductionTarget:
                    // The actual amount when it lags, otherwise the current rate,
                    // each against the target.
                    return (item.IsBehind() ? Fmt(item.ActualAmount) : Fmt(item.CurrentAmount)) + "/" + Fmt(item.TargetAmount);
                case TaskType.Research:    return ((int)(Progress(item) * 100f)) + "%";
                case TaskType.Sphere:      return FmtPower(item.CurrentAmount);
                case TaskType.Surplus:     return Loc.T("value.perMin", FmtSigned(item.CurrentAmount));
                case TaskType.Power:       return FmtPowerSigned(item.CurrentAmount);
                default:                   return Fmt(item.CurrentAmount) + "/" + Fmt(item.TargetAmount);
            }
        }
    }
}
