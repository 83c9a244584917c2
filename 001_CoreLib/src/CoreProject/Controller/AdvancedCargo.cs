/*
 * Three choices, Default, String or File; Default is zero and so the default.
 */
namespace Seldevel.Controller {
    public enum AdvancedCargo
    {
        Default,
        String,
        File,
    }
}
