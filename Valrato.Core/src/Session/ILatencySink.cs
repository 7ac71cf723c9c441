namespace Valrato.Core.Session;

/// <summary>Destination for answer timing records.</summary>
public interface ILatencySink
{
    void Write(LatencySample sample);
}
