namespace Remoting
{
    public enum SerializePhase
    {
        PreSerialize,
        PostSerialize,
        PreDeserialize,
        PostDeserialize,
    }

    public interface ISerializeProcessor
    {
        void SerializePhaseChange(int version, SerializePhase phase);
    }
}
