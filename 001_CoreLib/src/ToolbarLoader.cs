/*
 * Delegate returning IMetaStuff for the given packet generator info and generator settings.
 */
namespace CoreLib {
    using Seldevel.PacketGenerator;
    using Seldevel.Settings;

    public delegate IMetaStuff ToolbarLoader(PacketGenInfo info, IPacketGeneratorSettings genSettings);
}
