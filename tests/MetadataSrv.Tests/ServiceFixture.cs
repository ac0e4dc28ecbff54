using System;
using IxmeZo.MetadataAdmin;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataSrv.Tests
{
    /// <summary>
    /// The service as the start makes it, with the shipped single-server settings, and a client over Remoting.
    /// One MetadataServer per process: its volume map is static.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Url = "tcp://127.0.0.1:50000/IMetadataSrvAdmin";
        public MetadataServer Server;

        public ServiceFixture()
        {
            Server = Program.Start("single");
        }

        public T Client<T>()
        {
            return (T)Activator.GetObject(typeof(T), Url);
        }

        public string Register(string name)
        {
            string clientId = Guid.NewGuid().ToString();
            Client<IMetadataSrv2>().RegisterClientEx("client-machine", name, "pw", "", false, clientId);
            return clientId;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
