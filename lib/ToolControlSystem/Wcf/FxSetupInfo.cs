using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The door layout of a tool return kiosk and the address of its CBI board. Saved in the kiosk
    /// preferences file (JSON) by the door configuration screen and loaded at hardware start-up.
    /// </summary>
    [DataContract]
    public class FxSetupInfo
    {
        /// <summary>The layout grid is always this many rows high (one frame's height).</summary>
        private const int GRID_ROWS = 24;
        /// <summary>Lowest latch address the CBI board assigns.</summary>
        private const int MIN_LATCH_ADDRESS = 1;
        /// <summary>Highest latch address; 127 is the address of a latch not yet assigned.</summary>
        private const int MAX_LATCH_ADDRESS = 126;

        /// <summary>The layout items; null when no layout is defined.</summary>
        [DataMember] public List<FxModuleItem> ModuleItems { get; set; }

        /// <summary>IP address of the CBI board; null when not set (callers then use 192.168.255.3).</summary>
        [DataMember] public string CbiIpAddress { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>A new list of the layout items; empty when no layout is defined.</summary>
        public List<FxModuleItem> GetListOfModuleItems()
        {
            return ModuleItems == null ? new List<FxModuleItem>(0) : ModuleItems.Where(item => item != null).ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The layout items of the given kind, in layout order.</summary>
        public List<FxModuleItem> FilterModuleItemsByType(FxModuleItemTypes itemType)
        {
            return GetListOfModuleItems().Where(item => item.ItemType == itemType).ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The item whose latch has the given address, or null when no latched item has it.</summary>
        public FxModuleItem GetModuleItem(int address)
        {
            return GetListOfModuleItems().FirstOrDefault(item => item.ItemType.HasAddressableLatch() && item.Address == address);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Checks a layout read from outside (the preferences file). Returns one entry per problem;
        /// an empty list means the layout can be used. A null setup or a setup without items has
        /// nothing to check. Rules:
        /// - the item list is not empty and holds no null entries;
        /// - each item has a known type, a non-negative position, a positive size and lies within
        ///   the grid's 24 rows;
        /// - frames do not overlap each other, other items do not overlap each other, and when
        ///   the layout has frames every other item lies inside one of them;
        /// - latched items have addresses in 1..126, no two the same; items without a latch have
        ///   an address of 0 or below (-1);
        /// - at most one drop chute, and a drop chute comes with its retrieve compartment.
        /// </summary>
        public static List<ConditionInfo> Validate(FxSetupInfo setupInfo)
        {
            var errors = new List<ConditionInfo>();
            List<FxModuleItem> items = setupInfo?.ModuleItems;
            if (items == null)
            {
                return errors;
            }

            if (items.Count == 0)
            {
                errors.Add(LayoutError("The layout has no items"));
                return errors;
            }

            if (items.Any(item => item == null))
            {
                errors.Add(new ConditionInfo(ConditionCodes.NullValue, ConditionLocations.JsonFileParse, "The layout holds an empty entry"));
            }

            List<FxModuleItem> validItems = items.Where(item => item != null).ToList();

            foreach (FxModuleItem item in validItems)
            {
                if (!Enum.IsDefined(typeof(FxModuleItemTypes), item.ItemType))
                {
                    errors.Add(ItemError(item, "unknown item type"));
                }

                if (item.X < 0 || item.Y < 0 || item.Width < 1 || item.Height < 1 || item.Y + item.Height > GRID_ROWS)
                {
                    errors.Add(ItemError(item, $"position or size outside the {GRID_ROWS}-row grid"));
                }

                if (item.ItemType.HasAddressableLatch())
                {
                    if (item.Address < MIN_LATCH_ADDRESS || item.Address > MAX_LATCH_ADDRESS)
                    {
                        errors.Add(ItemError(item, $"latch address not in {MIN_LATCH_ADDRESS}..{MAX_LATCH_ADDRESS}"));
                    }
                }
                else if (item.Address > 0)
                {
                    errors.Add(ItemError(item, "address given to an item without a latch"));
                }
            }

            // Frames are the containers; only frames among themselves and the contained items
            // among themselves may not overlap.
            List<FxModuleItem> frames = validItems.Where(item => item.ItemType == FxModuleItemTypes.Frame).ToList();
            List<FxModuleItem> contents = validItems.Where(item => item.ItemType != FxModuleItemTypes.Frame).ToList();
            AddOverlapErrors(frames, errors);
            AddOverlapErrors(contents, errors);

            if (frames.Count > 0)
            {
                foreach (FxModuleItem item in contents.Where(item => !frames.Any(frame => Contains(frame, item))))
                {
                    errors.Add(ItemError(item, "not inside a frame"));
                }
            }

            foreach (var group in validItems.Where(item => item.ItemType.HasAddressableLatch()).GroupBy(item => item.Address).Where(g => g.Count() > 1))
            {
                errors.Add(LayoutError($"Latch address {group.Key} is used by {group.Count()} items: {string.Join("; ", group.Select(Describe))}"));
            }

            int dropChutes = validItems.Count(item => item.ItemType == FxModuleItemTypes.DropChute);
            if (dropChutes > 1)
            {
                errors.Add(LayoutError($"The layout has {dropChutes} drop chutes; one is allowed"));
            }

            if (dropChutes > 0 && !validItems.Any(item => item.ItemType == FxModuleItemTypes.DropChuteRetrieve))
            {
                errors.Add(LayoutError("The drop chute has no retrieve compartment"));
            }

            return errors;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The CBI board address and every layout item, one line each.</summary>
        public string LogInfo()
        {
            var builder = new StringBuilder();
            builder.Append("FxSetupInfo CbiIpAddress = " + (CbiIpAddress ?? "null"));
            builder.Append(" ModuleItems = " + (ModuleItems == null ? "null" : ModuleItems.Count.ToString()));
            if (ModuleItems != null)
            {
                foreach (FxModuleItem item in ModuleItems)
                {
                    builder.AppendLine();
                    builder.Append("  " + Describe(item));
                }
            }

            return builder.ToString();
        }

        //---------------------------------------------------------------------------------------------
        private static void AddOverlapErrors(List<FxModuleItem> items, List<ConditionInfo> errors)
        {
            for (int i = 0; i < items.Count; i++)
            {
                for (int j = i + 1; j < items.Count; j++)
                {
                    FxModuleItem a = items[i];
                    FxModuleItem b = items[j];
                    if (a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height)
                    {
                        errors.Add(LayoutError($"Items overlap: {Describe(a)}; {Describe(b)}"));
                    }
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private static bool Contains(FxModuleItem frame, FxModuleItem item)
        {
            return item.X >= frame.X && item.X + item.Width <= frame.X + frame.Width &&
                   item.Y >= frame.Y && item.Y + item.Height <= frame.Y + frame.Height;
        }

        //---------------------------------------------------------------------------------------------
        private static ConditionInfo ItemError(FxModuleItem item, string problem)
        {
            return new ConditionInfo(ConditionCodes.InvalidValue, ConditionLocations.JsonFileParse, $"{Describe(item)}: {problem}");
        }

        //---------------------------------------------------------------------------------------------
        private static ConditionInfo LayoutError(string problem)
        {
            return new ConditionInfo(ConditionCodes.FxErrorHardwareLayoutUndefined, ConditionLocations.JsonFileParse, problem);
        }

        //---------------------------------------------------------------------------------------------
        private static string Describe(FxModuleItem item)
        {
            if (item == null)
            {
                return "null";
            }

            // The type's text rather than its name, since several names share one value.
            string type = Enum.IsDefined(typeof(FxModuleItemTypes), item.ItemType) ? item.ItemType.Description() : $"type {(int)item.ItemType}";
            return $"{type} at ({item.X},{item.Y}) size {item.Width}x{item.Height} address {item.Address}";
        }
    }
}
