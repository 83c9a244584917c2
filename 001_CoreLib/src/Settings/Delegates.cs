/*
 * Callbacks that receive updated DisplaySettings or GeneralSettings objects.
 */
using CoreLib;
using Utils;

namespace Seldevel.Settings
{
    public delegate void DisplaySettingsChangedHandler(DisplaySettings settings);

    public delegate void GeneralSettingsChangedHandler(GeneralSettings genSettings);
}
