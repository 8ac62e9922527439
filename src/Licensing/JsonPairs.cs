namespace Licensing
{
    /// <summary>
    /// Named JSON shapes: JavaScriptSerializer writes the lower-case property names as keys.
    /// </summary>
    internal sealed class ServerOutput<TServer, TOutput>
    {
        public ServerOutput(TServer server, TOutput output) { this.server = server; this.output = output; }
        public TServer server { get; }
        public TOutput output { get; }
    }

    internal sealed class ServicePolicyPair<TService, TPolicy>
    {
        public ServicePolicyPair(TService service, TPolicy policy) { this.service = service; this.policy = policy; }
        public TService service { get; }
        public TPolicy policy { get; }
    }

    internal sealed class TypeMethodPair<TType, TMethod>
    {
        public TypeMethodPair(TType type, TMethod method) { this.type = type; this.method = method; }
        public TType type { get; }
        public TMethod method { get; }
    }
}
