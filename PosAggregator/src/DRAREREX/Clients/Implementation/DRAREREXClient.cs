using System;
using DRAREREX.Clients.Interface;

namespace DRAREREX.Clients.Implementation
{
    /// <summary>
    /// Base of the module's clients: the core object's type, id and name.
    /// </summary>
    public class DRAREREXClient : IITVClient, IDisposable
    {
        public DRAREREXClient(string type, string id, string name)
        {
            Type = type;
            Id = id;
            Name = name;
        }

        public string Type { get; private set; }
        public string Id { get; private set; }
        public string Name { get; private set; }

        public virtual void Dispose()
        {
        }
    }
}
