namespace DRAREREX.Clients.Interface
{
    /// <summary>
    /// A client of the core, known by the type and id of the object it serves.
    /// </summary>
    public interface IITVClient
    {
        string Type { get; }
        string Id { get; }
    }
}
