/*
 * ComponentFactory defines a column from a JSON settings object: its strings, alignment, width and
 * an optional IconQueue engine all come from keys in that object. Its cell value is found by
 * looking up a stat index by column Name and then reading that stat from the row. ActivatorSite
 * builds the full column list for a mode and license. Custom ComponentFactory columns registered
 * in its static list are included only for Professional licenses. SelectDockingPane clears and
 * refills that list and then raises the JoinDisk event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldevel.Model;

namespace CoreLib
{
    using Newtonsoft.Json.Linq;
    using Seldevel.Licensing;
    using Seldevel.Settings;

    public class ComponentFactory : SolutionContext
    {
        private JObject settings;
        private readonly IconQueue engine;
        private string statDefName;
        private bool hasEngine;

        /// <summary>
        /// Custom columns start hidden, unlike most of the fixed columns.
        /// </summary>
        public ComponentFactory(JObject settings)
        {
            this.settings = settings;
            Name = settings.Value<string>(MenuItemInfo.JoinDisk(2164));
            Caption = settings.Value<string>(MenuItemInfo.JoinDisk(49393));
            MenuCaption = settings.Value<string>(MenuItemInfo.JoinDisk(49408));
            Hint = settings.Value<string>(MenuItemInfo.JoinDisk(49431));
            CanChangeVisible = true;
            SizeAbility = 1.5F;
            Visible = false;

            // An alignment value that is missing or does not name a FunctionList member falls back
            // to firstContainer.
            if (Enum.TryParse(
                settings.Value<string>(MenuItemInfo.JoinDisk(49440)),
                out FunctionList align))
            {
                Align = align;
            }
            else
            {
                Align = FunctionList.firstContainer;
            }

            hasEngine = !string.IsNullOrEmpty(settings.Value<string>(MenuItemInfo.JoinDisk(49451)));
            // Width defaults to 50 when the key is missing or does not parse as a float.
            Allocate = float.TryParse(settings.Value<string>(MenuItemInfo.JoinDisk(5944)), out float width) ? width : 50F;

            // An engine is created only when the engine setting is a non-empty string, and that
            // same string is then loaded into it. Otherwise Engine stays null.
            if (hasEngine)
            {
                engine = new IconQueue(null, null, false);
                this.Engine.LoadSolution(Settings.Value<string>(MenuItemInfo.JoinDisk(49451)));
            }
        }

        [Setting]
        public JObject Settings
        {
            get => settings;
            set => settings = value;
        }

        [MetaUI.MetaSettingIgnore]
        public IconQueue Engine => engine;

        [MetaUI.MetaSettingIgnore]
        public string StatDefName
        {
            get => statDefName;
            set => statDefName = value;
        }

        /// <summary>
        /// Resolves this column's stat index through StatDefs by Name and returns that stat as
        /// text. Returns an empty string when the row or its stats are null or the value is null.
        /// </summary>
        public override string RemoveAspect(TextFileEditor item) => item?.Stats != null
                ? item?.Stats[item?.Stats?.StatDefs[Name]]?.ToString() ?? ""
                : "";

        /// <summary>
        /// Null values sort first. Doubles compare numerically and strings use string.Compare. A
        /// value of any other type throws. When the left value is a double and the right is not,
        /// "as double?" gives null for the right side, so the left sorts after it.
        /// </summary>
        public override int Compare(TextFileEditor x, TextFileEditor y)
        {
            var leftValue = x?.Stats?[x?.Stats?.StatDefs?[Name]];
            var rightValue = y?.Stats?[y?.Stats?.StatDefs?[Name]];

            if (leftValue == null && rightValue == null)
            {
                return 0;
            }

            if (leftValue == null)
            {
                return -1;
            }

            if (rightValue == null)
            {
                return 1;
            }

            if (leftValue is double)
            {
                return Nullable.Compare((leftValue as double?), (rightValue as double?));
            }

            if (leftValue is string)
            {
                return string.Compare((leftValue as string), (rightValue as string));
            }

            throw new Exception(string.Format(MenuItemInfo.JoinDisk(49356), leftValue.GetType()));
        }
    }

    public static class ActivatorSite
    {
        public static event Action JoinDisk;

        /// <summary>
        /// Shared, process-wide registry of custom columns that RemoveAspect adds for Professional
        /// licenses.
        /// </summary>
        public static readonly List<ComponentFactory>
            propStoreLength = new List<ComponentFactory>();

        /// <summary>
        /// Puts the columns in a fixed order, with registered custom columns near the end and
        /// DriveList last. Only columns whose GridType has the mode's flag are kept, and the order
        /// is preserved. ControlQueue needs licenseStatus to equal Professional exactly, while
        /// custom columns need only the Professional flag to be set.
        /// </summary>
        public static DirectoryLoader RemoveAspect(
            ComponentQueue mode, LicenseStatusMode licenseStatus, NodeStack statDefs = null)
        {
            var columns = new List<SolutionContext>
            {
                new TreeNodeLoader(mode),
                new ActivatorOptions(),
                new WindowType(),
                new FormProvider(),
                new OptionsProvider(),
                new LineStack()
            };

            columns.Add(new PageSite());

            columns.Add(new MenuItemFactory());

            columns.Add(new ServerHelper());

            columns.Add(new SymbolHelper());
            columns.Add(new FileTree());

            if (licenseStatus == LicenseStatusMode.Professional)
            {
                columns.Add(new ControlQueue());
            }

            columns.Add(new ActivityService());

            var result = new DirectoryLoader();

            if (ActivatorSite.propStoreLength != null)
            {
                if (licenseStatus.HasFlag(LicenseStatusMode.Professional))
                {
                    columns.AddRange(ActivatorSite.propStoreLength);
                }
            }

            columns.Add(new DriveList());

            result.AddRange(columns.Where(
                column => column.GridType.HasFlag(mode)));

            // A null statDefs leaves StatDefs at its default instead of overwriting it.
            if (statDefs != null)
            {
                result.StatDefs = statDefs;
            }

            return result;
        }

        public static void Allocate(ComponentFactory column) => ActivatorSite.propStoreLength.Add(column);

        public static void OrderStub() => propStoreLength.Clear();

        /// <summary>
        /// Clears the registry first, so after the reload callback runs, only the columns it
        /// registered remain. Subscribers to JoinDisk are notified only afterward.
        /// </summary>
        public static void SelectDockingPane(Action reload)
        {
            OrderStub();
            reload();
            JoinDisk?.Invoke();
        }
    }
}
