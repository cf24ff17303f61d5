namespace RemoteDesk.App.Agent;

/// <summary>--agent: penceresiz, makine ayarlarıyla gözetimsiz host.</summary>
public sealed class AgentHost
{
    public AgentHost(string? dataDir) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
}
