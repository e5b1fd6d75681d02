// Stand-in for Unity.Netcode (network layer): a value synchronised with clients (here only kept).
#nullable disable
namespace Unity.Netcode
{
    public class NetworkVariable<T>
    {
        public T Value { get; set; }
        public NetworkVariable(T value = default) { Value = value; }
    }
}
