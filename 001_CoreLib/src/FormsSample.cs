/*
 * Defines several fixed column types. Each constructor sets the column's name, captions, hint,
 * visibility, size weight and Allocate value from MenuItemInfo lookups and constants. RemoveAspect
 * overrides turn a TextFileEditor row into display text, and Compare overrides give the sort order
 * for the column. Null rows and null fields are handled through null-conditional access, so a
 * missing row never throws.
 */
using System;

namespace CoreLib
{
    public class TreeNodeLoader : IconFactory
    {
        public const string Hop = "Hop";

        /// <summary>
        /// The mode decides the caption, hint, needed stats and Allocate value. activeData has its
        /// own set, and every other mode shares the second set.
        /// </summary>
        public TreeNodeLoader(ComponentQueue mode)
        {
            Name = MenuItemInfo.JoinDisk(3789);

            Caption = mode == ComponentQueue.activeData
                    ? MenuItemInfo.JoinDisk(3789)
                    : MenuItemInfo.JoinDisk(48839);

            MenuCaption = mode == ComponentQueue.activeData
                    ? MenuItemInfo.JoinDisk(3789)
                    : MenuItemInfo.JoinDisk(48839);

            Hint = mode == ComponentQueue.activeData
                ? MenuItemInfo.JoinDisk(48899)
                : MenuItemInfo.JoinDisk(48852);

            CanChangeVisible = false;
            SizeAbility = 0F;

            // Outside activeData, one more stat entry is required between the other two.
            StatsNeeded = mode != ComponentQueue.activeData
                ? new[] { MenuItemInfo.JoinDisk(1828), MenuItemInfo.JoinDisk(49000), MenuItemInfo.JoinDisk(49031) }
                : new[] { MenuItemInfo.JoinDisk(1828), MenuItemInfo.JoinDisk(49031) };

            Visible = true;
            Allocate = mode == ComponentQueue.activeData ? 55 : 60;
        }

        /// <summary>
        /// A null row or a null Hop value gives an empty string.
        /// </summary>
        public override string RemoveAspect(TextFileEditor item) => item?.Hop.ToString() ?? string.Empty;

        /// <summary>
        /// Sorts by CollectorStatus, then by HasTimegraph when the statuses are equal, then by
        /// HasAlert. Nullable.Compare puts null before any value, so a null row sorts first.
        /// </summary>
        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var leftStatus = x?.CollectorStatus;
            var rightStatus = y?.CollectorStatus;
            var result = Nullable.Compare(leftStatus, rightStatus);

            if (result == 0)
            {
                var leftTimegraph = x?.HasTimegraph;
                var rightTimegraph = y?.HasTimegraph;

                result = Nullable.Compare(leftTimegraph, rightTimegraph);
            }

            if (result == 0)
            {
                var leftAlert = x?.HasAlert;
                var rightAlert = y?.HasAlert;

                result = Nullable.Compare(leftAlert, rightAlert);
            }

            return result;
        }
    }

    public class FormProvider : IconFactory
    {
        public const string IP = "IP";

        public FormProvider()
        {
            Name = MenuItemInfo.JoinDisk(3344);
            Caption = MenuItemInfo.JoinDisk(3344);
            MenuCaption = MenuItemInfo.JoinDisk(49058);
            Hint = MenuItemInfo.JoinDisk(49079);
            CanChangeVisible = true;
            SizeAbility = 1F;
            Visible = true;
            Allocate = 135;
        }

        /// <summary>
        /// Unlike the other columns, a null row gives null here instead of an empty string.
        /// </summary>
        public override string RemoveAspect(TextFileEditor item) => item?.IPString;

        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var leftAddress = x?.IPInt;
            var rightAddress = y?.IPInt;
            return Nullable.Compare(leftAddress, rightAddress);
        }
    }

    public class DriveList : SolutionContext
    {
        public const string Graph = "Graph";

        public DriveList()
        {
            Name = MenuItemInfo.JoinDisk(1817);
            Caption = MenuItemInfo.JoinDisk(49134);
            MenuCaption = MenuItemInfo.JoinDisk(49134);
            Hint = MenuItemInfo.JoinDisk(49161);
            CanChangeVisible = true;
            SizeAbility = 1.5F;

            StatsNeeded = new[] { MenuItemInfo.JoinDisk(48589), MenuItemInfo.JoinDisk(48122),
                MenuItemInfo.JoinDisk(48281), MenuItemInfo.JoinDisk(1828), MenuItemInfo.JoinDisk(47506) };

            Visible = true;
            Allocate = 150;
        }

        /// <summary>
        /// Every pair of rows compares as equal, so sorting on this column keeps rows in an order
        /// decided elsewhere.
        /// </summary>
        public override int Compare(TextFileEditor x, TextFileEditor y) => 0;
    }

    public class OptionsProvider : IconFactory
    {
        public const string DNSName = "DNSName";

        public OptionsProvider()
        {
            Name = MenuItemInfo.JoinDisk(1802);
            Caption = MenuItemInfo.JoinDisk(2164);
            MenuCaption = MenuItemInfo.JoinDisk(49254);
            Hint = MenuItemInfo.JoinDisk(49273);
            CanChangeVisible = true;
            SizeAbility = 1.5F;
            Visible = true;
            Allocate = 175;
        }

        /// <summary>
        /// Falls back to an empty string for a null row or a null Name. No Compare override appears
        /// here.
        /// </summary>
        public override string RemoveAspect(TextFileEditor item) => item?.Name ?? string.Empty;
    }
}
