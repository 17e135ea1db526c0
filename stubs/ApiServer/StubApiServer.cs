using System;

namespace ApiServer
{
    // SKELETON: issue 4 fills this in.
    public sealed class StubApiServer : IDisposable
    {
        public StubApiServer(string dataFile, int port) => throw new NotImplementedException();
        public string BaseUrl => throw new NotImplementedException();
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromMinutes(30);
        public void Start() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
